using System.IO;

namespace TDPLib.Properties
{
    internal static class Resources
    {
        /// <summary>The alarm sound (wav), embedded in the assembly.</summary>
        internal static Stream _01 => typeof(Resources).Assembly.GetManifestResourceStream("TDPLib.Resources._01.wav");
    }
}
