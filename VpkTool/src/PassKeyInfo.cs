/*
 * Reports whether a pass-key feature is supported and enabled by checking for a driver DLL under
 * the system directory and, if it is there, asking the native PassKey.dll. GetPassKeyStatus leaves
 * both flags false when the DLL is absent or support is reported false. FileExists repeats the
 * check with WOW64 file-system redirection turned off, so a 32-bit process on 64-bit Windows sees
 * the real system folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VpkTool
{
    public class PassKeyStatus
    {
        public bool IsPassKeySupport { get; set; }

        public bool IsPassKeyEnabled { get; set; }
    }

    public static class PassKeyInfo
    {
        public static PassKeyStatus GetPassKeyStatus()
        {
            PassKeyStatus passKeyStatus = new PassKeyStatus();

            string vaiUtilsFile = Environment.SystemDirectory + @"\drivers\VAIO_DLL\VaiUtils.dll";
            if (FileExists(vaiUtilsFile))
            {
                passKeyStatus.IsPassKeySupport = NativeMethods.IsSupportPassKeyFunc();
                if (passKeyStatus.IsPassKeySupport)
                {
                    // Enabled is only queried once support is confirmed.
                    passKeyStatus.IsPassKeyEnabled = NativeMethods.IsPassKeyEnabledFunc();
                }
                else
                {
                    passKeyStatus.IsPassKeyEnabled = false;
                }
            }
            else
            {
                passKeyStatus.IsPassKeySupport = false;
                passKeyStatus.IsPassKeyEnabled = false;
            }

            return passKeyStatus;
        }

        private static bool FileExists(string path)
        {
            if (File.Exists(path))
            {
                return true;
            }

            IntPtr oldValue = IntPtr.Zero;
            try
            {
                // This variable is set only for 32-bit processes on 64-bit Windows; elsewhere no
                // redirection applies, so a second check would give the same answer.
                if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == null)
                {
                    return false;
                }

                _ = NativeMethods.Wow64DisableWow64FsRedirection(ref oldValue);
                if (File.Exists(path))
                {
                    return true;
                }

                return false;
            }
            finally
            {
                // oldValue is nonzero only if the disable call stored a value, so redirection is
                // restored only then.
                if (oldValue != IntPtr.Zero)
                {
                    _ = NativeMethods.Wow64RevertWow64FsRedirection(oldValue);
                }
            }
        }
    }

    /// <summary>
    /// The PassKey.dll entry points are resolved on first call.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("PassKey.dll", EntryPoint = "IsSupportPassKey", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool IsSupportPassKeyFunc();

        [DllImport("PassKey.dll", EntryPoint = "IsPassKeyEnabled", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool IsPassKeyEnabledFunc();

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);
    }
}
