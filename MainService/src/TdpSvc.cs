/*
 * Runs as a Windows service that locks the PC through TdpSvcUtils.HidLock, sounds an alarm and
 * wipes the disk when policy conditions are met. It releases the lock on force-unlock, during off
 * hours or on a remote instruction. OnStart restores the lock state saved in the registry and
 * loads the encrypted policy. It then hooks WMI registry and removable-disk watchers, Security and
 * Biometrics event-log watchers, network and geolocation events, and only then enables a 7-second
 * timer. Each tick is serialised with ClientStatus changes by _statusLock; it handles probation,
 * remote status and pending wipes, then calls CheckStatus, which re-evaluates the lock conditions
 * at most every 20 seconds unless told to run now. Most shared state lives in static flags and in
 * registry values under SubKey.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Serialization;
using CommonLib;
using Microsoft.Win32;
using TDPLib;
using Timer = System.Timers.Timer;

namespace MainService
{
    /// <summary>
    /// The timer, the WMI watchers, the event-log watchers and the network and location events each
    /// raise their handlers on their own threads. The static flags below are therefore read and
    /// written from several threads, and only the timer and the ClientStatus handler are serialised
    /// against each other.
    /// </summary>
    public class TdpSvc : ServiceBase
    {
        const TdpModule ModuleName = TdpModule.MODULE_MAINSERVICE;
        /// <summary>
        /// Assigned here only at start, to UNLOCK, when the stored LockStatus is not LOCK; the
        /// handlers below read it to decide whether a HidLock or HidUnlock call is needed.
        /// </summary>
        internal static HidLockState CurrentLockState = HidLockState.UNLOCK;

        private System.ComponentModel.IContainer components = null;
        private Timer _timer;

        /// <summary>
        /// Time from the last HID lock to a wipe-after-lock, built from Policy.LockHoursToErase in
        /// LoadSettings and read by CheckWipeAfterLock.
        /// </summary>
        private TimeSpan _tsLockAndWipe = new TimeSpan();
        /// <summary>
        /// _timerLockSpan is how long the device may go without a recorded poll before the timer
        /// lock; _timerEraseSpan is how long after that lock TimerErase is raised. Both are set in
        /// LoadSettings from hours in the policy.
        /// </summary>
        private TimeSpan _timerLockSpan = new TimeSpan();
        private TimeSpan _timerEraseSpan = new TimeSpan();
        /// <summary>
        /// Gates CheckStatus(Normal). It holds MinValue until OnStart sets it 10 seconds ahead, is
        /// set to now plus _checkInterval after each full check, and is set to MaxValue in OnStop.
        /// </summary>
        private DateTime _nextCheckUtc = DateTime.MinValue;
        private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Binary value written as Consts.TdIni under Consts.RegKeyTd, only when that key is
        /// missing at start.
        /// </summary>
        private readonly byte[] _tdPreset = {
                                              0x54,0x44,0x02,0x00,0x42,0x00,0x00,0x00,0x55,0x39,0xB0,0x2D,0x44,0x9A,0x99,0x74,0x90,0x2C,0x6C,0x32,0x76,0xDF,0x92,0xDA,0xFA,0xE9,0x83,0x1B,0xFF,0x7E,0xDC,0xE3,0x2E,0x98,0x92,0x0E,0xD2,0x41,0xAD
                                              ,0x6D,0x11,0xA8,0x30,0xAF,0x3D,0x99,0xE0,0x70,0x48,0x44,0x9D,0x36,0xF8,0x84,0xB1,0xBC,0xC0,0x62,0xC1,0xCE,0x9B,0xE3,0x4F,0x4A
                                              ,0x11,0x4F,0xF4,0x17,0x02,0x54,0x32,0x59,0x82,0x1A,0x2E,0x05,0x0C,0xEE,0xD6,0x8D
        };
        private EventLogQuery _securityLogQuery;
        private EventLogQuery _biometricsLogQuery;
        private EventLogWatcher _securityLogWatcher;
        private EventLogWatcher _biometricsLogWatcher;
        /// <summary>
        /// Failed interactive logons counted from Security event 4625; a counted success (4624) or
        /// a policy without the password check resets it to 0.
        /// </summary>
        private int _pwFailureCount = 0;
        private readonly char[] _delimiterChars = { ',' };
        /// <summary>
        /// One flag per lock cause. CheckStatus, the network and geolocation handlers and
        /// LoadSettings set them; OnStart restores the flag that matches the saved Factor.
        /// </summary>
        internal static bool LockConnection;
        internal static bool LockDg;
        internal static bool LockLocation;
        internal static bool LockSsid;

        public static bool LockSimCard;
        public static bool LockSimChanged;

        private HiddenForm _form;
        /// <summary>
        /// While ForceUnlock is true the timer lock and the automatic re-locks are held off.
        /// ForceUnlockFactor records the reason: removable media, unlock key or off hours.
        /// </summary>
        internal static bool ForceUnlock;
        internal static ActionFactor ForceUnlockFactor = ActionFactor.NONE;
        /// <summary>
        /// Drive letter that must still hold Consts.UnlockFile for a media-based force unlock to
        /// stay on; each tick checks it, and removing media with this letter ends the force unlock.
        /// </summary>
        internal static char UnlockKeyDrive = 'A';
        /// <summary>
        /// True while the current UTC time lies inside one of Policy.OffHour's periods, as set by
        /// CheckOffHour.
        /// </summary>
        internal static bool TimedForceUnlock;

        public static bool IsDisplayOn = true;

        private DateTime _lastSsidConfirmedUtc = DateTime.MinValue;

        internal static Settings Policy;
        private GeoCoordinateWatcher _geoWatcher;
        private bool _checkSsid;
        private bool _checkConnection;
        private bool _checkDg;
        private bool _checkLocation;
        private bool _checkPolling;
        private bool _checkPass;
        private bool _checkWifiProfile;
        private bool _checkSimCard;
        private bool _checkSimChange;
        private bool _checkNecLocation;

        private IntPtr _windowHandle;

        internal static bool FullWipeAfterLock;
        internal static bool ReceivedRemoteWipe;

        /// <summary>
        /// Registry key under HKLM holding the policy, the lock state and the force-unlock, status
        /// and timestamp values. The three WQL registry queries in OnStart spell out the same path,
        /// so a change to this key must be made there too.
        /// </summary>
        private const string SubKey = "SOFTWARE\\CalnoRex\\TDP";

        /// <summary>
        /// Counts wipe attempts. Once it reaches MaxWipeCount the return code is no longer recorded
        /// and the WipeFailure value is set to 1.
        /// </summary>
        private int _fullWipeCount;
        // Held while a timer tick or a ClientStatus change is handled, so that no two run (and wipe) at once.
        private readonly object _statusLock = new object();
        /// <summary>
        /// How long the no-contact notice stays up before the timer lock is applied.
        /// </summary>
        private readonly TimeSpan _timerLockInformedSpan = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Local time of the last accepted Biometrics event 1605, used to drop repeats that come
        /// within 250 ms.
        /// </summary>
        private DateTime _lastReceivedBiometrics = DateTime.MinValue;

        /// <summary>
        /// Ticks that must pass after start or resume before IsOutOfProbation is set. At 7 seconds
        /// a tick that is about three minutes, and no automatic wipe runs before then.
        /// </summary>
        private const int MaxCountOfProbation = 25;
        /// <summary>
        /// Limit on wipe attempts whose return code is logged and counted.
        /// </summary>
        private const int MaxWipeCount = 5;

        public static bool IsOutOfProbation = false;
        public static int ProbationCount = 0;


        /// <summary>
        /// UTC times of the timer lock and of its advance notice. DateTime.MinValue means not yet
        /// happened; TimerLockTime is also saved in the registry as an invariant "G" string.
        /// </summary>
        public static DateTime TimerLockTimeUtc = DateTime.MinValue;
        public static DateTime TimerLockInformedTimeUtc = DateTime.MinValue;

        private ManagementEventWatcher _forceUnlockWatcher, _clientStatusWatcher, _policyDataWatcher, _watcherRemovable;

        public static bool EncryptDebugLog = true;

        private Thread _hiddenWindow;
        public static bool ModernStandbySupport = false;

        /// <summary>
        /// Built by LoadSettings from the comma-separated Policy.Ssid and Policy.DefaultGateway,
        /// and capped at Consts.SsidCountsMax and Consts.DefaultGwCountsMax entries.
        /// </summary>
        private string[] _registeredSsids;
        private IPAddress[] _registeredDgAddresses;

        public static bool IsRegistered = false;
        internal static bool ReceivedRemoteLock;

        public static bool TimerLocked;
        public static bool TimerErase;
        public static bool TimerLockInformed;

        /// <summary>
        /// Counts consecutive ticks on which a wipe-after-lock or timer erase is due; the wipe
        /// starts only once it has passed 2.
        /// </summary>
        private int _waitCount = 0;

        /// <summary>
        /// Read from the registry value AntiNoLockScreen at start and passed on each call to
        /// CommonUtils.DisableWindowsLockScreen.
        /// </summary>
        private bool _antiNoLockScreen = false;
        /// <summary>
        /// ClientStatus as last seen, so that the BITLOCKER action in Timer_Elapsed runs only when
        /// the status changes to it.
        /// </summary>
        private AgentStatus _lastAgentStatus;

        /// <summary>
        /// Selects the Security-event fields by index: 0 time, 1 computer, 2 target user, 3 target
        /// domain, 4 logon type, 5 process name, 6 sub-status, 7 logon GUID.
        /// SecurityLogWatcher_EventRecordWritten relies on this order.
        /// </summary>
        private EventLogPropertySelector _eLogPropertyContext;
        /// <summary>
        /// SIM identifiers taken as registered. Null means none recorded yet, and then the first
        /// SIM that CheckStatus reads becomes the registered one.
        /// </summary>
        private static WwanIds _registeredWwanIds = null;
        /// <summary>
        /// Asks the service host for session-change, power and shutdown notifications. The timer
        /// built by InitializeComponent stays off until the end of OnStart.
        /// </summary>
        public TdpSvc()
        {
            InitializeComponent();
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            CanShutdown = true;
        }

        /// <summary>
        /// Order matters here. Settings are loaded before the saved lock is restored, because the
        /// restore reads Policy.UseSoundAlarm. The watchers are hooked before any start-time wipe,
        /// and the timer is enabled last, so no tick runs before the handlers and Policy exist.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // When the ProductName value equals the edition string compared here, the whole SubKey
            // tree is deleted and the 32-bit uninstall password is cleared before any other value
            // is read, so the reads that follow see their defaults.
            if (CommonUtils.GetRegistryValue(SubKey, "ProductName", "TRUST DELETE").ToSafeString() == "TRUST DELETE OP")
            {
                try
                {
                    Utils.Verbose("Window_Loaded: Detected OP settings. Removing previous settings.", TdpModule.SETTING, false);
                    Registry.LocalMachine.DeleteSubKeyTree(SubKey);
                    Utils.SetUninstallPassword32(string.Empty);
                }
                catch (Exception ex)
                {
                    Utils.Verbose($"Window_Loaded: During removing previous settings, an exception is occurred ({ex.Message}).", TdpModule.SETTING, false);
                }
            }

            // bool.Parse accepts only true or false text (any case), so any other stored value
            // throws here and ends OnStart.
            EncryptDebugLog = bool.Parse(CommonUtils.GetRegistryValue(SubKey, "EncryptDebugLog", true).ToString());

            Utils.Verbose("OnStart: Logging start!", ModuleName, EncryptDebugLog);

            Utils.Verbose("OnStart: service start", ModuleName, EncryptDebugLog);

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            Utils.Verbose("OnStart: Module Version is " + version, ModuleName, EncryptDebugLog);

            if (!CommonUtils.FileExists(Consts.LogPath))
            {
                Directory.CreateDirectory(Consts.LogPath);
            }

            // Probation restarts on every service start; ResumeSuspend in OnPowerEvent resets it
            // as well.
            ProbationCount = 0;
            Utils.Verbose("OnStart: Probation Count is reset to 0.", ModuleName, EncryptDebugLog);

            IsRegistered = CheckIfRegistered();

            // A value that does not parse as a bool is treated as false.
            if (!bool.TryParse(CommonUtils.GetRegistryValue(SubKey, "AntiNoLockScreen", false).ToString(), out _antiNoLockScreen))
            {
                _antiNoLockScreen = false;
            }

            // On an unregistered device the lock-screen call is held back here; Timer_Elapsed
            // repeats it on every tick once registration is detected.
            if (IsRegistered)
            {
                CommonUtils.DisableWindowsLockScreen(_antiNoLockScreen);
            }

            ModernStandbySupport = CommonUtils.IsInstantGoSupport();
            Utils.Verbose(ModernStandbySupport ? "OnStart: Modern Standby supported system."
                : "OnStart: Modern Standby is not supported.", ModuleName, EncryptDebugLog);

            _registeredWwanIds = SvcUtils.LoadWwanIds(ModuleName, EncryptDebugLog);
            Utils.Verbose("OnStart: _registeredWwanIds " + _registeredWwanIds?.ToString(), ModuleName, EncryptDebugLog);

            Utils.Verbose(Utils.CheckVaioSecureWipeSupport() ? "OnStart: This PC supports VAIO SecureWipe."
                : "OnStart: This PC doesn't support VAIO SecureWipe.", ModuleName, EncryptDebugLog);

            Utils.Verbose(Utils.CheckThinkShieldSecureWipeSupport() ? "OnStart: This PC supports ThinkShield Secure Wipe."
                : "OnStart: This PC doesn't support ThinkShield Secure Wipe.", ModuleName, EncryptDebugLog);

            // int.Parse throws on text that is not a number, and the cast accepts any integer,
            // even one that is not an AgentStatus member.
            _lastAgentStatus = (AgentStatus)int.Parse(CommonUtils.GetRegistryValue(SubKey, "ClientStatus", 0).ToString());
            Utils.Verbose("OnStart: remoteStatus=" + _lastAgentStatus, ModuleName, EncryptDebugLog);

            // Marks a remote lock as already active, so neither the timer nor the ClientStatus
            // handler applies it a second time.
            ReceivedRemoteLock = _lastAgentStatus == AgentStatus.REMOTE_LOCK;

            if (!CommonUtils.FileExists(Consts.OblockFullPath))
            {
                TdpSvcUtils.AddWindowsEventLog("OBTools is not installed.", EventLogEntryType.Error);
            }

            Utils.Verbose("OnStart: OBLock : " + Consts.OblockFullPath, ModuleName, EncryptDebugLog);

            try
            {
                // OpenSubKey returns null for a missing key, so the Close call throws
                // NullReferenceException and the catch creates the key and writes _tdPreset.
                Registry.LocalMachine.OpenSubKey(Consts.RegKeyTd).Close();
            }
            catch (NullReferenceException)
            {
                RegistryKey regKey = Registry.LocalMachine.CreateSubKey(Consts.RegKeyTd);
                if (regKey != null)
                {
                    regKey.SetValue(Consts.TdIni, _tdPreset);
                    regKey.Flush();
                    regKey.Close();
                }
            }

            // Any force unlock left over from the last run is cleared in the registry; the static
            // ForceUnlock starts false anyway.
            SvcUtils.ResetRegForceUnlock();
            SvcUtils.CleanupLocationLogs(ModuleName, EncryptDebugLog);

            // Gives Policy non-null GeoFence and OffHour lists before LoadSettings runs, so the
            // code that counts or walks them has a list to work on.
            Policy = new Settings() { GeoFence = new List<Location>(), OffHour = new List<Period>() };

            LoadSettings();
            try
            {
                // LockStatus defaults to 0 and Factor to NONE; Enum.Parse takes either a member
                // name or its number.
                var lockState = (HidLockState)int.Parse(CommonUtils.GetRegistryValue(SubKey, "LockStatus", 0).ToString());
                var factor = (ActionFactor)Enum.Parse(typeof(ActionFactor),
                    CommonUtils.GetRegistryValue(SubKey, "Factor", ActionFactor.NONE).ToString());

                Utils.Verbose("OnStart: checked lock status. Status=" + lockState + ", factor is " + factor, ModuleName, EncryptDebugLog);
                // A lock that was on when the service stopped is applied again with the same
                // factor, and the static flag for that factor is set so the other handlers know
                // why the device is locked. Factors not listed in the switch lock without setting
                // any flag.
                if (lockState == HidLockState.LOCK)
                {
                    Utils.Verbose("OnStart: HIDロック中", ModuleName, EncryptDebugLog);
                    Utils.Verbose("OnStart: Factor=" + factor, ModuleName, EncryptDebugLog);
                    TdpSvcUtils.HidLock(factor);
                    if (Policy.UseSoundAlarm)
                    {
                        SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
                    }

                    switch (factor)
                    {
                        case ActionFactor.GATEWAY:
                            LockDg = true;
                            break;
                        case ActionFactor.LOCATION:
                            LockLocation = true;
                            break;
                        case ActionFactor.SSID:
                            LockSsid = true;
                            break;
                        case ActionFactor.NETWORK:
                            LockConnection = true;
                            break;
                        case ActionFactor.REMOTELOCK_CLOUD:
                            ReceivedRemoteLock = true;
                            break;
                        case ActionFactor.WIPE_CLOUD:
                            ReceivedRemoteWipe = true;
                            break;
                        case ActionFactor.TIMERLOCK:
                            TimerLocked = true;
                            break;
                        case ActionFactor.SIM_REMOVED:
                            LockSimCard = true;
                            break;
                        case ActionFactor.SIM_CHANGED:
                            LockSimChanged = true;
                            break;
                    }
                }
                else
                {
                    // No saved lock, so HidReUnlock runs and the alarm is stopped in case a stale
                    // lock or alarm is left.
                    Utils.Verbose("OnStart: HIDロック中ではない", ModuleName, EncryptDebugLog);
                    SvcUtils.HidReUnlock(ModuleName, EncryptDebugLog);
                    SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);

                    CurrentLockState = HidLockState.UNLOCK;
                }
            }
            catch (NullReferenceException ex)
            {
                Utils.Verbose("OnStart: No entry of LockStatus/Factor on registry. " + ex.Message, ModuleName, EncryptDebugLog);
            }
            catch (Exception ex)
            {
                Utils.Verbose("OnStart: Exception on reading registry " + ex.Message, ModuleName, EncryptDebugLog);
            }

            // The hidden form runs its own message loop on this thread; OnStop closes _form to end
            // it.
            _hiddenWindow = new Thread(RunMessagePump);
            _hiddenWindow.Start();

            Utils.Verbose("OnStart: Loaded HiddenWindow", ModuleName, EncryptDebugLog);

            try
            {
                // WMI polls every 5 seconds for changes to logical disks of type 2. The handler
                // tells insert from removal by whether the disk reports a Size.
                var q = new WqlEventQuery(
                    "SELECT * FROM __InstanceModificationEvent WITHIN 5 " +
                    "WHERE TargetInstance ISA 'Win32_LogicalDisk' " +
                    "AND TargetInstance.DriveType = 2");
                _watcherRemovable = new ManagementEventWatcher();
                _watcherRemovable.EventArrived += _watcherRemovable_EventArrived;
                _watcherRemovable.Query = q;
                _watcherRemovable.Start();
            }
            catch (ManagementException ex)
            {
                Utils.Verbose("OnStart: An error occurred while trying to receive an event: " + ex.Message, ModuleName, EncryptDebugLog);
            }

            SvcUtils.SetSecurityPolicy();

            // The order of these XPath selectors fixes the indexes read by
            // SecurityLogWatcher_EventRecordWritten; adding or moving one shifts every index after
            // it.
            String[] logPropertyNames = { "Event/System/TimeCreated/@SystemTime", "Event/System/Computer", "Event/EventData/Data[@Name='TargetUserName']",
                "Event/EventData/Data[@Name='TargetDomainName']", "Event/EventData/Data[@Name='LogonType']", "Event/EventData/Data[@Name='ProcessName']",
                "Event/EventData/Data[@Name='SubStatus']", "Event/EventData/Data[@Name='LogonGuid']" };
            _eLogPropertyContext = new EventLogPropertySelector(logPropertyNames);

            // Each record written to the Security log calls the handler, which acts only on event
            // IDs 4624 and 4625.
            _securityLogQuery = new EventLogQuery("Security", PathType.LogName);
            _securityLogWatcher = new EventLogWatcher(_securityLogQuery);
            _securityLogWatcher.EventRecordWritten += SecurityLogWatcher_EventRecordWritten;
            _securityLogWatcher.Enabled = true;

            Utils.Verbose("OnStart: Registered a handler of event-log monitoring", ModuleName, EncryptDebugLog);

            // Acts only on event 1605 of this log, which briefly unlocks a locked device.
            _biometricsLogQuery = new EventLogQuery("Microsoft-Windows-Biometrics/Operational", PathType.LogName);
            _biometricsLogWatcher = new EventLogWatcher(_biometricsLogQuery);
            _biometricsLogWatcher.EventRecordWritten += BiometricsLogWatcher_EventRecordWritten;
            _biometricsLogWatcher.Enabled = true;

            Utils.Verbose("OnStart: Registered a handler of event-log monitoring (Biometrics)", ModuleName, EncryptDebugLog);

            try
            {
                // Fires whenever ForceUnlock under SubKey is written. HandleRegEvent then re-reads
                // both force-unlock values instead of taking them from the event.
                var query = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE " +
                                              "Hive = 'HKEY_LOCAL_MACHINE' " +
                                             @"AND KeyPath = 'SOFTWARE\\CalnoRex\\TDP' " +
                                              "AND ValueName='ForceUnlock'");
                _forceUnlockWatcher = new ManagementEventWatcher(query);
                _forceUnlockWatcher.EventArrived += HandleRegEvent;
                _forceUnlockWatcher.Start();
            }
            catch (ManagementException ex)
            {
                Utils.Verbose("OnStart: An error occurred while trying to receive an event: " + ex.Message, ModuleName, EncryptDebugLog);
            }

            Utils.Verbose("OnStart: Registered a handler of registry monitoring (ForceUnlock)", ModuleName, EncryptDebugLog);

            try
            {
                var query = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE " +
                                              "Hive = 'HKEY_LOCAL_MACHINE' " +
                                             @"AND KeyPath = 'SOFTWARE\\CalnoRex\\TDP' " +
                                              "AND ValueName='ClientStatus'");
                _clientStatusWatcher = new ManagementEventWatcher(query);
                // This handler takes _statusLock with a blocking lock. A status change therefore
                // waits for a running tick, and ticks that come during the change, including its
                // 10-second waits, are skipped by Timer_ElapsedExclusive.
                _clientStatusWatcher.EventArrived += (sender, e) => { lock (_statusLock) ClientStatusWatcher_EventArrived(sender, e); };
                _clientStatusWatcher.Start();
            }
            catch (ManagementException ex)
            {
                Utils.Verbose("OnStart: An error occurred while trying to receive an event: " + ex.Message, ModuleName, EncryptDebugLog);
            }

            Utils.Verbose("OnStart: Registered a handler of registry monitoring (ClientStatus)", ModuleName, EncryptDebugLog);

            try
            {
                var query = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE " +
                                              "Hive = 'HKEY_LOCAL_MACHINE' " +
                                             @"AND KeyPath = 'SOFTWARE\\CalnoRex\\TDP' " +
                                              "AND ValueName='PolicyData'");
                _policyDataWatcher = new ManagementEventWatcher(query);
                // A new PolicyData value is applied at once by re-running LoadSettings. This
                // handler does not take _statusLock.
                _policyDataWatcher.EventArrived += PolicyDataWatcher_EventArrived;
                _policyDataWatcher.Start();
            }
            catch (ManagementException ex)
            {
                Utils.Verbose("OnStart: An error occurred while trying to receive an event: " + ex.Message, ModuleName, EncryptDebugLog);
            }

            Utils.Verbose("OnStart: Registered a handler of registry monitoring (PolicyData)", ModuleName, EncryptDebugLog);

            // A remote wipe saved before the stop is carried out straight away at start, before
            // the timer runs, and ReceivedRemoteWipe stays set so Timer_Elapsed calls the wipe
            // again on later ticks.
            if (_lastAgentStatus == AgentStatus.REMOTE_WIPE)
            {
                ReceivedRemoteWipe = true;
                TdpSvcUtils.HidLock(ActionFactor.WIPE_CLOUD);
                if (Policy.UseSoundAlarm)
                {
                    SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
                }

                TdpSvcUtils.AddEventLog(TdpActionsType.REMOTEWIPE, ActionFactor.WIPE_CLOUD);

                var returnCode = SvcUtils.ExecuteFullWipe(Policy.EraseType, ModuleName, EncryptDebugLog);
                Utils.Verbose("OnStart: returnCode=" + returnCode, ModuleName, EncryptDebugLog);

                // The return code is logged only while fewer than MaxWipeCount attempts have been
                // counted; here the count rises after every attempt, whatever the return code.
                if (_fullWipeCount < MaxWipeCount)
                {
                    CommonUtils.SetRegistryValue(SubKey, "LastReturnCode", returnCode, RegistryValueKind.DWord);

                    TdpSvcUtils.AddWindowsEventLog("ReturnCode=" + returnCode, EventLogEntryType.Error);
                }
                _fullWipeCount++;
            }

            // With the _checkNecLocation policy bit set, one SvcUtils.NecLocationLogging call is
            // made at start, and another each time the network becomes available.
            if (_checkNecLocation)
            {
                SvcUtils.NecLocationLogging(ModuleName, EncryptDebugLog);
            }

            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

            // The first full CheckStatus pass is held back for 10 seconds after start, even though
            // the first tick comes after 7.
            _timer.Enabled = true;
            _nextCheckUtc = DateTime.UtcNow.AddSeconds(10d);
        }

        /// <summary>
        /// The removed case ends a media-based force unlock when the drive letter matches
        /// UnlockKeyDrive. The inserted case passes the drive letter to
        /// TdpSvcUtils.CheckRemovableDrive with the REMOVABLE_MEDIA_NOT_FOUND factor.
        /// </summary>
        private static void _watcherRemovable_EventArrived(object sender, EventArrivedEventArgs e)
        {
            var inst = e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject;
            if (inst != null && inst.Properties["Size"].Value == null)
            {
                Utils.Verbose("watcher_EventArrived: Removable Media is Removed", ModuleName, EncryptDebugLog);

                // The first character of the Caption property is taken as the drive letter.
                var letter = inst.Properties["Caption"].Value.ToString().ToCharArray()[0];
                if (UnlockKeyDrive == letter)
                {
                    ForceUnlockFactor = ActionFactor.NOMEDIA;
                    ForceUnlock = false;
                    SvcUtils.ResetRegForceUnlock();
                }
            }
            else if (inst != null && inst.Properties["Size"].Value != null)
            {
                Utils.Verbose("watcher_EventArrived: Removable Media is Inserted", ModuleName, EncryptDebugLog);

                var letter = inst.Properties["Caption"].Value.ToString().ToCharArray()[0];
                TdpSvcUtils.CheckRemovableDrive(letter, ActionFactor.REMOVABLE_MEDIA_NOT_FOUND);
            }
        }

        /// <summary>
        /// Runs on a WMI thread whenever ForceUnlock under SubKey changes. Value 1 turns the force
        /// unlock on with the stored factor, unlocks and silences the alarm. Value 0 turns it off
        /// only when the factor is media- or unlock-key-based, so an off-hour force unlock is left
        /// alone.
        /// </summary>
        private static void HandleRegEvent(object sender, EventArrivedEventArgs e)
        {
            Utils.Verbose("HandleRegEvent: RegistryValueChangeEvent event occurred.", ModuleName, EncryptDebugLog);

            // 0xFF is a value that matches no case, so a missing or unreadable ForceUnlock leaves
            // the state unchanged.
            var forceUnlockValue = 0xFF;
            var factor = "";

            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(SubKey))
                {
                    if (registryKey != null)
                    {
                        // GetValue returns null for a missing value, which makes ToString throw;
                        // the catches below log it and leave the defaults in place.
                        forceUnlockValue = int.Parse(registryKey.GetValue("ForceUnlock").ToString());
                        factor = registryKey.GetValue("ForceUnlockFactor").ToString();
                    }
                }

                Utils.Verbose("HandleRegEvent: Got ForceUnlock/ForceUnlockFactor from registry.  ForceUnlock=" + forceUnlockValue + " ForceUnlockFactor=" + factor,
                    ModuleName, EncryptDebugLog);
            }
            catch (NullReferenceException ex)
            {
                Utils.Verbose("HandleRegEvent: No entry of ForceUnlock/ForceUnlockFactor on registry. " + ex.Message, ModuleName, EncryptDebugLog);
            }
            catch (Exception ex)
            {
                Utils.Verbose("HandleRegEvent: Exception on reading registry " + ex.Message, ModuleName, EncryptDebugLog);
            }

            switch (forceUnlockValue)
            {
                case 0: //disabled
                    if (ForceUnlock == false)
                    {
                        Utils.Verbose("HandleRegEvent: forceUnlock is already disabled", ModuleName, EncryptDebugLog);
                        return;
                    }
                    else
                    {
                        // Only these three factors are cleared by a registry write of 0; for any
                        // other factor the log line below reports the flag as still set.
                        if (ForceUnlockFactor == ActionFactor.REMOVABLE_MEDIA_NOT_FOUND ||
                            ForceUnlockFactor == ActionFactor.REMOVABLE_MEDIA_FOUND ||
                            ForceUnlockFactor == ActionFactor.UNLOCKKEY)
                        {
                            ForceUnlock = false;
                            ForceUnlockFactor = ActionFactor.NOMEDIA;
                            SvcUtils.ResetRegForceUnlock();
                        }

                        Utils.Verbose("HandleRegEvent: forceUnLock is disabled. Factor is " + ForceUnlockFactor, ModuleName, EncryptDebugLog);
                    }

                    break;
                case 1: //enabled
                    if (ForceUnlock)
                    {
                        Utils.Verbose("HandleRegEvent: forceUnlock is already enabled", ModuleName, EncryptDebugLog);
                        return;
                    }
                    else
                    {
                        ForceUnlock = true;
                        // The factor text is parsed outside the try above, so a name that is not
                        // an ActionFactor member throws out of this handler.
                        ForceUnlockFactor = (ActionFactor)Enum.Parse(typeof(ActionFactor), factor);
                        SvcUtils.SetRegForceUnlock(ForceUnlockFactor);

                        // HidUnlock is called only when the device is locked; the alarm is stopped
                        // in any case.
                        if (CurrentLockState == HidLockState.LOCK)
                        {
                            TdpSvcUtils.HidUnlock(ForceUnlockFactor);
                        }
                        SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);
                        Utils.Verbose("HandleRegEvent: forceUnLock is enabled. Factor is " + ForceUnlockFactor, ModuleName, EncryptDebugLog);
                    }

                    break;
            }

            Utils.Verbose("HandleRegEvent: Now, ForceUnlock=" + ForceUnlock + " ForceUnlockFactor=" + ForceUnlockFactor, ModuleName, EncryptDebugLog);
        }

        /// <summary>
        /// Called under _statusLock from the ClientStatus watcher. It reads ClientStatus again,
        /// maps any undefined number to NORMAL and applies the matching action: unlock, remote
        /// lock, a counted remote wipe, or a BitLocker force recovery followed by a restart.
        /// </summary>
        private void ClientStatusWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            Utils.Verbose("ClientStatusWatcher_EventArrived: RegistryValueChangeEvent event occurred.", ModuleName, EncryptDebugLog);

            var intAgentStatus = int.Parse(CommonUtils.GetRegistryValue(SubKey, "ClientStatus", 0).ToString());
            var remoteStatus = Enum.IsDefined(typeof(AgentStatus), intAgentStatus) ? (AgentStatus)intAgentStatus : AgentStatus.NORMAL;

            switch (remoteStatus)
            {
                case AgentStatus.NORMAL:

                    // NORMAL releases only a lock that came from the cloud; locks from other
                    // factors stay.
                    if (ReceivedRemoteLock)
                    {
                        Utils.Verbose("ClientStatusWatcher_EventArrived: Detected AgentStatus=Normal", ModuleName, EncryptDebugLog);
                        ReceivedRemoteLock = false;
                        TdpSvcUtils.HidUnlock(ActionFactor.REMOTEUNLOCK_CLOUD);
                        SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);
                    }

                    break;
                case AgentStatus.REGISTERED:
                    break;
                // REMOVED clears the remote and timer lock flags and unlocks with the
                // ANTITAMPERING factor whatever caused the lock, then stops the alarm.
                case AgentStatus.REMOVED:
                    Utils.Verbose("ClientStatusWatcher_EventArrived: Detected AgentStatus=Removed", ModuleName, EncryptDebugLog);
                    if (ReceivedRemoteLock)
                    {
                        ReceivedRemoteLock = false;
                    }

                    if (TimerLocked)
                    {
                        TimerLocked = false;
                    }

                    TdpSvcUtils.HidUnlock(ActionFactor.ANTITAMPERING);
                    SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);
                    break;
                case AgentStatus.REMOTE_LOCK:

                    // Writing REMOTE_LOCK again while that lock is already active changes nothing,
                    // so HidLock and the alarm run once per lock.
                    if(ReceivedRemoteLock)
                        break;

                    Utils.Verbose("ClientStatusWatcher_EventArrived: Detected AgentStatus=RemoteLock", ModuleName, EncryptDebugLog);
                    ReceivedRemoteLock = true;
                    TdpSvcUtils.HidLock(ActionFactor.REMOTELOCK_CLOUD);
                    if (Policy.UseSoundAlarm)
                    {
                        SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
                    }
                    break;
                case AgentStatus.REMOTE_WIPE:

                    Utils.Verbose("ClientStatusWatcher_EventArrived: Detected AgentStatus=RemoteWipe", ModuleName, EncryptDebugLog);
                    ReceivedRemoteWipe = true;
                    TdpSvcUtils.HidLock(ActionFactor.WIPE_CLOUD);
                    if (Policy.UseSoundAlarm)
                    {
                        SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
                    }

                    TdpSvcUtils.AddEventLog(TdpActionsType.REMOTEWIPE, ActionFactor.WIPE_CLOUD);
                    
                    // Each REMOTE_WIPE event runs the wipe; the steps below only decide whether
                    // the result is logged and counted.
                    var returnCode = SvcUtils.ExecuteFullWipe(Policy.EraseType, ModuleName, EncryptDebugLog);
                    Utils.Verbose("ClientStatusWatcher_EventArrived: returnCode=" + returnCode, ModuleName, EncryptDebugLog);

                    // After MaxWipeCount counted attempts the return code is no longer written or
                    // logged.
                    if (_fullWipeCount >= MaxWipeCount)
                        break;

                    CommonUtils.SetRegistryValue(SubKey, "LastReturnCode", returnCode, RegistryValueKind.DWord);

                    TdpSvcUtils.AddWindowsEventLog("ReturnCode=" + returnCode, EventLogEntryType.Error);

                    // Return code 98 is logged but not counted, so a wipe that fails this way can
                    // be tried again without using up one of the MaxWipeCount attempts.
                    if (returnCode == 98) //Can't wipe drive because TPM unlock is failed.
                        break;

                    _fullWipeCount++;

                    // _statusLock is still held during this wait, so timer ticks in these 10
                    // seconds are skipped.
                    Thread.Sleep(10000);//Wait till TdpSysSvc will be fully finished.

                    // WipeFailure is set once, when the count first reaches MaxWipeCount; later
                    // events stop at the check above.
                    if (_fullWipeCount == MaxWipeCount)
                    {
                        CommonUtils.SetRegistryValue(SubKey, "WipeFailure", 1, RegistryValueKind.DWord);
                    }

                    break;
                case AgentStatus.BITLOCKER:

                    Utils.Verbose("ClientStatusWatcher_EventArrived: Detected AgentStatus=BitLockerLock", ModuleName, EncryptDebugLog);

                    // A non-zero return code leaves ClientStatus at BITLOCKER and only logs the
                    // result.
                    var returnCode2 = SvcUtils.BitLockerForceRecovery(ModuleName, EncryptDebugLog);
                    Utils.Verbose("ClientStatusWatcher_EventArrived: returnCode2=" + returnCode2, ModuleName, EncryptDebugLog);

                    TdpSvcUtils.AddEventLog(TdpActionsType.REMOTELOCK, ActionFactor.BITLOCKERLOCK, "ReturnCode=" + returnCode2);
                    if (returnCode2 != 0)
                    {
                        break;
                    }

                    Utils.Verbose("ClientStatusWatcher_EventArrived: Succeeded to remove bitlocker key", ModuleName, EncryptDebugLog);
                    // The watcher is stopped before ClientStatus is reset to 0; otherwise that
                    // write would raise this handler again while the restart is under way.
                    _clientStatusWatcher.Stop();
                    CommonUtils.SetRegistryValue(SubKey, "ClientStatus", 0, RegistryValueKind.DWord);
                    CommonUtils.SystemRestart();

                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void PolicyDataWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            Utils.Verbose("PolicyDataWatcher_EventArrived:", ModuleName, EncryptDebugLog);
            LoadSettings();

        }

        /// <summary>
        /// Runs on its own thread: it creates the hidden form, keeps its window handle and pumps
        /// messages until OnStop closes the form.
        /// </summary>
        private void RunMessagePump()
        {
            _form = new HiddenForm();
            _windowHandle = _form.Handle;
            Utils.Verbose("RunMessagePump: Window Handle : " + _windowHandle, ModuleName, EncryptDebugLog);

            Application.Run(_form);
        }

        /// <summary>
        /// Tracks interactive logons. A counted success resets the failure count. A counted failure
        /// raises it, and once it reaches Policy.PassMiss the event is logged and the system is
        /// shut down. Exceptions inside are logged and swallowed, so one bad record does not stop
        /// the watcher.
        /// </summary>
        private void SecurityLogWatcher_EventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            // Make sure there was no error reading the event.
            if (e.EventRecord != null)
            {
                try
                {
                    switch (e.EventRecord.Id)
                    {
                        case 4624:
                            {
                                // The machine account's logon name is the upper-case host name
                                // followed by "$"; logons by that account are ignored.
                                var computerName = Dns.GetHostName().ToUpper() + "$";

                                var propertyValues = ((EventLogRecord)e.EventRecord).GetPropertyValues(_eLogPropertyContext);
                                // Index 4 is LogonType in the _eLogPropertyContext order;
                                // int.Parse throws if the field is missing, and the catch below
                                // logs that.
                                var logonType = int.Parse(propertyValues[4].ToString());

                                //5:サービスとしてログオン
                                if (logonType == 5 || logonType == 0)
                                {
                                    return;
                                }

                                //コンピューター自身のログオン時を除く
                                if (propertyValues[2].ToString() == computerName)
                                {
                                    return;
                                }

                                Utils.Verbose("SecurityLogWatcher_EventRecordWritten: Detected Logon Success", ModuleName, EncryptDebugLog);
                                if (_checkPass)
                                {
                                    _pwFailureCount = 0;
                                }

                                break;
                            }
                        case 4625:
                        {
                            Utils.Verbose("SecurityLogWatcher_EventRecordWritten: Detected Logon Failure", ModuleName, EncryptDebugLog);

                            // With the password check off, or during off hours, failures are not
                            // counted at all.
                            if (!_checkPass || TimedForceUnlock)
                                break;

                            var propertyValues = ((EventLogRecord)e.EventRecord).GetPropertyValues(_eLogPropertyContext);
                            var logonType = int.Parse(propertyValues[4].ToString());

                            // && binds tighter than ||, so a failure is counted when the process
                            // is winlogon.exe in the system folder, or logon type 3 with this
                            // sub-status, or logon type 2 or 7.
                            if (propertyValues[5].ToString() == Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\winlogon.exe"
                                || logonType == 3 && propertyValues[6].ToString() == "0xc000006a"
                                || logonType == 2 || logonType == 7) //Interactive or Unlock
                            {
                                _pwFailureCount++;

                                Utils.Verbose("SecurityLogWatcher_EventRecordWritten: Detected Password Failure. Count=" + _pwFailureCount, 
                                    ModuleName, EncryptDebugLog);

                                // With PassMiss 5, the fifth counted failure shuts the system
                                // down. The count is not reset here; after the restart the service
                                // starts it again from 0.
                                if (_pwFailureCount >= Policy.PassMiss)
                                {
                                    TdpSvcUtils.AddEventLog(TdpActionsType.PASSWORD, ActionFactor.PASSWORD);
                                    CommonUtils.SystemShutdown();
                                }
                            }

                            break;
                        }
                    }
                }
                catch (NullReferenceException ex)
                {
                    Utils.Verbose("SecurityLogWatcher_EventRecordWritten: Null Reference Exception : " + ex.Message, ModuleName, EncryptDebugLog);
                    Utils.Verbose("SecurityLogWatcher_EventRecordWritten: Source : " + ex.Source, ModuleName, EncryptDebugLog);
                    Utils.Verbose("SecurityLogWatcher_EventRecordWritten: Data" + ex.Data, ModuleName, EncryptDebugLog);
                }
                catch (Exception ex)
                {
                    Utils.Verbose("SecurityLogWatcher_EventRecordWritten: Exception : " + ex.Message, ModuleName, EncryptDebugLog);
                }
            }
            else
            {
                Utils.Verbose("SecurityLogWatcher_EventRecordWritten: The event instance was null.", ModuleName, EncryptDebugLog);
            }
        }

        /// <summary>
        /// A fingerprint or other biometric event (1605) on a locked device gives a 2-second
        /// unlock, after which the same factor is locked again.
        /// </summary>
        private void BiometricsLogWatcher_EventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            if (e.EventRecord == null)
            {
                Utils.Verbose("BiometricsLogWatcher_EventRecordWritten: The event instance was null.", ModuleName, EncryptDebugLog);
                return;
            }

            if (e.EventRecord.Id != 1605)
                return;

            // A second 1605 within 250 ms of the last accepted one is treated as a duplicate and
            // dropped. The timestamp is updated only for accepted events.
            if (DateTime.Now - _lastReceivedBiometrics < new TimeSpan(0, 0, 0, 0, 250))
            {
                Utils.Verbose("BiometricsLogWatcher_EventRecordWritten: Received duplicated Event 1605", ModuleName, EncryptDebugLog);
                return;
            }

            _lastReceivedBiometrics = DateTime.Now;
            Utils.Verbose("BiometricsLogWatcher_EventRecordWritten: Received Event 1605", ModuleName, EncryptDebugLog);

            // On an unlocked device the event is only logged.
            if (CurrentLockState != HidLockState.LOCK)
                return;

            // The factor and LastHIDLockTime are read before the unlock, so the re-lock can use
            // the same factor and the saved time can be written back afterwards. This keeps the
            // start of the wipe-after-lock countdown, which CheckWipeAfterLock reads from that
            // value.
            var factor = TdpSvcUtils.GetActionFactor();
            var lastHidLockTimeReg = CommonUtils.GetRegistryValue(SubKey, "LastHIDLockTime", Consts.DateTimeMin);
            TdpSvcUtils.HidUnlock(ActionFactor.BIOMETRICS);
            SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);

            Utils.Verbose("BiometricsLogWatcher_EventRecordWritten: Temporary Unlocked", ModuleName, EncryptDebugLog);

            // This thread sleeps for the 2-second window; a second accepted event during it runs
            // its own unlock and re-lock on another thread.
            Thread.Sleep(2000);
            TdpSvcUtils.HidLock(factor);
            if (Policy.UseSoundAlarm)
            {
                SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
            }

            Utils.Verbose("BiometricsLogWatcher_EventRecordWritten: Relocked", ModuleName, EncryptDebugLog);

            //Don't change LastHIDLockTime
            CommonUtils.SetRegistryValue(SubKey, "LastHIDLockTime", lastHidLockTimeReg, RegistryValueKind.String);
            
        }

        /// <summary>
        /// Moving _nextCheckUtc to MaxValue and disabling the timer comes first, so no new full
        /// check starts while the watchers and the form are torn down. The event-log watchers are
        /// only disabled, not set to null.
        /// </summary>
        protected override void OnStop()
        {
            Utils.Verbose("OnStop", ModuleName, EncryptDebugLog);

            // Service is stopping. 
            // Cancel any operations and do cleanup here.
            _nextCheckUtc = DateTime.MaxValue;
            _timer.Enabled = false;
            Utils.Verbose("OnStop: Stopped main timer", ModuleName, EncryptDebugLog);

            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            Utils.Verbose("OnStop: NetworkChange event handler", ModuleName, EncryptDebugLog);

            if (_policyDataWatcher != null)
            {
                _policyDataWatcher.Stop();
                _policyDataWatcher = null;
            }

            if (_clientStatusWatcher != null)
            {
                _clientStatusWatcher.Stop();
                _clientStatusWatcher = null;
            }

            if (_forceUnlockWatcher != null)
            {
                _forceUnlockWatcher.Stop();
                _forceUnlockWatcher = null;
            }

            Utils.Verbose("OnStop: Stopped registry monitoring", ModuleName, EncryptDebugLog);

            _biometricsLogWatcher.Enabled = false;
            _securityLogWatcher.Enabled = false;
            Utils.Verbose("OnStop: Stopped event-log monitoring", ModuleName, EncryptDebugLog);

            if (_watcherRemovable != null)
            {
                _watcherRemovable.Stop();
                _watcherRemovable = null;
            }

            Utils.Verbose("OnStop: Stopped removable media monitoring", ModuleName, EncryptDebugLog);

            // Closing the form ends Application.Run on the message-pump thread, which lets that
            // thread finish.
            _form.Close();            // This will stop the message loop of the hidden window.
            Utils.Verbose("OnStop: Closed hidden form", ModuleName, EncryptDebugLog);

            DisableGeoFence();
            Utils.Verbose("OnStop: Disabled GeoFence", ModuleName, EncryptDebugLog);
        }


        // A tick that comes while the last tick or a ClientStatus change is still handled is skipped.
        private void Timer_ElapsedExclusive(object sender, ElapsedEventArgs e)
        {
            // Monitor.TryEnter does not wait, so a tick that finds _statusLock taken is dropped
            // instead of queued.
            if (!Monitor.TryEnter(_statusLock)) return;
            try
            {
                Timer_Elapsed(sender, e);
            }
            finally
            {
                Monitor.Exit(_statusLock);
            }
        }

        /// <summary>
        /// Runs under _statusLock. While the display is off on a Modern Standby system only the
        /// next poll is pushed back. Otherwise it counts probation, checks the unlock-key file and
        /// registration, and, for a registered device, handles off hours, pending wipes, the lock
        /// state value at Consts.RegKeyObTools and ClientStatus, then calls CheckStatus(Normal).
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Utils.Verbose("timer_Elapsed: Started timer processing", ModuleName, EncryptDebugLog);

            // Modern Standby with the display off skips the whole tick, including the probation
            // count, so probation does not end during standby.
            if (ModernStandbySupport && !IsDisplayOn)
            {
                Utils.Verbose("timer_Elapsed: In Modern Standby", ModuleName, EncryptDebugLog);
                UpdateNextPoll();
                return;
            }

            // Count 0 to 25 over the first 25 ticks. The 26th tick, about 182 seconds after start
            // or resume, sets IsOutOfProbation, which stays true until ResumeSuspend clears it.
            if (ProbationCount < MaxCountOfProbation)
            {
                Utils.Verbose($"timer_Elapsed: In Probation(Count={ProbationCount}/{MaxCountOfProbation})", ModuleName, EncryptDebugLog);

                ProbationCount++;
            }
            else
            {
                IsOutOfProbation = true;
                Utils.Verbose($"timer_Elapsed: Out of Probation()", ModuleName, EncryptDebugLog);
            }

            // A media- or unlock-key-based force unlock holds only while Consts.UnlockFile can
            // still be found on UnlockKeyDrive; once it is gone the force unlock ends within one
            // tick.
            if (ForceUnlock && (ForceUnlockFactor == ActionFactor.REMOVABLE_MEDIA_NOT_FOUND ||
                ForceUnlockFactor == ActionFactor.REMOVABLE_MEDIA_FOUND ||
                ForceUnlockFactor == ActionFactor.UNLOCKKEY))
            {
                if (!CommonUtils.FileExists(UnlockKeyDrive + @":\" + Consts.UnlockFile))
                {
                    Utils.Verbose($"timer_Elapsed: Can't find unlock.txt. Disabled ForceUnlock", ModuleName, EncryptDebugLog);
                    ForceUnlockFactor = ActionFactor.NOMEDIA;
                    ForceUnlock = false;
                    SvcUtils.ResetRegForceUnlock();
                }
            }

            // Registration is checked on each tick until found, and IsRegistered is not set back
            // to false later.
            if (!IsRegistered)
            {
                IsRegistered = CheckIfRegistered();
            }

            if (IsRegistered)
            {
                // With off hours disabled in the policy, a TimedForceUnlock left from earlier ends
                // the force unlock it caused.
                if (Policy.UseOffHour)
                {
                    CheckOffHour();
                }
                else if (TimedForceUnlock)
                {
                    TimedForceUnlock = false;
                    ForceUnlock = false;
                    SvcUtils.ResetRegForceUnlock();
                    Utils.Verbose("timer_Elapsed: Disabled OffHour.", ModuleName, EncryptDebugLog);
                }

                CommonUtils.DisableWindowsLockScreen(_antiNoLockScreen);

                // ReceivedRemoteWipe is not cleared here, so each tick that gets this far calls
                // ExecuteFullWipe again; only the logging and counting stop at MaxWipeCount.
                if (ReceivedRemoteWipe)
                {
                    TdpSvcUtils.HidLock(ActionFactor.WIPE_CLOUD);
                    if (Policy.UseSoundAlarm)
                    {
                        SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
                    }

                    TdpSvcUtils.AddEventLog(TdpActionsType.REMOTEWIPE, ActionFactor.WIPE_CLOUD);
                    
                    var returnCode = SvcUtils.ExecuteFullWipe(Policy.EraseType, ModuleName, EncryptDebugLog);
                    Utils.Verbose("timer_Elapsed: returnCode=" + returnCode, ModuleName, EncryptDebugLog);

                    // The same counting as the ClientStatus path: code 98 is logged but not
                    // counted, each other code counts and is followed by a 10-second wait under
                    // _statusLock, and the count reaching MaxWipeCount sets WipeFailure.
                    if (_fullWipeCount < MaxWipeCount)
                    {
                        TdpSvcUtils.AddWindowsEventLog("ReturnCode=" + returnCode, EventLogEntryType.Error);

                        CommonUtils.SetRegistryValue(SubKey, "LastReturnCode", returnCode, RegistryValueKind.DWord);

                        if (returnCode != 98)
                        {
                            _fullWipeCount++;

                            Thread.Sleep(10000);//Wait till TdpSysSvc will be fully finished.

                            if (_fullWipeCount == MaxWipeCount)
                            {
                                CommonUtils.SetRegistryValue(SubKey, "WipeFailure", 1, RegistryValueKind.DWord);
                            }
                        }

                    }
                }

                // && binds tighter than ||, so either cause needs IsOutOfProbation; during
                // probation _waitCount is reset each tick and no such wipe starts.
                if (FullWipeAfterLock && IsOutOfProbation || TimerErase && IsOutOfProbation)
                {
                    // _waitCount goes 0 to 1 to 2 to 3 over three qualifying ticks, and the wipe
                    // runs on the fourth, about 21 seconds after the first if no tick is skipped;
                    // any tick that does not qualify resets the count.
                    if (_waitCount > 2)
                    {
                        // When both causes hold, the event is logged as WIPEAFTERLOCK.
                        if (FullWipeAfterLock)
                        {
                            TdpSvcUtils.AddEventLog(TdpActionsType.REMOTEWIPE, ActionFactor.WIPEAFTERLOCK);
                        }
                        else if (TimerErase)
                        {
                            TdpSvcUtils.AddEventLog(TdpActionsType.REMOTEWIPE, ActionFactor.TIMERLOCK);
                        }

                        var returnCode = SvcUtils.ExecuteFullWipe(Policy.EraseType, ModuleName, EncryptDebugLog);

                        Utils.Verbose("timer_Elapsed: returnCode=" + returnCode, ModuleName, EncryptDebugLog);

                        if (_fullWipeCount < MaxWipeCount)
                        {
                            CommonUtils.SetRegistryValue(SubKey, "LastReturnCode", returnCode, RegistryValueKind.DWord);

                            TdpSvcUtils.AddWindowsEventLog("ReturnCode=" + returnCode, EventLogEntryType.Error);

                            if (returnCode != 98)
                            {
                                _fullWipeCount++;
                                Thread.Sleep(10000);//Wait till TdpSysSvc will be fully finished.
                                if (_fullWipeCount == MaxWipeCount)
                                {
                                    CommonUtils.SetRegistryValue(SubKey, "WipeFailure", 1, RegistryValueKind.DWord);
                                }
                            }
                        }
                        _waitCount = 0;
                    }
                    else
                    {
                        _waitCount++;
                    }
                }
                else
                {
                    _waitCount = 0;
                }

                // Reads the state value at Consts.RegKeyObTools from the 64-bit registry view,
                // defaulting to 0. Value 1 while locked applies the lock again with the OBTOOLS
                // factor; value 2 while unlocked unlocks with that factor.
                var obTools32LockState =
                    int.Parse(CommonUtils.GetRegistryValue64(Consts.RegKeyObTools, Consts.ValueNameState, 0).ToString());

                Utils.Verbose("CurrentLockStatus=" + CurrentLockState + ", ObTools status=" + obTools32LockState, ModuleName, EncryptDebugLog);

                if (CurrentLockState == HidLockState.LOCK && obTools32LockState == 1)
                {
                    TdpSvcUtils.HidLock(ActionFactor.OBTOOLS);
                    if (Policy.UseSoundAlarm)
                    {
                        SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
                    }
                }
                else if (CurrentLockState == HidLockState.UNLOCK && obTools32LockState == 2)
                {
                    TdpSvcUtils.HidUnlock(ActionFactor.OBTOOLS);
                    SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);
                }

                // ClientStatus is polled on every tick as well as watched, so a change is still
                // acted on if the watcher missed it or failed to start. Unlike the watcher path,
                // the number is cast without a range check, and values not listed fall through the
                // switch.
                var remoteStatus = (AgentStatus)int.Parse(CommonUtils.GetRegistryValue(SubKey, "ClientStatus", 0).ToString());
                Utils.Verbose("timer_Elapsed: AgentStatus on registry is " + remoteStatus, ModuleName, EncryptDebugLog);
                
                switch (remoteStatus)
                {
                    case AgentStatus.NORMAL:
                        // NORMAL and REMOVED both end only a cloud remote lock here; the watcher
                        // path for REMOVED also clears TimerLocked and unlocks with ANTITAMPERING.
                        if (ReceivedRemoteLock)
                        {
                            ReceivedRemoteLock = false;
                            TdpSvcUtils.HidUnlock(ActionFactor.REMOTEUNLOCK_CLOUD);
                            SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);
                        }

                        break;
                    case AgentStatus.REMOVED:
                        if (ReceivedRemoteLock)
                        {
                            ReceivedRemoteLock = false;
                            TdpSvcUtils.HidUnlock(ActionFactor.REMOTEUNLOCK_CLOUD);
                            SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);
                        }

                        break;
                    case AgentStatus.REMOTE_LOCK:
                        if (!ReceivedRemoteLock)
                        {
                            ReceivedRemoteLock = true;

                            TdpSvcUtils.HidLock(ActionFactor.REMOTELOCK_CLOUD);

                            if (Policy.UseSoundAlarm)
                            {
                                SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
                            }
                        }

                        break;
                    case AgentStatus.REMOTE_WIPE:
                        // Only the flag is set; the wipe itself runs on the next tick through the
                        // ReceivedRemoteWipe branch above.
                        ReceivedRemoteWipe = true;
                        break;
                    case AgentStatus.BITLOCKER:
                        // The force recovery runs only when the status has just changed to
                        // BITLOCKER, so a failed attempt is not retried on each tick. Because
                        // _lastAgentStatus is first read in OnStart, a BITLOCKER status already
                        // present at start does not trigger it here.
                        if (_lastAgentStatus != remoteStatus)
                        {
                            var returnCode = SvcUtils.BitLockerForceRecovery(ModuleName, EncryptDebugLog);
                            Utils.Verbose("timer_Elapsed:: returnCode2=" + returnCode, ModuleName, EncryptDebugLog);

                            TdpSvcUtils.AddEventLog(TdpActionsType.REMOTELOCK, ActionFactor.BITLOCKERLOCK, "ReturnCode=" + returnCode);

                            if (returnCode == 0)//Success
                            {
                                Utils.Verbose("timer_Elapsed: Succeeded to remove bit-locker key", ModuleName, EncryptDebugLog);

                                // Stopping the watcher before resetting ClientStatus to 0 keeps
                                // ClientStatusWatcher_EventArrived from running for this write.
                                _clientStatusWatcher.Stop();

                                CommonUtils.SetRegistryValue(SubKey, "ClientStatus", 0, RegistryValueKind.DWord);
                                CommonUtils.SystemRestart();
                            }
                        }

                        break;
                }

                // Saved after the switch so the next tick can detect the change into BITLOCKER.
                _lastAgentStatus = remoteStatus;

                CheckStatus(ExecuteTiming.Normal);
            }
            else
            {
                // An unregistered device only moves _nextCheckUtc forward and does no checks.
                UpdateNextPoll();
            }

            Utils.Verbose("timer_Elapsed: Finished timer processing", ModuleName, EncryptDebugLog);
        }

        /// <summary>
        /// Sets the next full check to 20 seconds from now; CheckStatus(Normal) before then runs
        /// only the off-hour handling.
        /// </summary>
        private void UpdateNextPoll()
        {
            _nextCheckUtc = DateTime.UtcNow.Add(_checkInterval);
        }

        /// <summary>
        /// Logs the location on reconnect when _checkNecLocation is set. It updates LockConnection
        /// from the new availability (false when the check is off) and then forces a full
        /// CheckStatus, which measures the connection again.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (_checkNecLocation && e.IsAvailable)
            {
                SvcUtils.NecLocationLogging(ModuleName, EncryptDebugLog);
            }

            if (ModernStandbySupport && !IsDisplayOn)
            {
                return;
            }

            Utils.Verbose("NetworkChange_NetworkAvailabilityChanged: Network availability is Changed...", ModuleName, EncryptDebugLog);

            if (_checkConnection)
            {
                if (!e.IsAvailable)
                {
                    Utils.Verbose("NetworkChange_NetworkAvailabilityChanged: TDPSvc : Network is disconnected.", ModuleName, EncryptDebugLog);
                    LockConnection = true;
                }
                else
                {
                    Utils.Verbose("NetworkChange_NetworkAvailabilityChanged: TDPSvc : Network is reconnected.", ModuleName, EncryptDebugLog);
                    LockConnection = false;
                }
            }
            else
            {
                LockConnection = false;
            }

            CheckStatus(ExecuteTiming.Now);
        }

        /// <summary>
        /// Now runs the checks whatever _nextCheckUtc says and skips the polling timer-lock step;
        /// Normal runs them only when _nextCheckUtc has passed.
        /// </summary>
        private enum ExecuteTiming { Now, Normal }

        /// <summary>
        /// Called by each tick (Normal), by network changes and by power events (Now). The off-hour
        /// state is updated on every call. The full pass, run only when due and the device is
        /// registered, recomputes the connection, gateway, SSID and SIM lock flags and calls
        /// TdpSvcUtils.ExecuteActions. It then removes unregistered Wi-Fi profiles, may set
        /// FullWipeAfterLock and drives the timer lock, ending with UpdateNextPoll.
        /// </summary>
        private void CheckStatus(ExecuteTiming t)
        {
            if (ModernStandbySupport && !IsDisplayOn)
            {
                Utils.Verbose("CheckStatus: In Modern Standby", ModuleName, EncryptDebugLog);
                return;
            }

            // Off hours are checked here as well, so the Now calls from network and power events
            // update them too.
            if (Policy.UseOffHour)
            {
                CheckOffHour();
            }
            else if (TimedForceUnlock)
            {
                TimedForceUnlock = false;
                ForceUnlock = false;
                SvcUtils.ResetRegForceUnlock();
                Utils.Verbose("timer_Elapsed: Disabled OffHour.", ModuleName, EncryptDebugLog);
            }

            // _nextCheckUtc is never more than 20 seconds ahead after UpdateNextPoll, so a larger
            // gap means the clock moved back. For example, after a one-hour step back the next
            // check would be an hour away, so it is brought forward to now.
            if (_nextCheckUtc > DateTime.UtcNow + _checkInterval)
            {
                Utils.Verbose("CheckStatus: Maybe clock time has been modified.", ModuleName, EncryptDebugLog);
                _nextCheckUtc = DateTime.UtcNow;
            }

            // Parsed as (now >= _nextCheckUtc && t == Normal) || t == Now, so a Now call always
            // runs the full check.
            if (DateTime.UtcNow >= _nextCheckUtc && t == ExecuteTiming.Normal || t == ExecuteTiming.Now)
            {
                Utils.Verbose("CheckStatus: DateTime.UtcNow > nextCheckUtc or ExecuteTiming.Now", ModuleName, EncryptDebugLog);

                if (IsRegistered)
                {
                    CommonUtils.DisableWindowsLockScreen(_antiNoLockScreen);//Workaround!!

                    // Each flag is recomputed from scratch; with a check turned off the && skips
                    // the probe and the flag becomes false. This overwrites whatever the network
                    // event handler set. LockLocation is not recomputed here; only the position
                    // handler and LoadSettings change it.
                    LockConnection = _checkConnection && SvcUtils.Check_Connection();
                    LockDg = _checkDg && SvcUtils.Check_DG(_registeredDgAddresses, ModuleName, EncryptDebugLog);

                    // Check_SSID gets the previous lock state and the last confirmed time, and
                    // hands back an updated confirmed time that is stored for the next call.
                    var confirmedTimeUtc = _lastSsidConfirmedUtc;
                    var prevLockSsid = LockSsid;
                    LockSsid = _checkSsid && SvcUtils.Check_SSID(_registeredSsids, prevLockSsid,
                         _lastSsidConfirmedUtc, Policy.SsidWaitPeriod, ModuleName, EncryptDebugLog, out confirmedTimeUtc);
                    _lastSsidConfirmedUtc = confirmedTimeUtc;

                    LockSimCard = _checkSimCard && SvcUtils.CheckSimCard(ModuleName, EncryptDebugLog);

                    if (_checkSimChange)
                    {
                        // A null result, meaning no WWAN identifiers could be read, clears
                        // LockSimChanged instead of locking.
                        var currentWwanIds = WwanInfo.GetWwanIds(WwanInfo.GetMbiInfo());

                        if (currentWwanIds != null)
                        {
                            // Only the SIM ICCID is compared. With no SIM recorded yet, the
                            // current one is recorded, saved and logged as a new SIM, and no lock
                            // follows.
                            if (_registeredWwanIds != null)
                            {
                                LockSimChanged = _registeredWwanIds.SimIccId != currentWwanIds.SimIccId;
                            }
                            else
                            {
                                Utils.Verbose($"Detected new SIM card. The new SIM card's ICCID={currentWwanIds.SimIccId}, PhoneNumber={currentWwanIds.PhoneNumber0}"
                                    , ModuleName, EncryptDebugLog);
                                var nwInfo = $"Detected new Sim Card : New SIM = ";
                                nwInfo += $"[IMEI : {currentWwanIds.MobileEquipmentId} ICCID : {currentWwanIds.SimIccId} " +
                                          $"PhoneNumber : {currentWwanIds.PhoneNumber0}] ";
                                TdpSvcUtils.AddEventLog(TdpActionsType.SIGNAL, ActionFactor.SIM_CHANGE_EVENT, nwInfo);

                                _registeredWwanIds = currentWwanIds;
                                SvcUtils.SaveWwanIds(currentWwanIds, ModuleName, EncryptDebugLog);
                            }
                        }
                        else
                            LockSimChanged = false;
                    }

                    // While still in probation, a wipe-after-lock that is pending is cancelled if
                    // no lock cause remains, so a short loss of the network or gateway soon after
                    // start or resume does not lead to a wipe.
                    if (FullWipeAfterLock && !IsOutOfProbation && !LockDg && !LockSsid && !LockLocation &&
                        !LockConnection && !LockSimCard && !LockSimChanged)
                    {
                        FullWipeAfterLock = false;
                    }

                    Utils.Verbose("CheckStatus: Check: DG " + _checkDg + ", SSID " + _checkSsid + ", Location " + _checkLocation +
                        ", Connection " + _checkConnection + ", Polling " + _checkPolling + ", _checkWifiProfile " + _checkWifiProfile +
                        ", _checkSimCard " + _checkSimCard + ", _checkSimChange" + _checkSimChange + ", _checkNecLocation" + _checkNecLocation,
                        ModuleName, EncryptDebugLog);

                    Utils.Verbose("CheckStatus: Lock : DG " + LockDg + ", SSID " + LockSsid + ", Location " + LockLocation +
                        ", Connection " + LockConnection + ", RemoteLock " + ReceivedRemoteLock + ", TimerLock " + TimerLocked +
                        ", TimerErase " + TimerErase + ", FullWipeAfterLock " + FullWipeAfterLock +
                        ", LockSimCard " + LockSimCard + ", LockSimChange " + LockSimChanged,
                        ModuleName, EncryptDebugLog);

                    Utils.Verbose("CheckStatus: CurrentLockState=" + CurrentLockState + " ,ForceUnlock=" +
                        ForceUnlock + " , ForceUnlockFactor=" + ForceUnlockFactor + ", TimedForceUnlock=" + TimedForceUnlock,
                        ModuleName, EncryptDebugLog);

                   // Runs after every lock flag above has been refreshed.
                   TdpSvcUtils.ExecuteActions();
                   
                    CheckWifiProfiles();

                    // FullWipeAfterLock is set only here, for a locked device, and Timer_Elapsed
                    // performs the wipe later once out of probation.
                    if (Policy.EraseAfterLock && CurrentLockState == HidLockState.LOCK)
                    {
                        FullWipeAfterLock = CheckWipeAfterLock();
                    }

                    // The polling timer lock is evaluated only on scheduled checks, not on those
                    // forced by network or power events.
                    if (_checkPolling && t != ExecuteTiming.Now)
                    {
                        // A missing LastPollTime defaults to the current time, which is parsed
                        // back from an invariant "G" string, so no timer lock follows from a
                        // missing value.
                        var lastPolledTimeUtc = DateTime.Parse(CommonUtils
                            .GetRegistryValue(SubKey, "LastPollTime", DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture)).ToString(), CultureInfo.InvariantCulture);
                        
                        Utils.Verbose("CheckStatus: lastPolledTimeUtc=" + lastPolledTimeUtc + " (local:" + lastPolledTimeUtc.ToLocalTime() + ")", 
                            ModuleName, EncryptDebugLog);
                        Utils.Verbose("CheckStatus: planned TimerLock=" + (lastPolledTimeUtc.ToLocalTime() + _timerLockSpan),
                            ModuleName, EncryptDebugLog);

                        TimerLockTimeUtc = 
                            DateTime.Parse(CommonUtils.GetRegistryValue(SubKey, "TimerLockTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);

                        Utils.Verbose("CheckStatus: _timerLockInformedTimeUtc=" + TimerLockInformedTimeUtc + " (local:" 
                            + TimerLockInformedTimeUtc.ToLocalTime() + ")", ModuleName, EncryptDebugLog);
                        Utils.Verbose("CheckStatus: _timerLockTimeUtc=" + TimerLockTimeUtc + " (local:" + TimerLockTimeUtc.ToLocalTime() + ")", 
                            ModuleName, EncryptDebugLog);
                        Utils.Verbose("CheckStatus: TimedForceUnlock=" + TimedForceUnlock + ", ForceUnlock=" + ForceUnlock, 
                            ModuleName, EncryptDebugLog);

                        // Example: with TimerLockHour 24 and the last poll at Monday 10:00 UTC,
                        // the first check after Tuesday 10:00 shows the notice and records its
                        // time. The check after five more minutes locks and saves TimerLockTime.
                        // With TimerEraseHour 48, TimerErase becomes true once Thursday 10:05 is
                        // passed. A recent poll or any force unlock resets all of this through
                        // ResetTimerLockErase.
                        if (DateTime.UtcNow > lastPolledTimeUtc + _timerLockSpan && TimedForceUnlock == false && ForceUnlock == false)
                        {
                            if (!TimerLocked)
                            {
                                // The notice is shown once and TimerLockInformed stays set, so
                                // later checks only compare against TimerLockInformedTimeUtc plus
                                // _timerLockInformedSpan.
                                if (!TimerLockInformed)
                                {
                                    TimerLockInformed = true;
                                    TimerLockInformedTimeUtc = DateTime.UtcNow;

                                    SvcUtils.ShowInformationScreenOnDesktop
                                        ("このPCは一定時間以上TRUST DELETEサーバーに接続されていません。",
                                        "5分以内にサーバーと通信できる状態にして下さい。" + Environment.NewLine
                                        + "(サーバーとの通信ができ次第このウィンドウは閉じられます)", false, ModuleName, EncryptDebugLog);
                                }
                                else if (TimerLockInformedTimeUtc != DateTime.MinValue
                                    && DateTime.UtcNow > TimerLockInformedTimeUtc + _timerLockInformedSpan)
                                {
                                    TimerLocked = true;
                                    TdpSvcUtils.HidLock(ActionFactor.TIMERLOCK);
                                    if (Policy.UseSoundAlarm)
                                    {
                                        SoundUtils.StartAlarm(ModuleName, EncryptDebugLog);
                                    }

                                    TimerLockTimeUtc = DateTime.UtcNow;
                                    CommonUtils.SetRegistryValue(SubKey, "TimerLockTime", 
                                        TimerLockTimeUtc.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
                                }
                            }
                            else
                            {
                                // A zero erase span, which LoadSettings gives when TimerLockHour
                                // is 0, never raises TimerErase.
                                if (_timerEraseSpan == TimeSpan.Zero)
                                {
                                    Utils.Verbose("CheckStatus: planned TimerErase=None", ModuleName, EncryptDebugLog);
                                    TimerErase = false;
                                }
                                else
                                {
                                    Utils.Verbose($"CheckStatus: planned TimerErase=" + (TimerLockTimeUtc + _timerEraseSpan) +
                                        " (local:" + (TimerLockTimeUtc.ToLocalTime() + _timerEraseSpan) + ")", ModuleName, EncryptDebugLog);
                                    //ここがデフォルトに結果的になったとしても暗黙的にエラーとしてはいかない
                                    if (TimerLockTimeUtc != DateTime.MinValue && DateTime.UtcNow > TimerLockTimeUtc + _timerEraseSpan)
                                    {
                                        TimerErase = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            TdpSvcUtils.ResetTimerLockErase();
                        }
                    }
                }

                UpdateNextPoll();
            }
        }

        /// <summary>
        /// Returns true only for a lock that did not come from a cloud remote lock, with a known
        /// LastHIDLockTime and more than _tsLockAndWipe passed since it. For example, with
        /// LockHoursToErase 72 and a lock at Monday 08:00 UTC, it turns true after Thursday 08:00.
        /// </summary>
        private bool CheckWipeAfterLock()
        {
            var needWipe = false;
            var lastHidLockTimeReg = DateTime.Parse(CommonUtils
                .GetRegistryValue(SubKey, "LastHIDLockTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);//Utc

            Utils.Verbose("CheckWipeAfterLock: CurrentLockState=" + CurrentLockState + ", ReceivedRemoteLock=" + ReceivedRemoteLock +
                ", lastHidLockTime(local)=" + lastHidLockTimeReg.ToLocalTime() + ", Now(local)=" + DateTime.Now,
                ModuleName, EncryptDebugLog);

            // LastHIDLockTime is read as an invariant UTC string; the default Consts.DateTimeMin
            // is parsed and compared with DateTime.MinValue, so with no recorded lock time no wipe
            // is due.
            if (CurrentLockState == HidLockState.LOCK && !ReceivedRemoteLock && lastHidLockTimeReg != DateTime.MinValue &&
                DateTime.UtcNow > lastHidLockTimeReg + _tsLockAndWipe)
            {
                needWipe = true;
            }

            Utils.Verbose("CheckWipeAfterLock: needWipe=" + needWipe, ModuleName, EncryptDebugLog);
            return needWipe;
        }

        /// <summary>
        /// Starts a high-accuracy location watcher whose position events set LockLocation.
        /// </summary>
        private void EnableGeoFence()
        {
            Utils.Verbose("EnableGeoFence: Enabling GeoFence.", ModuleName, EncryptDebugLog);
            // Any earlier watcher is stopped and disposed first, so calling LoadSettings again
            // does not leave two watchers raising position events.
            DisableGeoFence();
            // MovementThreshold is in meters, so position updates come for moves of about 3 meters
            // or more.
            _geoWatcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High)
            {
                MovementThreshold = 3
            };
            _geoWatcher.StatusChanged += GeoWatcher_StatusChanged;
            _geoWatcher.PositionChanged += GeoWatcher_PositionChanged;
            _geoWatcher.Start();
            Utils.Verbose("EnableGeoFence: Setting up geo location. MovementThreshold=" + _geoWatcher.MovementThreshold +
                " DesiredAccuracy=" + _geoWatcher.DesiredAccuracy + " LocationStatus=" + _geoWatcher.Status +
                " Permission=" + _geoWatcher.Permission, ModuleName, EncryptDebugLog);
        }

        /// <summary>
        /// Stops and disposes the watcher so no more position events arrive. Safe to call when none
        /// exists, which OnStop and LoadSettings rely on.
        /// </summary>
        private void DisableGeoFence()
        {
            Utils.Verbose("DisableGeoFence: Disabling GeoFence.", ModuleName, EncryptDebugLog);
            if (_geoWatcher != null)
            {
                _geoWatcher.Stop();
                _geoWatcher.Dispose();
                _geoWatcher = null;
            }
            Utils.Verbose("DisableGeoFence: Removed event handler for geolocation", ModuleName, EncryptDebugLog);
        }

        /// <summary>
        /// Only logs the new location-service status; it does not change LockLocation.
        /// </summary>
        private static void GeoWatcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
        {
            string message;
            switch (e.Status)
            {
                case GeoPositionStatus.Disabled:
                    message = "Location services are disabled. Use the Settings charm to enable them.";
                    break;
                case GeoPositionStatus.Initializing:
                    message = "Geolocation service is initializing.";
                    break;
                case GeoPositionStatus.NoData:
                    message = "Location service data is not available.";
                    break;
                case GeoPositionStatus.Ready:
                    message = "Location is available.";
                    break;
                default:
                    message = "Unknown PositionStatus value (" + e.Status + ").";
                    break;
            }

            Utils.Verbose("geoWatcher_StatusChanged: " + message, ModuleName, EncryptDebugLog);
        }

        /// <summary>
        /// Writes each usable position to a daily CSV under Consts.LogPath and sets LockLocation.
        /// The device is in range if it lies within any non-bypassed geofence entry, and out of
        /// range otherwise. An empty fence list never locks, and readings of 1000 or more in
        /// accuracy leave the flag as it was.
        /// </summary>
        private void GeoWatcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            var coord = e.Position.Location;
            var accuracy = coord.HorizontalAccuracy;

            Utils.Verbose("geoWatcher_PositionChanged: Position Update: " +
                          e.Position.Timestamp.ToString("T") +
                          ", Latitude: " +
                          coord.Latitude +
                          ", Longitude: " +
                          coord.Longitude +
                          ", Accuracy: " +
                          accuracy, ModuleName, EncryptDebugLog);

            string message = string.Empty;

            // The file name uses today's short date with "/" removed, so each local date gets its
            // own file, and the header is written the first time a file is created.
            var svcDt = DateTime.Today.ToShortDateString();
            var logPath = Consts.LogPath + @"Location_"
                          + svcDt.Replace("/", "") + ".csv";

            if (!CommonUtils.FileExists(logPath))
            {
                CommonUtils.AppendText(logPath, "Timestamp,Latitude,Longitude,Accuracy,In Range" + Environment.NewLine,
                    Encoding.UTF8);
                Utils.Verbose("geoWatcher_PositionChanged: Created log File :" + logPath, ModuleName, EncryptDebugLog);
            }

            // The log file and header are created even when the location check is off; only the
            // range test is skipped.
            if (_checkLocation == false)
            {
                LockLocation = false;
                return;
            }

            // A reading this imprecise is logged as rejected and neither sets nor clears
            // LockLocation.
            if (accuracy < 1000)
            {
                message += e.Position.Timestamp.ToLocalTime() + "," +
                           coord.Latitude.ToString(CultureInfo.InvariantCulture) + "," +
                           coord.Longitude.ToString(CultureInfo.InvariantCulture) + "," +
                           accuracy.ToString(CultureInfo.InvariantCulture) + ",";

                if (Policy.GeoFence.Count == 0)
                {
                    message += "N/A";
                    CommonUtils.AppendText(logPath, message + Environment.NewLine, Encoding.UTF8);
                    Utils.Verbose("geoWatcher_PositionChanged: Added to log: " + message, ModuleName, EncryptDebugLog);
                    LockLocation = false;
                    return;
                }

                // Entries marked Bypass are left out of the test; if every entry is bypassed, the
                // loop ends without a match and the device counts as out of range.
                foreach (var geoData in Policy.GeoFence)
                {
                    if (geoData.Bypass)
                    {
                        continue;
                    }

                    Utils.Verbose("geoWatcher_PositionChanged: Target Lat:" + geoData.Latitude + " Long:" +
                                  geoData.Longitude + " Rad:" + geoData.Radius, ModuleName, EncryptDebugLog);
                    
                    var distance = CommonUtils.CalculateDistance(geoData.Latitude, geoData.Longitude, coord.Latitude,
                        coord.Longitude);

                    Utils.Verbose("geoWatcher_PositionChanged: Distance:" + distance, ModuleName, EncryptDebugLog);

                    // The radius is multiplied by 1000 and widened by the reported accuracy. For
                    // example, with Radius 2 and accuracy 50 a point counts as inside up to a
                    // distance of 2050.
                    if (!(distance > geoData.Radius * 1000 + accuracy))
                    {
                        LockLocation = false;
                        message += "True";
                        CommonUtils.AppendText(logPath, message + Environment.NewLine, Encoding.UTF8);
                        Utils.Verbose("geoWatcher_PositionChanged: Added to log: " + message, ModuleName, EncryptDebugLog);
                        return;
                    }
                }

                LockLocation = true;
                message += "False";

                CommonUtils.AppendText(logPath, message + Environment.NewLine, Encoding.UTF8);
                Utils.Verbose("geoWatcher_PositionChanged: Added to log: " + message, ModuleName, EncryptDebugLog);
            }
            else
            {
                Utils.Verbose("geoWatcher_PositionChanged: Accuracy is over 1000m.", ModuleName, EncryptDebugLog);
            }
        }

        /// <summary>
        /// On resume from suspend, probation restarts and the location logs are cleaned up. On
        /// every power event the handler waits one second and forces a full CheckStatus. This call
        /// does not take _statusLock, so it can overlap a running tick.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            switch (powerStatus)
            {
                case PowerBroadcastStatus.ResumeSuspend:
                    Utils.Verbose("OnPowerEvent: ResumeSuspend occurred. ProbationCount is reset to 0.", ModuleName, EncryptDebugLog);
                    ProbationCount = 0;
                    IsOutOfProbation = false;//Workaround
                    
                    SvcUtils.CleanupLocationLogs(ModuleName, EncryptDebugLog);

                    break;
            }

            Thread.Sleep(1000);
            CheckStatus(ExecuteTiming.Now);

            return base.OnPowerEvent(powerStatus);
        }


        /// <summary>
        /// When the Wi-Fi profile check is on, it removes profiles that do not match
        /// _registeredSsids, as decided by WlanUtils and Policy.WifiChecktype. It logs the removed
        /// SSIDs and shows a desktop notice in Japanese when the thread culture is ja-JP and in
        /// English otherwise.
        /// </summary>
        private void CheckWifiProfiles()
        {
            if (!_checkWifiProfile)
                return;

            var removedSsids = WlanUtils.RemoveRegisteredProfiles((WifiCheckType)Policy.WifiChecktype, _registeredSsids, ModuleName, EncryptDebugLog);

            // If no profile was removed, nothing is logged or shown, so the notice appears only
            // when something changed.
            if (removedSsids.Count == 0)
                return;

            var removedSsidsStr = string.Join(",", removedSsids);

            Utils.Verbose("CheckWifiProfiles: Removed WiFi profile :" + removedSsidsStr, ModuleName, EncryptDebugLog);
            TdpSvcUtils.AddEventLog(TdpActionsType.INFORMATION, ActionFactor.WIFI_FILTERING, removedSsidsStr);

            string line1Ja= "登録されていない無線ネットワーク接続プロファイルを検知しました。 " + removedSsidsStr;
            string line2Ja= "プロファイルを削除します。";
            string line1En = "System detected WiFi network connection profile which is not registered. " + removedSsidsStr;
            string line2En = "The profile is removed.";
            
            var infoLine1 = Thread.CurrentThread.CurrentCulture.Name == "ja-JP" ? line1Ja : line1En;
            var infoLine2 = Thread.CurrentThread.CurrentCulture.Name == "ja-JP" ? line2Ja : line2En;
            
            SvcUtils.ShowInformationScreenOnDesktop(infoLine1, infoLine2, true, ModuleName, EncryptDebugLog);
        }

        /// <summary>
        /// Reads the Registered value with a default of false; bool.Parse throws on any text other
        /// than true or false.
        /// </summary>
        private static bool CheckIfRegistered()
        {
            var regStringRegistered = CommonUtils.GetRegistryValue(SubKey, "Registered", false).ToString();

            Utils.Verbose("CheckIfRegistered: regStringRegistered:" + regStringRegistered, ModuleName, EncryptDebugLog);

            var registered = bool.Parse(regStringRegistered);

            return registered;
        }

        /// <summary>
        /// Returns true when the current UTC time lies strictly between some period's StartTime and
        /// EndTime. Periods missing either bound are skipped, and a null or empty list gives false.
        /// For example, with 09:00 to 18:00 UTC, exactly 09:00 is still outside.
        /// </summary>
        private static bool IsOffHour(IReadOnlyCollection<Period> offHours)
        {
            if (offHours == null || offHours.Count == 0)
            {
                return false;
            }

            var nowDt = DateTime.UtcNow;
            foreach (var wPeriod in offHours)
            {
                if (wPeriod.StartTime == null || wPeriod.EndTime == null)
                {
                    continue;
                }

                Utils.Verbose("IsOffHour: Start:" + wPeriod.StartTime + " End:" + wPeriod.EndTime + " Now:" + nowDt, ModuleName, EncryptDebugLog);

                if (wPeriod.StartTime < nowDt && nowDt < wPeriod.EndTime)
                {
                    Utils.Verbose("IsOffHour: true", ModuleName, EncryptDebugLog);
                    return true;
                }

                Utils.Verbose("IsOffHour: false", ModuleName, EncryptDebugLog);
            }

            return false;
        }

        /// <summary>
        /// Sets TimedForceUnlock from IsOffHour and acts only when the state changes. Entering off
        /// hours turns ForceUnlock on with the OFFHOUR factor, unlocks and stops the alarm. Leaving
        /// clears the force unlock so later checks can lock again. While inside, ForceUnlock is
        /// held true and the timer lock and erase are reset on every call.
        /// </summary>
        private static void CheckOffHour()
        {
            var prev = TimedForceUnlock;
            TimedForceUnlock = IsOffHour(Policy.OffHour);

            if (prev != TimedForceUnlock)
            {
                if (TimedForceUnlock)
                {
                    ForceUnlock = true;
                    SvcUtils.SetRegForceUnlock(ActionFactor.OFFHOUR);
                    Utils.Verbose("CheckOffHour: Entered in OffHour. System is unlocked.", ModuleName, EncryptDebugLog);

                    if (CurrentLockState == HidLockState.LOCK)
                    {
                        TdpSvcUtils.HidUnlock(ActionFactor.OFFHOUR);
                    }

                    SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);
                }
                else
                {
                    ForceUnlock = false;
                    SvcUtils.ResetRegForceUnlock();
                    Utils.Verbose("CheckOffHour: Exited from OffHour.", ModuleName, EncryptDebugLog);
                    //Do nothing, timer will lock the PC.
                }
            }

            // Re-applied on each call, so a ForceUnlock cleared elsewhere during off hours is set
            // again, and no timer lock can build up in that time.
            if (TimedForceUnlock)
            {
                ForceUnlock = true;
                TdpSvcUtils.ResetTimerLockErase();
            }
        }

        /// <summary>
        /// Loads the policy from the encrypted PolicyData value, or calls
        /// PolicyUtils.GetDefaultParams when it is missing. It turns the Policies bit mask into the
        /// _check flags and clears lock flags whose checks are off. It starts or stops geofencing,
        /// parses the gateway and SSID lists, and sets up the timer-lock spans and uninstall
        /// passwords. Called from OnStart and each time PolicyData changes.
        /// </summary>
        private void LoadSettings()
        {
            byte[] policyData;
            using (var registryKey = Registry.LocalMachine.OpenSubKey(SubKey, false))
            {
                if (registryKey == null)
                {
                    policyData = null;
                }
                else
                    policyData = (byte[])registryKey.GetValue("PolicyData");
            }

            // An empty or missing PolicyData leaves Policy as it was, apart from whatever
            // GetDefaultParams does.
            if (policyData != null && policyData.Length != 0)
            {
                var policyDataEncStr = Encoding.UTF8.GetString(policyData);
                Utils.Verbose("LoadSettings: testEnc=" + policyDataEncStr, ModuleName, EncryptDebugLog);
                // The stored bytes are UTF-8 text that Encryption.DecryptString decrypts with the
                // passphrase given here; the result is the Settings XML for XmlSerializer.
                var policyXml = Encryption.DecryptString(policyDataEncStr, "<policy-passphrase>");
                Utils.Verbose("LoadSettings: test length=" + policyXml?.Length, ModuleName, EncryptDebugLog);

                using (TextReader reader = new StringReader(policyXml))
                {
                    var serializer = new XmlSerializer(typeof(Settings));
                    Policy = (Settings)serializer.Deserialize(reader);
                }

                Utils.Verbose("LoadSettings: Converted XML to object", ModuleName, EncryptDebugLog);
            }
            else
            {
                PolicyUtils.GetDefaultParams();
            }

            // Each check is one bit of Policy.Policies: 2 SSID, 4 SIM change, 8 connection, 16
            // gateway, 32 location, 128 password, 512 polling, 1024 Wi-Fi profile, 2048 SIM card,
            // 4096 _checkNecLocation. For example, Policies = 40 turns on only the connection (8)
            // and location (32) checks.
            _checkConnection = (Policy.Policies & 8) != 0;
            _checkDg = (Policy.Policies & 16) != 0;
            _checkLocation = (Policy.Policies & 32) != 0;
            _checkSsid = (Policy.Policies & 2) != 0;
            _checkPass = (Policy.Policies & 128) != 0;
            _checkWifiProfile = (Policy.Policies & 1024) != 0;
            _checkPolling = (Policy.Policies & 512) != 0;
            _checkSimCard = (Policy.Policies & 2048) != 0;
            _checkSimChange = (Policy.Policies & 4) != 0;
            _checkNecLocation = (Policy.Policies & 4096) != 0;

            if (_checkConnection == false)
            {
                LockConnection = false;
            }
            else
            {
                Utils.Verbose("LoadSettings: Network connection check is enabled.", ModuleName, EncryptDebugLog);
            }

            if (_checkDg == false)
            {
                LockDg = false;
            }
            else
            {
                Utils.Verbose("LoadSettings: Default Gateway address check is enabled.", ModuleName, EncryptDebugLog);
            }

            // Geofencing is restarted on every load while the check is on, so a changed GeoFence
            // list takes effect with a fresh watcher.
            if (_checkLocation == false)
            {
                DisableGeoFence();
                LockLocation = false;
            }
            else
            {
                Utils.Verbose("LoadSettings: Geo Fencing is enabled.", ModuleName, EncryptDebugLog);
                EnableGeoFence();
            }

            if (_checkSimCard)
            {
                Utils.Verbose("LoadSettings: SimCard check is enabled.", ModuleName, EncryptDebugLog);
                // A missing WWAN adapter is only logged; the check stays on.
                if (WwanInfo.GetMbiInfo() == null)
                {
                    Utils.Verbose("LoadSettings: No WWAN adapter is found.", ModuleName, EncryptDebugLog);
                }
            }
            else
                LockSimCard = false;

            // Turning off the SIM-change check forgets the registered SIM, saves that and logs it,
            // so turning it on again registers whatever SIM is present then.
            if (_checkSimChange == false)
            {
                LockSimChanged = false;
                if (_registeredWwanIds != null)
                {
                    _registeredWwanIds = null;
                    SvcUtils.SaveWwanIds(_registeredWwanIds, ModuleName, EncryptDebugLog);
                    TdpSvcUtils.AddEventLog(TdpActionsType.SIGNAL, ActionFactor.SIM_CHANGE_DISABLED);
                }
            }
            else
            {
                Utils.Verbose("LoadSettings: SIM card change check is enabled.", ModuleName, EncryptDebugLog);
            }

            if (_checkDg == true && string.IsNullOrEmpty(Policy.DefaultGateway) == false)
            {
                var parsedDg = Policy.DefaultGateway.Replace(" ", "").Replace("　", "").Split(_delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                _registeredDgAddresses = new IPAddress[parsedDg.Length];
                var cnt = parsedDg.Length;
                if (cnt > Consts.DefaultGwCountsMax)
                    cnt = Consts.DefaultGwCountsMax;

                for (var i = 0; i < cnt; i++)
                {
                    _registeredDgAddresses[i] = IPAddress.Parse(parsedDg[i]);
                }

                foreach (var dg in _registeredDgAddresses)
                {
                    Utils.Verbose("LoadSettings: Registered Default Gateway:" + dg, ModuleName, EncryptDebugLog);
                }
            }
            else
            {
                // The gateway check needs at least one registered address; without one it is
                // switched off even when its policy bit is set.
                _checkDg = false;
                LockDg = false;
                Utils.Verbose("LoadSettings: No Gateway address is registered. Checking DefaultGateway is disabled.", ModuleName, EncryptDebugLog);
            }

            Utils.Verbose("LoadSettings: _checkSsid=" + _checkSsid + ", _checkWifiProfile=" + _checkWifiProfile
                 + ", Policy.WifiChecktype=" + (WifiCheckType)Policy.WifiChecktype + ", Policy.Ssid=" + Policy.Ssid, ModuleName, EncryptDebugLog);

            // && binds tighter than ||: the SSID list is built when the SSID check is on, or when
            // the Wi-Fi profile check is on with type Registered.
            if (_checkSsid || _checkWifiProfile && Policy.WifiChecktype == (int)WifiCheckType.Registered)
            {
                if (string.IsNullOrEmpty(Policy.Ssid))
                {
                    Utils.Verbose("LoadSettings: Policy.Ssid= null or empty. ", ModuleName, EncryptDebugLog);
                    _checkSsid = false;
                    LockSsid = false;
                    _checkWifiProfile = false;
                }
                else
                {
                    Utils.Verbose("LoadSettings: Policy.Ssid=" + Policy.Ssid, ModuleName, EncryptDebugLog);
                    // SSIDs are split on commas with empty items dropped, but spaces are kept,
                    // unlike in the gateway list; at most Consts.SsidCountsMax are kept.
                    var parsedSsid = Policy.Ssid.Split(_delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                    _registeredSsids = new string[Math.Min(parsedSsid.Length, Consts.SsidCountsMax)];
                    var cnt = parsedSsid.Length;
                    if (cnt > Consts.SsidCountsMax)
                        cnt = Consts.SsidCountsMax;

                    for (var i = 0; i < cnt; i++)
                    {
                        _registeredSsids[i] = parsedSsid[i];
                    }

                    foreach (var ssid in _registeredSsids)
                    {
                        Utils.Verbose("LoadSettings: Registered SSID:" + ssid, ModuleName, EncryptDebugLog);
                    }
                }
            }

            if (_checkSsid)
            {
                Utils.Verbose("LoadSettings: checkSsid is Enabled", ModuleName, EncryptDebugLog);
                // LastCheckTime is the UTC time an SSID was last confirmed, stored as an invariant
                // "G" string. If none is stored it starts at now and is saved, so the SSID wait
                // period is counted from this load.
                _lastSsidConfirmedUtc = DateTime.Parse(CommonUtils.GetRegistryValue(SubKey, "LastCheckTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);
                if (_lastSsidConfirmedUtc == DateTime.MinValue)
                {
                    _lastSsidConfirmedUtc = DateTime.UtcNow;
                    CommonUtils.SetRegistryValue(SubKey, "LastCheckTime", _lastSsidConfirmedUtc.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
                Utils.Verbose("LoadSettings: LastConfirmed:" + _lastSsidConfirmedUtc.ToLocalTime(), ModuleName, EncryptDebugLog);
            }
            else
            {
                Utils.Verbose("LoadSettings: checkSsid is disabled", ModuleName, EncryptDebugLog);
                LockSsid = false;
                _lastSsidConfirmedUtc = DateTime.MinValue;
                // Turning the SSID check off resets the stored confirmation time to
                // DateTime.MinValue.
                CommonUtils.SetRegistryValue(SubKey, "LastCheckTime", _lastSsidConfirmedUtc.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }

            if (_checkPass == false)
            {
                Utils.Verbose("LoadSettings: checkPass is disabled", ModuleName, EncryptDebugLog);
                _pwFailureCount = 0;
            }

            // With polling off, every timer-lock flag is cleared. The spans keep their old values
            // but are not read, since CheckStatus skips that step.
            if (_checkPolling)
            {
                _timerLockSpan = TimeSpan.FromHours(Policy.TimerLockHour);
                // A TimerLockHour of 0 also turns off the timer erase by giving it a zero span,
                // whatever TimerEraseHour says.
                _timerEraseSpan = Policy.TimerLockHour == 0 ? TimeSpan.Zero : TimeSpan.FromHours(Policy.TimerEraseHour);
            }
            else
            {
                TimerLockInformed = false;
                TimerLocked = false;
                TimerErase = false;
            }

            // With EraseAfterLock off, _tsLockAndWipe keeps its last value; CheckStatus does not
            // call CheckWipeAfterLock then.
            if (Policy.EraseAfterLock)
            {
                _tsLockAndWipe = TimeSpan.FromHours(Policy.LockHoursToErase);
                Utils.Verbose("LoadSettings: Policy.LockHoursToErase=" + Policy.LockHoursToErase + " _tsLockAndWipe Days=" + _tsLockAndWipe.Days + " Hours=" + _tsLockAndWipe.Hours + " Minutes=" + _tsLockAndWipe.Minutes,
                    ModuleName, EncryptDebugLog);
            }

            // The policy's uninstall password is written through both SetUninstallPassword32 and
            // SetUninstallPassword on every load.
            Utils.SetUninstallPassword32(Policy.UninstallPass);
            Utils.SetUninstallPassword(Policy.UninstallPass);

            // A policy that turns off off hours while an off-hour force unlock is active ends that
            // force unlock at once, instead of waiting for the next CheckStatus.
            if (!Policy.UseOffHour && TimedForceUnlock)
            {
                TimedForceUnlock = false;
                ForceUnlock = false;
                SvcUtils.ResetRegForceUnlock();
                Utils.Verbose("LoadSettings: Disabled OffHour.", ModuleName, EncryptDebugLog);
            }

            Utils.Verbose("LoadSettings: UseSoundAlarm=" + Policy.UseSoundAlarm, ModuleName, EncryptDebugLog);
            // Turning the sound alarm off in the policy also silences an alarm that is already
            // sounding.
            if (!Policy.UseSoundAlarm)
            {
                SoundUtils.StopAlarm(ModuleName, EncryptDebugLog);
            }

        }

        /// <summary>
        /// Disposes the designer container if one was created; the watchers and the timer are
        /// stopped in OnStop, not here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the 7-second timer that calls Timer_ElapsedExclusive and sets the service name.
        /// The timer is left disabled here and turned on at the end of OnStart.
        /// </summary>
        private void InitializeComponent()
        {
            this._timer = new Timer();
            ((System.ComponentModel.ISupportInitialize)(this._timer)).BeginInit();
            // 
            // _timer
            // 
            this._timer.Interval = 7000D;
            this._timer.Elapsed += new ElapsedEventHandler(this.Timer_ElapsedExclusive);
            // 
            // TdpSvc
            // 
            this.ServiceName = "TDPSvc";
            ((System.ComponentModel.ISupportInitialize)(this._timer)).EndInit();
        }
    }
}
