/*
 * The user32 functions the hidden window calls to receive device and power-setting notifications.
 */
using System;
using System.Runtime.InteropServices;

namespace MainService
{
    /// <summary>
    /// user32 registration calls; SetLastError lets callers read Marshal.GetLastWin32Error after a
    /// zero handle or false result.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid powerSettingGuid, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(IntPtr handle);
    }
}
