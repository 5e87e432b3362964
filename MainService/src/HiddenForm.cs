/*
 * Creates an invisible Windows Forms window whose message loop receives device-change,
 * power-broadcast and system-command messages. When the window loads, it registers for arrivals of
 * device interfaces of the class in _hidGuid and for volume events. When modern standby is
 * supported, the constructor also registers two power-setting notifications. An interface arrival
 * while the registry reports a locked state can re-lock through SvcUtils and start an alarm;
 * volume arrivals and removals keep a table of removable drives and clear the force-unlock state
 * when the unlock-key drive leaves. Power messages update shared TdpSvc flags for display state
 * and probation, all on the form's UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CommonLib;
using Microsoft.Win32;
using TDPLib;
using static MainService.TdpSvcUtils;

namespace MainService
{
    /// <summary>
    /// Window used only as a message target; the handlers below change static TdpSvc state rather
    /// than anything on the form itself.
    /// </summary>
    public class HiddenForm : Form
    {
        /// <summary>
        /// Passed as the flags argument of RegisterDeviceNotification; zero tells Windows that the
        /// recipient handle is a window, so notifications arrive as WM_DEVICECHANGE in WndProc.
        /// </summary>
        internal const int DeviceNotifyWindowHandle = 0;
        /// <summary>
        /// Maps a single-bit unit mask to its drive letter, bit n going to the nth letter: 'A' is
        /// 1, 'C' is 1&lt;&lt;2 = 4, 'E' is 1&lt;&lt;4 = 16. Only masks with exactly one bit set
        /// are keys.
        /// </summary>
        private static readonly Dictionary<uint, char> DriveLetters =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToDictionary(c => 1u << (c - 'A'));

        /// <summary>
        /// Removable drives keyed by the first character of the drive name, such as 'E' for "E:\".
        /// Seeded in the constructor, written on volume arrival and removed on removal.
        /// </summary>
        private readonly Dictionary<char, DriveInfo> _drives;

        /// <summary>
        /// Compared against PowerBroadcastSetting.PowerSetting in HandlePowerBroadcastMessage, so
        /// these must be the same GUIDs the constructor registers.
        /// </summary>
        private readonly Guid _guidConsoleDisplayState = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");
        private readonly Guid _guidMonitorPowerOn = new Guid("02731015-4510-4526-99e6-e5a17ebd1aea");
        /// <summary>
        /// Device interface class passed to RegisterNotification on Load; interface arrivals of
        /// this class take the re-lock path.
        /// </summary>
        private readonly Guid _hidGuid = new Guid(0x4d1e55b2, 0xf16f, 0x11cf, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);
        /// <summary>
        /// Handle returned by the interface registration; FormClosing unregisters it. The volume
        /// registration's handle is not kept here.
        /// </summary>
        private nint _hidNotificationHandle;
        /// <summary>
        /// Time of the last interface arrival that passed the lock check; MinValue lets the first
        /// arrival through the one-second duplicate filter.
        /// </summary>
        private DateTime _lastReceivedMessage = DateTime.MinValue;

        private const int ScMonitorpower = 0xF170;

        /// <summary>
        /// wParam codes of WM_POWERBROADCAST. Only resume-from-suspend and power-setting-change
        /// change state; the rest are logged.
        /// </summary>
        private const int PBT_APMQUERYSUSPEND = 0x0000;
        private const int PBT_APMQUERYSTANDBY = 0x0001;
        private const int PBT_APMQUERYSUSPENDFAILED = 0x0002;
        private const int PBT_APMQUERYSTANDBYFAILED = 0x0003;
        private const int PBT_APMSUSPEND = 0x0004;
        private const int PBT_APMSTANDBY = 0x0005;
        private const int PBT_APMRESUMECRITICAL = 0x0006;
        private const int PBT_APMRESUMESUSPEND = 0x0007;
        private const int PBT_APMRESUMESTANDBY = 0x0008;
        private const int PBT_APMBATTERYLOW = 0x0009;
        private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        private const int PBT_APMOEMEVENT = 0x000B;
        private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;

        private IContainer components;

        /// <summary>
        /// InitializeComponent must run first so the form is set up before Handle is read. The
        /// registration results and last errors are only logged, and a failed registration does not
        /// stop construction.
        /// </summary>
        public HiddenForm()
        {
            InitializeComponent();
            // Snapshot taken once; drives that arrive later are added by
            // HandleDeviceChangeMessage.
            _drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable).ToDictionary(d => d.Name[0]);
            if (TdpSvc.ModernStandbySupport) {
                // Reading Handle creates the window handle if none exists yet, so registration
                // gets a live window to post to.
                var wParam = Handle;
                var resultRegisterMonitorPowerOn =
                    NativeMethods.RegisterPowerSettingNotification(wParam, ref _guidMonitorPowerOn, 0);
                Utils.Verbose("HiddenForm: Registered GUID_MONITOR_POWER_ON : " + resultRegisterMonitorPowerOn,
                    TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                Utils.Verbose("HiddenForm: LastError : " + Marshal.GetLastWin32Error(), TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                var resultRegisterPowerSetting =
                    NativeMethods.RegisterPowerSettingNotification(wParam, ref _guidConsoleDisplayState, 0);
                Utils.Verbose(
                    "HiddenForm: Registered GUID_CONSOLE_DISPLAY_STATE : " + resultRegisterPowerSetting,
                    TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                Utils.Verbose("HiddenForm: LastError : " + Marshal.GetLastWin32Error(), TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
            }
        }

        /// <summary>
        /// Dispatches on the message id. Every message, handled or not, still reaches base.WndProc
        /// afterwards, so the form's default processing is kept even when a handler returns early.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch ((Wm)m.Msg)
            {
                case Wm.DeviceChange:
                    Utils.Verbose("WndProc: Received WM_DEVICECHANGE", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    HandleDeviceChangeMessage(ref m);
                    break;
                case Wm.Cap:
                    Utils.Verbose("WndProc: Received WM_CAP", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Wm.CapDriverConnect:
                    Utils.Verbose("WndProc: Received WM_CAP_DRIVER_CONNECT", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Wm.PowerBroadcast:
                    Utils.Verbose("WndProc: Received WM_POWERBRADCAST", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    HandlePowerBroadcastMessage(ref m);
                    break;
                case Wm.SysCommand:
                    Utils.Verbose("WndProc: Received WM_SYSCOMMAND", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    HandleSyscommandMessage(ref m);
                    break;
                case Wm.ShNotify:
                    Utils.Verbose("WndProc: Received WM_SHNOTIFY", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Wm.QueryEndSession:
                    Utils.Verbose("WndProc: Received WM_QUERYENDSESSION", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Wm.EndSession:
                    Utils.Verbose("WndProc: Received WM_ENDSESSION", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Only logs when the system command is exactly the monitor-power command; nothing else is
        /// acted on.
        /// </summary>
        private void HandleSyscommandMessage(ref Message m)
        {
            if (m.WParam.ToInt32() == ScMonitorpower) {
                Utils.Verbose("HandleSyscommandMessage: Received SC_MONITORPOWER", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
            }
        }

        /// <summary>
        /// Handles power broadcasts by wParam. A resume resets the probation state, and a
        /// power-setting change updates TdpSvc.IsDisplayOn. All other codes are only logged.
        /// </summary>
        private void HandlePowerBroadcastMessage(ref Message m)
        {
            switch (m.WParam.ToInt32())
            {
                case PBT_APMQUERYSUSPEND:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMQUERYSUSPEND", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMQUERYSTANDBY:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMQUERYSTANDBY", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMQUERYSUSPENDFAILED:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMQUERYSUSPENDFAILED", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMQUERYSTANDBYFAILED:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMQUERYSTANDBYFAILED", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMSUSPEND:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMSUSPEND", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMSTANDBY:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMSTANDBY", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMRESUMECRITICAL:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMRESUMECRITICAL", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMRESUMESUSPEND:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMRESUMESUSPEND. ProvationCount is reset to 0 ", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    // Resuming from suspend restarts probation: the count goes back to 0 and the
                    // out-of-probation flag is cleared.
                    TdpSvc.ProbationCount = 0;
                    TdpSvc.IsOutOfProbation = false;
                    break;
                case PBT_APMRESUMESTANDBY:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMRESUMESTANDBY", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMBATTERYLOW:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received APMBATTERYLOW", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMPOWERSTATUSCHANGE:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMPOWERSTATUSCHANGE", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMOEMEVENT:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMOEMEVENT", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_APMRESUMEAUTOMATIC:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_APMRESUMEAUTOMATIC", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case PBT_POWERSETTINGCHANGE:
                    Utils.Verbose("HandlePowerBroadcastMessage: Received PBT_POWERSETTINGCHANGE", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    // LParam points at the setting GUID, a data length and the data; the struct
                    // reads only the first data byte into Data.
                    var ps = (PowerBroadcastSetting)Marshal.PtrToStructure(m.LParam, typeof(PowerBroadcastSetting));
                    if (ps.PowerSetting == _guidMonitorPowerOn) {
                        Utils.Verbose("HandlePowerBroadcastMessage: Received GUID is GUID_MONITOR_POWER_ON", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                        // For the monitor-power setting only 0 and 1 change the flag; any other
                        // value leaves IsDisplayOn as it was.
                        if (ps.Data == (byte)MonitorDisplayState.PowerMonitorOff) {
                            Utils.Verbose("HandlePowerBroadcastMessage: Monitor Power is OFF", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            TdpSvc.IsDisplayOn = false;
                        }
                        else if (ps.Data == (byte)MonitorDisplayState.PowerMonitorOn) {
                            Utils.Verbose("HandlePowerBroadcastMessage: Monitor Power is ON", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            TdpSvc.IsDisplayOn = true;
                        }
                    }
                    else if (ps.PowerSetting == _guidConsoleDisplayState) {
                        Utils.Verbose("HandlePowerBroadcastMessage: Received GUID is GUID_CONSOLE_DISPLAY_STATE", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                        // For the console display state, anything but 0 counts as on: 2 (dimmed)
                        // sets true, and an unknown value such as 5 also sets true.
                        switch (ps.Data) {
                            case (byte)MonitorDisplayState.PowerMonitorOff:
                                Utils.Verbose("HandlePowerBroadcastMessage: Monitor Power is OFF", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                                TdpSvc.IsDisplayOn = false;
                                break;     
                            case (byte)MonitorDisplayState.PowerMonitorOn:
                                Utils.Verbose("HandlePowerBroadcastMessage: Monitor Power is ON", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                                TdpSvc.IsDisplayOn = true;
                                break;
                            case (byte)MonitorDisplayState.PowerMonitorDim:
                                Utils.Verbose("HandlePowerBroadcastMessage: Monitor Power is Dimmer", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                                TdpSvc.IsDisplayOn = true;
                                break;
                            default:
                                Utils.Verbose("HandlePowerBroadcastMessage: Monitor Power is unknown (" + ps.Data + ") , but not off", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                                TdpSvc.IsDisplayOn = true;
                                break;
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles WM_DEVICECHANGE by event code. Arrival branches on the device type in the
        /// header; removal is treated as a volume removal; other codes are only logged.
        /// </summary>
        private void HandleDeviceChangeMessage(ref Message m) {
            switch ((Dbt)m.WParam.ToInt32()) {
                case Dbt.DbtDeviceArrival:
                    Utils.Verbose("HandleDeviceChangeMessage: Received DEVICEARRIVAL", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    // Only the common header is read first, to learn the device type before
                    // marshalling LParam as the larger type-specific struct.
                    var dbh = (DevBroadcastHdr)Marshal.PtrToStructure(m.LParam, typeof(DevBroadcastHdr));
                    switch ((DbtDevtyp)dbh.dbch_DeviceType) {
                        case DbtDevtyp.DbtDevtypDeviceinterface: // interface device is attached.
                            Utils.Verbose("HandleDeviceChangeMessage: Interface Device is attached.", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            // The arrival's time is taken before the wait, so that arrivals queued
                            // behind this one fall inside the duplicate window.
                            DateTime now = DateTime.Now;
                            // Waits one second before reading the lock status; this runs on the UI
                            // thread, so no other message is processed meanwhile.
                            Thread.Sleep(1000);
                            // LockStatus defaults to 0 when absent and is parsed as an int, so a
                            // non-numeric value throws FormatException here.
                            var currentLockState = (HidLockState)int.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "LockStatus", 0).ToString());
                            Utils.Verbose("HandleDeviceChangeMessage: CurrentLockState=" + currentLockState, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            // Returning here leaves _lastReceivedMessage untouched, so arrivals
                            // while unlocked never start the duplicate window.
                            if (currentLockState != HidLockState.LOCK) {
                                Utils.Verbose("HandleDeviceChangeMessage: Not locked.", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                                return;
                            }
                            // Duration makes the gap absolute, so a clock step backwards also
                            // counts. If the last accepted arrival was at 5.4 s and this one is at
                            // 6.2 s, the gap is 0.8 s and the message is dropped without updating
                            // the stamp.
                            if ((now - _lastReceivedMessage).Duration() < TimeSpan.FromSeconds(1))
                            {
                                Utils.Verbose("HandleDeviceChangeMessage: Received duplicated message.", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                                return;
                            }
                            _lastReceivedMessage = DateTime.Now;
                            // The same LParam is read again as the full interface struct; its
                            // fields are used only for logging.
                            var devBroadcastDeviceinterface = (DevBroadcastDeviceinterface)Marshal.PtrToStructure(m.LParam, typeof(DevBroadcastDeviceinterface));
                            Utils.Verbose("HandleDeviceChangeMessage: DeviceType " + devBroadcastDeviceinterface.dbcc_DeviceType, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            Utils.Verbose("HandleDeviceChangeMessage: ClassGuid " + devBroadcastDeviceinterface.dbcc_ClassGuid, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            Utils.Verbose("HandleDeviceChangeMessage: Reserved " + devBroadcastDeviceinterface.dbcc_Reserved, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            Utils.Verbose("HandleDeviceChangeMessage: Size " + devBroadcastDeviceinterface.dbcc_Size, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            Utils.Verbose("HandleDeviceChangeMessage: Name " + devBroadcastDeviceinterface.dbcc_name, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            Utils.Verbose("HandleDeviceChangeMessage: DeviceName " + GetDeviceName(devBroadcastDeviceinterface), TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            // Factor defaults to ActionFactor.NONE and is compared below by
                            // its text against enum names.
                            var actionFactor = CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "Factor", ActionFactor.NONE).ToString();
                            Utils.Verbose("HandleDeviceChangeMessage: actionFactor=" + actionFactor, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            // These four factors end handling without action; any other factor
                            // means the system was locked for another reason and goes on to
                            // re-lock.
                            if (actionFactor == ActionFactor.NONE.ToString() || actionFactor == ActionFactor.UNLOCKKEY.ToString() || actionFactor == ActionFactor.REMOVABLE_MEDIA_FOUND.ToString() || actionFactor == ActionFactor.REMOVABLE_MEDIA_NOT_FOUND.ToString())
                            {
                                return;
                            }
                            Utils.Verbose("HandleDeviceChangeMessage: System is already locked due to " + actionFactor, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            // While a timed force unlock is active, nothing is done. Otherwise it
                            // re-locks, optionally starts the alarm, and then records LOCK in
                            // TdpSvc.
                            if (!TdpSvc.TimedForceUnlock) {
                                SvcUtils.HidReLock(TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                                if (TdpSvc.Policy.UseSoundAlarm) {
                                    SoundUtils.StartAlarm(TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                                }
                                TdpSvc.CurrentLockState = HidLockState.LOCK;
                            }
                            // Returning here skips the "Not an Interface Device" log that follows
                            // the inner switch.
                            return;
                        case DbtDevtyp.DbtDevtypVolume: // volume device is attached.
                            Utils.Verbose("HandleDeviceChangeMessage: Volume Device is attached.", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            // The letter is '\0' when the mask has no single mapped bit. driveInfo
                            // is null when no removable drive has that letter, and it is stored in
                            // _drives either way.
                            var driveLetter = GetDriveLetterFromDeviceVolume(ref m);
                            var driveInfo = GetDriveInfoFromDriveLetter(driveLetter);
                            _drives[driveLetter] = driveInfo;
                            Utils.Verbose("HandleDeviceChangeMessage: Device attached : " + driveLetter, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                            // Lets TdpSvcUtils check whether the arriving drive is an unlock key,
                            // passing UNLOCKKEY as the factor.
                            TdpSvcUtils.CheckRemovableDrive(driveLetter, ActionFactor.UNLOCKKEY);
                            break;
                        // The remaining device types take no action and fall through to the log
                        // after the switch.
                        case DbtDevtyp.DbtDevtypOem:
                            break;
                        case DbtDevtyp.DbtDevtypDevnode:
                            break;
                        case DbtDevtyp.DbtDevtypPort:
                            break; // class guid is DEVINTERFACE_COMPORT
                        case DbtDevtyp.DbtDevtypNet:
                            break;
                        case DbtDevtyp.DbtDevtypHandle:
                            break;
                    }
                    Utils.Verbose("HandleDeviceChangeMessage: Not an Interface Device", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtDeviceRemoveComplete:
                    Utils.Verbose("HandleDeviceChangeMessage: Received DEVICEREMOVECOMPLETE", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    // LParam is read as a volume struct whatever the removed device is; a
                    // non-volume header yields '\0'. Removing a key that is not in _drives does
                    // nothing.
                    var removedDriveLetter = GetDriveLetterFromDeviceVolume(ref m);
                    _drives.Remove(removedDriveLetter);
                    Utils.Verbose("HandleDeviceChangeMessage: Device removed : " + removedDriveLetter, TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    // When the removed letter is the unlock-key drive, force unlock is cleared in
                    // memory and in the registry, and the factor becomes NOMEDIA.
                    if (TdpSvc.UnlockKeyDrive == removedDriveLetter) {
                        TdpSvc.ForceUnlockFactor = ActionFactor.NOMEDIA;
                        TdpSvc.ForceUnlock = false;
                        SvcUtils.ResetRegForceUnlock();
                        Utils.Verbose("HandleDeviceChangeMessage: Unlock Key is Removed", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    }
                    break;
                case Dbt.DevnodesChanged:
                    Utils.Verbose("HandleDeviceChangeMessage: Received DEVNODES_CHANGED", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtQueryChangedConfig:
                    Utils.Verbose("HandleDeviceChangeMessage: Received QueryChangedConfig", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtConfigChanged:
                    Utils.Verbose("HandleDeviceChangeMessage: Received ConfigChanged", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtConfigChangeCanceled:
                    Utils.Verbose("HandleDeviceChangeMessage: Received ConfigChangeCanceled", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtMonitorChange:
                    Utils.Verbose("HandleDeviceChangeMessage: Received MonitorChange", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtShellLoggedon:
                    Utils.Verbose("HandleDeviceChangeMessage: Received ShellLoggedon", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtConfigMgapi32:
                    Utils.Verbose("HandleDeviceChangeMessage: Received ConfigMgapi32", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtVxdInitComplete:
                    Utils.Verbose("HandleDeviceChangeMessage: Received VxdInitComplete", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtDeviceQueryRemove:
                    Utils.Verbose("HandleDeviceChangeMessage: Received DeviceQueryRemove", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtDeviceQueryRemoveFailed:
                    Utils.Verbose("HandleDeviceChangeMessage: Received DeviceQueryRemoveFailed", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtDeviceRemovePending:
                    Utils.Verbose("HandleDeviceChangeMessage: Received DeviceRemovePending", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtDeviceTypeSpecific:
                    Utils.Verbose("HandleDeviceChangeMessage: Received DeviceTypeSpecific", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtCustomEvent:
                    Utils.Verbose("HandleDeviceChangeMessage: Received CustomEvent", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                case Dbt.DbtUserDefined:
                    Utils.Verbose("HandleDeviceChangeMessage: Received UserDefined", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Builds a registry path from the interface name and returns FriendlyName, else
        /// DeviceDesc, else an empty string. For a name like \\?\USB#VID_x&amp;PID_y#inst#{g}, the
        /// split gives "\\?\USB", "VID_x&amp;PID_y", "inst" and "{g}", and the path becomes
        /// SYSTEM\CurrentControlSet\Enum\USB\VID_x&amp;PID_y\inst.
        /// </summary>
        private static string GetDeviceName(DevBroadcastDeviceinterface dvi)
        {
            // eg: \\?\USB#VID_1050&PID_0402#6&31f9a40a&0&2#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}
            var strs = dvi.dbcc_name.Split('#');
            // Names with fewer than three '#' segments give an empty string.
            if (strs.Length >= 3) {
                // Takes the text after "?\"; if that marker is missing, IndexOf returns -1 and the
                // substring starts at index 1.
                var deviceInstanceId = strs[0].Substring(strs[0].IndexOf("?\\", StringComparison.Ordinal) + 2);
                var pidvid = strs[1];
                var guid = strs[2];
                var regPath = @"SYSTEM\CurrentControlSet\Enum\" + deviceInstanceId + @"\" + pidvid + @"\" + guid;
                // A missing key gives null, and the method falls through to the empty string.
                using var deviceManagerKey = Registry.LocalMachine.OpenSubKey(regPath);
                if (deviceManagerKey != null) {
                    var friendlyNameObj = deviceManagerKey.GetValue("FriendlyName");
                    if (friendlyNameObj != null) {
                        return friendlyNameObj.ToString();
                    }
                    friendlyNameObj = deviceManagerKey.GetValue("DeviceDesc");
                    if (friendlyNameObj != null)
                    {
                        return friendlyNameObj.ToString();
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the volume struct from LParam and returns its drive letter, or '\0' when the
        /// header is not a volume or the mask is not a single mapped bit.
        /// </summary>
        private static char GetDriveLetterFromDeviceVolume(ref Message m)
        {
            var driveLetter = '\0';
            var v = (DevBroadcastVolume)Marshal.PtrToStructure(m.LParam, typeof(DevBroadcastVolume));
            if (v.dbcv_DeviceType != (uint)DbtDevtyp.DbtDevtypVolume) {
                return driveLetter;
            }
            // TryGetValue sets driveLetter to '\0' on a miss. A mask of 0x14, naming both C and E,
            // is not a key and yields '\0'.
            DriveLetters.TryGetValue(v.dbcv_UnitMask, out driveLetter);
            return driveLetter;
        }
        
        /// <summary>
        /// Returns null when no removable drive has that letter, as for '\0' or a fixed disk's
        /// letter.
        /// </summary>
        private static DriveInfo GetDriveInfoFromDriveLetter(char driveLetter)
        {
            return DriveInfo.GetDrives().FirstOrDefault(d => d.Name[0] == driveLetter && d.DriveType == DriveType.Removable);
        }

        /// <summary>
        /// Runs once the window handle exists. It registers the interface filter first and then the
        /// volume filter.
        /// </summary>
        private void HiddenForm_Load(object sender, EventArgs e)
        {
            RegisterNotification(_hidGuid);
            RegisterVolumeNotification();
        }

        /// <summary>
        /// Builds an interface filter for the given class, copies it to unmanaged memory, registers
        /// the window with it, then frees the buffer and keeps the returned handle.
        /// </summary>
        private void RegisterNotification(Guid guid)
        {
            var deviceInterface = new DevBroadcastDeviceinterface
            {
                dbcc_Size = Marshal.SizeOf(new DevBroadcastDeviceinterface()),
                dbcc_DeviceType = (int)DbtDevtyp.DbtDevtypDeviceinterface
            };
            deviceInterface.dbcc_Reserved = 0;
            deviceInterface.dbcc_ClassGuid = guid;
            // The buffer size is the marshalled size of the struct, including the inline
            // 255-character name field, and matches dbcc_Size.
            var buffer = Marshal.AllocHGlobal(deviceInterface.dbcc_Size);
            Marshal.StructureToPtr(deviceInterface, buffer, true);

            // register
            _hidNotificationHandle = NativeMethods.RegisterDeviceNotification(Handle, buffer, DeviceNotifyWindowHandle);

            // free
            Marshal.FreeHGlobal(buffer);
            Utils.Verbose("RegisterNotification: HID Notification is registered", TdpModule.MODULE_MAINSERVICE, TdpSvc.EncryptDebugLog);
        }

        /// <summary>
        /// Same pattern as RegisterNotification, but with a volume filter; the handle that
        /// registration returns is discarded.
        /// </summary>
        private void RegisterVolumeNotification()
        {
            var deviceInterface = new DevBroadcastVolume
            {
                dbcv_Size = (uint)Marshal.SizeOf(new DevBroadcastVolume()),
                dbcv_DeviceType = (uint)DbtDevtyp.DbtDevtypVolume,
                dbcv_Reserved = 0,
                dbcv_Flags = 1, // DBTF_MEDIA
                dbcv_UnitMask = 32767
            };
            var buffer = Marshal.AllocHGlobal((int)deviceInterface.dbcv_Size);
            Marshal.StructureToPtr(deviceInterface, buffer, true);

            // register
            NativeMethods.RegisterDeviceNotification(Handle, buffer, DeviceNotifyWindowHandle);

            // free
            Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// Unregisters only the interface notification stored in _hidNotificationHandle.
        /// </summary>
        private void HiddenForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            NativeMethods.UnregisterDeviceNotification(_hidNotificationHandle);
        }

        /// <summary>
        /// Disposes the designer container when disposing and then lets the base form release the
        /// window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gives the form zero client height and hides it from the taskbar. It also wires Load and
        /// FormClosing, so the notification registration depends on this wiring.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(8F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(164, 0);
            Margin = new Padding(4, 3, 4, 3);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "HiddenForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "HiddenForm";
            FormClosing += HiddenForm_FormClosing;
            Load += HiddenForm_Load;
            ResumeLayout(false);
        }

        /// <summary>
        /// Message ids compared against m.Msg in WndProc; ids not matched there go straight to
        /// base.WndProc.
        /// </summary>
        internal enum Wm : uint
        {
            QueryEndSession = 0x0011,
            EndSession = 0x0016,
            InputDeviceChange = 0x00FE,
            SysCommand = 0x0112,
            PowerBroadcast = 0x0218,
            DeviceChange = 0x0219,
            Cap = 0x0400,
            ShNotify = 0x8001,
            CapDriverConnect = Cap + 10,
            CapDriverDisconnect = Cap + 11,
            CapEditCopy = Cap + 30,
        }

        /// <summary>
        /// wParam event codes of WM_DEVICECHANGE, cast from m.WParam in HandleDeviceChangeMessage.
        /// </summary>
        internal enum Dbt
        {
            Appybegin = 0x0000,
            Appyend = 0x0001,

            DevnodesChanged = 0x0007,
            DbtQueryChangedConfig = 0x0017,
            DbtConfigChanged = 0x0018,
            DbtConfigChangeCanceled = 0x0019,
            DbtMonitorChange = 0x001B,
            DbtShellLoggedon = 0x0020,
            DbtConfigMgapi32 = 0x0022,
            DbtVxdInitComplete = 0x0023,

            DbtDeviceArrival = 0x8000,
            DbtDeviceQueryRemove = 0x8001,
            DbtDeviceQueryRemoveFailed = 0x8002,
            DbtDeviceRemovePending = 0x8003,
            DbtDeviceRemoveComplete = 0x8004,
            DbtDeviceTypeSpecific = 0x8005,
            DbtCustomEvent = 0x8006,

            DbtVollockquerylock = 0x8041,
            DbtVollocklocktaken = 0x8042,
            DbtVollocklockfailed = 0x8043,
            DbtVollockqueryunlock = 0x8044,
            DbtVollocklockreleased = 0x8045,
            DbtVollockunlockfailed = 0x8046,

            DbtUserDefined = 0xFFFF
        }

        /// <summary>
        /// Device type values read from the broadcast header to pick the arrival branch.
        /// </summary>
        internal enum DbtDevtyp
        {
            DbtDevtypOem = 0x00000000, // oem-defined device type
            DbtDevtypDevnode = 0x00000001, // devnode number
            DbtDevtypVolume = 0x00000002, // logical volume
            DbtDevtypPort = 0x00000003, // serial, parallel
            DbtDevtypNet = 0x00000004, // network resource
            DbtDevtypDeviceinterface = 0x00000005, // device interface class
            DbtDevtypHandle = 0x00000006, // file system handle
        }

        /// <summary>
        /// Common leading fields of every device broadcast; only the device type is read.
        /// </summary>
        private struct DevBroadcastHdr
        {
            private readonly uint dbch_Size;
            public readonly uint dbch_DeviceType;
            private readonly uint dbch_Reserved;
        }

        /// <summary>
        /// Volume broadcast layout; RegisterVolumeNotification fills it as a filter, and
        /// GetDriveLetterFromDeviceVolume reads it from LParam.
        /// </summary>
        private struct DevBroadcastVolume
        {
            public uint dbcv_Size;
            public uint dbcv_DeviceType;
            public uint dbcv_Reserved;
            public uint dbcv_UnitMask;
            public ushort dbcv_Flags;
        }

        private enum MonitorDisplayState : byte
        {
            PowerMonitorOff = 0x00,
            PowerMonitorOn = 0x01,
            PowerMonitorDim = 0x02,
        }

        /// <summary>
        /// Power-setting payload; Data holds only the first data byte, which is all the
        /// display-state checks compare.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct PowerBroadcastSetting
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        /// <summary>
        /// The name is marshalled inline as a fixed 255-character field, and dbcc_Size in
        /// RegisterNotification is taken from this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)] //C# package for DevBroadcastDeviceinterface structure  
        private struct DevBroadcastDeviceinterface
        {
            public int dbcc_Size; // DWORD  
            public int dbcc_DeviceType; // DWORD
            public int dbcc_Reserved; // DWORD  

            public Guid dbcc_ClassGuid; // GUID

            [MarshalAs(UnmanagedType.ByValTStr,
                SizeConst = 255)] public string dbcc_name;
        }
    }
}
