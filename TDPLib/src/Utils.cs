/*
 * Helpers shared by the TDP programs: a locked logger whose failures never reach the caller,
 * storage of the encrypted uninstall password in a chosen registry view, the assembly version, an
 * in-order restart of both services, and checks for whether the PC can run a vendor secure wipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using CommonLib;
using Microsoft.Win32;

namespace TDPLib
{
    public static class Utils
    {
        /// <summary>
        /// Serializes writers within this process so lines from different threads don't interleave
        /// in one log file.
        /// </summary>
        private static readonly object LogLock = new object();

        // Appends a time-stamped line to the module's log in Consts.LogPath; encrypted lines are
        // Base64 strings of Encryption with Consts.EncPass.
        public static void Verbose(string message, TdpModule tdpModule, bool encryptDebugLog)
        {
            // The time stamp is taken before the lock is entered, so under contention lines can
            // land slightly out of time order.
            var line = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + message;
            try
            {
                lock (LogLock)
                {
                    Directory.CreateDirectory(Consts.LogPath);
                    // Consts.LogPath is concatenated without a separator, so it must end in one;
                    // each line is encrypted separately, keeping one record per line of the file.
                    File.AppendAllText(Consts.LogPath + tdpModule + ".log",
                        (encryptDebugLog ? Encryption.EncryptString(line, Consts.EncPass) : line) + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // logging never stops the caller
            }
        }

        // Stores the uninstall password, encrypted, in the 32-bit view of the registry.
        public static void SetUninstallPassword32(string password)
        {
            SetUninstallPassword(password, RegistryView.Registry32);
        }

        // Stores the uninstall password, encrypted, in the 64-bit view of the registry.
        public static void SetUninstallPassword(string password)
        {
            SetUninstallPassword(password, RegistryView.Registry64);
        }

        /// <summary>
        /// Opening HKLM with an explicit view reaches the same key whatever the bitness of the
        /// process; a null or empty password is stored as an empty string instead of being
        /// encrypted.
        /// </summary>
        private static void SetUninstallPassword(string password, RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = baseKey.CreateSubKey(Consts.RegSubKeyTdp))
            {
                key?.SetValue(Consts.ValueNameUninstallPassword,
                    string.IsNullOrEmpty(password) ? string.Empty : Encryption.EncryptString(password, Consts.EncPass), RegistryValueKind.String);
            }
        }

        public static string GetClientVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        // Restarts both services; false when either could not be restarted.
        public static bool RestartServices(TdpModule tdpModule, bool encryptDebugLog)
        {
            // Services are handled in this order and the first failure ends the loop, so when
            // TDPSvc fails, TDPCommSvc is left untouched.
            foreach (var name in new[] { "TDPSvc", "TDPCommSvc" })
            {
                try
                {
                    using (var controller = new ServiceController(name))
                    {
                        // Only a running service is stopped first. WaitForStatus throws a timeout
                        // exception after 30 seconds, which the catch turns into false.
                        if (controller.Status == ServiceControllerStatus.Running)
                        {
                            controller.Stop();
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                    Verbose("RestartServices: Restarted " + name, tdpModule, encryptDebugLog);
                }
                catch (Exception ex)
                {
                    Verbose("RestartServices: Could not restart " + name + ": " + ex.Message, tdpModule, encryptDebugLog);
                    return false;
                }
            }
            return true;
        }

        // A VAIO PC with the secure wipe tool installed.
        public static bool CheckVaioSecureWipeSupport()
        {
            var maker = CommonUtils.GetRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", string.Empty).ToString();
            // The match is case-insensitive and anywhere in the manufacturer string, e.g. "VAIO
            // Corporation" matches; both the maker and the tool file must be present.
            return maker.IndexOf("VAIO", StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(Consts.InstallDirectory + "VswTool.exe");
        }

        // A Lenovo PC whose BIOS offers the secure wipe method.
        public static bool CheckThinkShieldSecureWipeSupport()
        {
            try
            {
                // On a PC without this WMI class or namespace the query throws, and the catch
                // turns that into false.
                using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM Lenovo_ExecSecureWipe"))
                {
                    return searcher.Get().Count > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
