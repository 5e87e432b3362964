/*
 * Static helpers for the services: reading, writing and deleting values under HKEY_LOCAL_MACHINE,
 * and telling host names from IP addresses. They also read the machine UUID through WMI, kill
 * processes by name, compute a haversine distance, and call Win32 through the nested NativeMethods
 * class. Each registry method opens and disposes its own key, so no state is kept between calls,
 * while the Set and Delete helpers open keys writably and need write access to HKLM.
 * StartProcessAndBypassUac chains process, token and process-creation calls, closing the process
 * and token handles it opened and handing the new process's handles to the caller in procInfo.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CommonLib
{
    /// <summary>
    /// Registry, network, process and system helpers shared by the services and the registration tool.
    /// Registry paths are under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class CommonUtils
    {
        #region Registry

        /// <summary>
        /// Reads through this process's default registry view, so a 32-bit process on 64-bit
        /// Windows is redirected to WOW6432Node. A missing key, or a missing value, yields
        /// defaultValue.
        /// </summary>
        public static object GetRegistryValue(string subKey, string valueName, object defaultValue)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                return key?.GetValue(valueName, defaultValue) ?? defaultValue;
            }
        }

        /// <summary>
        /// Same lookup as GetRegistryValue but always through the 64-bit view, so a 32-bit caller
        /// sees the key a 64-bit process writes.
        /// </summary>
        public static object GetRegistryValue64(string subKey, string valueName, object defaultValue)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(subKey, false))
            {
                return key?.GetValue(valueName, defaultValue) ?? defaultValue;
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it with any missing parents. For DWord, a non-int
        /// value goes through Convert.ToInt32, so "5" becomes 5 and true becomes 1. For String,
        /// value.ToString() is stored, so true is written as "True". Flush pushes the change out
        /// before the key is disposed.
        /// </summary>
        public static void SetRegistryValue(string subKey, string valueName, object value, RegistryValueKind kind)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                if (kind == RegistryValueKind.DWord && !(value is int)) value = Convert.ToInt32(value);
                if (kind == RegistryValueKind.String) value = value.ToString();
                key?.SetValue(valueName, value, kind);
                key?.Flush();
            }
        }

        /// <summary>
        /// Opens the key for writing; a missing key is skipped by the null check, and a missing
        /// value is ignored because DeleteValue is told not to throw.
        /// </summary>
        public static void DeleteRegistryValue(string subKey, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKey, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        #endregion

        #region Network and identity

        /// <summary>
        /// True when any interface is up and is not loopback or tunnel; it does not prove a server
        /// can be reached.
        /// </summary>
        public static bool IsNetworkConnected()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        // SMBIOS UUID of this computer, or an empty string when WMI can't tell it.
        public static string GetUuid()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    // Only the first product row is used; the loop returns on its first pass, a
                    // null property gives an empty string, and a WMI exception falls through to
                    // the empty result below.
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        return obj["UUID"]?.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                // WMI not available
            }
            return string.Empty;
        }

        // A UUID that a maker left as filler: all zeros, all F, or the counting default.
        public static bool IsFakeUuid(string uuid)
        {
            // Dashes are dropped and case is folded before the comparisons, so a lower-case all-f
            // UUID matches the all-F test.
            var hex = uuid.Replace("-", string.Empty).ToUpperInvariant();
            return hex.All(c => c == '0') || hex.All(c => c == 'F') || hex == "03000200040005000006000700080009";
        }

        public static bool IsFqdn(string name)
        {
            // Each label is 1 to 63 letters, digits or inner hyphens, the name needs at least one
            // dot and at most 253 characters, and the last label must start with a letter. So
            // "server.local" passes and "server" does not; addresses are rejected first by
            // IsIpAddress.
            return !string.IsNullOrEmpty(name) && !IsIpAddress(name) &&
                   Regex.IsMatch(name, @"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$");
        }

        public static bool IsIpAddress(string address)
        {
            // IPAddress.TryParse also accepts short IPv4 forms, so an IPv4 result counts only when
            // the text has exactly four dot-separated parts. For example, "10.1" parses but splits
            // into 2 parts and gives false; IPv6 text passes once parsed.
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out var ip)) return false;
            return ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || address.Split('.').Length == 4;
        }

        #endregion

        #region Process and system

        /// <summary>
        /// Checks the current token for the Administrators role; under UAC a filtered admin token
        /// reports false until the process runs elevated.
        /// </summary>
        public static bool IsProcessElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        // Kills every process of that name; true when one was found.
        public static bool KillProcesses(string processName)
        {
            // Matches by process name without the ".exe" extension.
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                try { process.Kill(); } catch (Exception) { /* already gone */ }
            }
            // Counts processes found, not processes killed: a Kill that throws is ignored and
            // still makes the result true.
            return processes.Length > 0;
        }

        // True for an existing file or folder.
        public static bool FileExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        public static void AppendText(string path, string text, Encoding encoding)
        {
            File.AppendAllText(path, text, encoding);
        }

        // Great-circle distance in metres between two points given in degrees.
        public static double CalculateDistance(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            // Haversine formula with a mean Earth radius of 6371 km. Example: points one degree of
            // latitude apart on one meridian give dLat ≈ 0.017453 rad and a ≈ 7.6e-5, and the
            // result is 6371000 × 0.017453 ≈ 111195 m.
            const double earthRadius = 6371000d;
            double ToRad(double d) => d * Math.PI / 180d;
            var dLat = ToRad(latitude2 - latitude1);
            var dLon = ToRad(longitude2 - longitude1);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(ToRad(latitude1)) * Math.Cos(ToRad(latitude2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return earthRadius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        // Turns the Windows lock screen off by policy, unless antiNoLockScreen keeps it.
        public static void DisableWindowsLockScreen(bool antiNoLockScreen)
        {
            // Writes the policy value NoLockScreen as a DWord: 1 normally, 0 when antiNoLockScreen
            // is true.
            SetRegistryValue(@"SOFTWARE\Policies\Microsoft\Windows\Personalization", "NoLockScreen", antiNoLockScreen ? 0 : 1, RegistryValueKind.DWord);
        }

        // Modern standby (S0 low power idle) support, from the power capabilities.
        public static bool IsInstantGoSupport()
        {
            try
            {
                // The 76-byte buffer receives the power capabilities; a status of 0 means the call
                // succeeded, and the byte at offset 19 is read as the flag, so a failing status or
                // an exception reports false.
                var caps = new byte[76];
                return NativeMethods.CallNtPowerInformation(4, IntPtr.Zero, 0, caps, caps.Length) == 0 && caps[19] != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void SystemRestart()
        {
            // /t 0 restarts at once without a countdown; Process.Start returns as soon as
            // shutdown.exe is launched.
            Process.Start("shutdown.exe", "/r /t 0");
        }

        public static void SystemShutdown()
        {
            Process.Start("shutdown.exe", "/s /t 0");
        }

        /// <summary>
        /// Matches the Win32 PROCESS_INFORMATION layout that CreateProcessAsUser fills; hProcess
        /// and hThread are open handles handed to the caller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// Starts a command line in the active console session on the given desktop with the token of
        /// that session's winlogon, so a service can show a window to the user.
        /// </summary>
        public static bool StartProcessAndBypassUac(string commandLine, string desktop, out ProcessInformation procInfo)
        {
            procInfo = new ProcessInformation();
            try
            {
                // The active console session is the one attached to the physical screen; the
                // winlogon running in that session supplies a token carrying that session, so the
                // new process appears there.
                var sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
                var winlogon = Process.GetProcessesByName("winlogon").FirstOrDefault(p => (uint)p.SessionId == sessionId);
                if (winlogon == null) return false;

                var hProcess = NativeMethods.OpenProcess(0x02000000, false, (uint)winlogon.Id);
                // Each failure from here on closes the handles opened so far before returning
                // false.
                if (!NativeMethods.OpenProcessToken(hProcess, 0x0002, out var hToken))
                {
                    NativeMethods.CloseHandle(hProcess);
                    return false;
                }
                var sa = new NativeMethods.SecurityAttributes();
                sa.Length = Marshal.SizeOf(sa);
                // The duplicate is the token CreateProcessAsUser starts the process with;
                // sa.Length is set first because the API reads the structure size from it.
                if (!NativeMethods.DuplicateTokenEx(hToken, 0x02000000, ref sa, 1, 1, out var hDupToken))
                {
                    NativeMethods.CloseHandle(hProcess);
                    NativeMethods.CloseHandle(hToken);
                    return false;
                }
                // lpDesktop picks the desktop the window appears on, and cb must hold the
                // structure size before the call.
                var si = new NativeMethods.StartupInfo { lpDesktop = desktop };
                si.cb = Marshal.SizeOf(si);
                var result = NativeMethods.CreateProcessAsUser(hDupToken, null, commandLine, ref sa, ref sa, false,
                    0x00000010 | 0x00000020, IntPtr.Zero, null, ref si, out procInfo);
                // The three handles are closed whether creation succeeded or not; on success
                // procInfo still holds the new process and thread handles.
                NativeMethods.CloseHandle(hProcess);
                NativeMethods.CloseHandle(hToken);
                NativeMethods.CloseHandle(hDupToken);
                return result;
            }
            catch (Exception)
            {
                // Any exception ends in false, with procInfo left zeroed unless
                // CreateProcessAsUser had already filled it.
                return false;
            }
        }

        #endregion

        /// <summary>
        /// P/Invoke declarations used only inside CommonUtils; the structs follow the Win32 layouts
        /// field for field.
        /// </summary>
        private static class NativeMethods
        {
            [StructLayout(LayoutKind.Sequential)]
            public struct SecurityAttributes
            {
                public int Length;
                public IntPtr lpSecurityDescriptor;
                public bool bInheritHandle;
            }

            /// <summary>
            /// CharSet.Unicode marshals the string fields as UTF-16 pointers to match the wide
            /// entry point that CreateProcessAsUser binds to.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct StartupInfo
            {
                public int cb;
                public string lpReserved;
                public string lpDesktop;
                public string lpTitle;
                public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
                public short wShowWindow, cbReserved2;
                public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
            }

            [DllImport("powrprof.dll")]
            public static extern uint CallNtPowerInformation(int level, IntPtr input, int inputLength, byte[] output, int outputLength);

            [DllImport("kernel32.dll")]
            public static extern uint WTSGetActiveConsoleSessionId();

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr handle);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool DuplicateTokenEx(IntPtr token, uint access, ref SecurityAttributes attributes,
                int impersonationLevel, int tokenType, out IntPtr newToken);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
                ref SecurityAttributes processAttributes, ref SecurityAttributes threadAttributes, bool inheritHandles,
                uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo,
                out ProcessInformation processInformation);
        }
    }
}
