/*
 * Drives MainService's TdpSvc in-process through reflection, calling its private handlers and
 * setting its private fields, against the registry, the device folder and the tool programs copied
 * beside it. The constructor resets what each test starts from: a fresh TDP_DEVICES_DIR folder, an
 * empty action log, deleted TDP and OB tools keys, a registered flag, and TdpSvc's mutable static
 * value-type fields at their defaults. A test stores a policy with Policy, forces a check with
 * Check or runs the service with Start, and AssertLock compares the lock state in the static
 * field, the registry and the OB tools key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CommonLib;
using MainService;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the device folder and TdpSvc's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TDPLib.Tests
{
    // MainService's checks and actions, through TdpSvc, TdpSvcUtils and HiddenForm as the service joins them.
    public class MainServiceTests : IDisposable
    {
        /// <summary>
        /// Reaches private and static members of TdpSvc and HiddenForm, which the tests read and
        /// call by name.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// An address from a range reserved for documentation, so it does not equal the machine's
        /// gateway and a gateway check sees a mismatch.
        /// </summary>
        private const string Unmatched = "198.51.100.77";
        private readonly TdpSvc _svc = new TdpSvc();
        /// <summary>
        /// A random name for each test, deleted with its files in Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Set by Start, so Dispose calls OnStop only for a service that was started.
        /// </summary>
        private bool _started;

        public MainServiceTests()
        {
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("TDP_DEVICES_DIR", _dir);
            Directory.CreateDirectory(Consts.LogPath);
            // Cleared so that the action log asserts see only this test's entries.
            File.Delete(Consts.LogPath + Consts.ActionLogFile);
            // Mono's program folder has no trailing separator: the tools go where the code then looks.
            foreach (var tool in new[] { "OBLock64.exe", "uEFI Flash Erase Writer.exe" })
                if (!File.Exists(Consts.InstallDirectory + tool))
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tool), Consts.InstallDirectory + tool);
            // and where the README's start command puts shutdown.exe, auditpol.exe and manage-bde.exe
            Process.Start(new ProcessStartInfo("/bin/sh", @"-c ""cp auditpol.exe /auditpol.exe && mkdir -p /System32 '/System32\' && " +
                @"install -m 755 manage-bde.exe /System32/ && install -m 755 manage-bde.exe '\System32\manage-bde.exe'""")
                { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }).WaitForExit();
            // The BitLocker test expects the recovery tool to receive "C:", the value given here.
            Environment.SetEnvironmentVariable("SystemDrive", "C:");
            // Deleting both keys drops any lock state or policy an earlier test left. The false
            // argument means an absent key is no error.
            Registry.LocalMachine.DeleteSubKeyTree(Consts.RegSubKeyTdp, false);
            Registry.LocalMachine.DeleteSubKeyTree(Consts.RegKeyObTools, false);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameRegistered, "true", RegistryValueKind.String);
            // Resets every static value-type field that is neither const nor readonly to its
            // default: false, 0, DateTime.MinValue or an enum's zero. Reference-type statics keep
            // their values.
            foreach (var field in typeof(TdpSvc).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                if (field.FieldType.IsValueType && !field.IsLiteral && !field.IsInitOnly)
                    field.SetValue(null, Activator.CreateInstance(field.FieldType));
            // Set after the reset, which had put them to false.
            TdpSvc.IsDisplayOn = true;
            TdpSvc.IsRegistered = true;
        }

        public void Dispose()
        {
            if (_started) Call("OnStop");
            Directory.Delete(_dir, true);
        }

        // Starts the service as the service control manager does, without its timer's checks.
        private void Start()
        {
            // The string array is wrapped in an object array so that Invoke passes it as OnStart's
            // single argument. Passed alone, an empty string[] would be taken as the argument
            // array itself. Afterwards the timer OnStart set running is disabled, so its checks
            // cannot race the test's own calls.
            Call("OnStart", new object[] { new string[0] });
            ((System.Timers.Timer)typeof(TdpSvc).GetField("_timer", Members).GetValue(_svc)).Enabled = false;
            _started = true;
        }

        /// <summary>
        /// Appends one '|'-separated event line to events.txt in the device folder. The logon and
        /// biometric tests use it to raise events for the running service.
        /// </summary>
        private void Record(string line) => File.AppendAllText(Path.Combine(_dir, "events.txt"), line + "\n");

        /// <summary>
        /// Builds a Security log line carrying the event ID and logon type; the other fields are
        /// fixed. The tests pass 4625 for a failed logon and 4624 for a successful one.
        /// </summary>
        private static string Logon(int id, int logonType) =>
            "Security|" + id + "|2026-12-18T10:00:00Z|PC01|alice|PC01|" + logonType + @"|C:\Windows\System32\svchost.exe|0xc000006a|{0}";

        // The file's text once it matches the pattern, or after five seconds.
        private static string Wait(string path, string pattern)
        {
            // Polls every 100 ms, up to 50 times, for 5 seconds in all.
            for (var i = 0; i < 50 && !(File.Exists(path) && Regex.IsMatch(File.ReadAllText(path), pattern)); i++) Thread.Sleep(100);
            // Returns the text even when the pattern never matched, so the caller's assert shows
            // what was written. An absent file gives an empty string.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private object Call(string name, params object[] args) =>
            typeof(TdpSvc).GetMethod(name, Members).Invoke(_svc, args);

        private void Check(bool now = true)
        {
            // MinValue makes the next check due at once.
            typeof(TdpSvc).GetField("_nextCheckUtc", Members).SetValue(_svc, DateTime.MinValue);
            // Passes the nested ExecuteTiming enum's value 0 when now is true and 1 otherwise. The
            // polling timeout test uses 1.
            Call("CheckStatus", Enum.ToObject(typeof(TdpSvc).GetNestedType("ExecuteTiming", Members), now ? 0 : 1));
        }

        private void Policy(int policies, string gateway = "", Action<Settings> more = null)
        {
            // A baseline policy. The lists start empty so callers can add fences or periods, and
            // PassMiss is 5 unless a test changes it.
            var settings = new Settings { PolicyId = "P1", Policies = policies, DefaultGateway = gateway, PassMiss = 5, GeoFence = new List<Location>(), OffHour = new List<Period>() };
            more?.Invoke(settings);
            CommUtils.SetPolicy(settings, TdpModule.SETTING, false);
            // The service reads the stored policy only when LoadSettings runs, so each Policy call
            // takes effect at once.
            Call("LoadSettings");
        }

        private static string Reg(string name) => CommonUtils.GetRegistryValue(Consts.RegSubKeyTdp, name, "").ToString();
        private static string ObToolsState => CommonUtils.GetRegistryValue(Consts.RegKeyObTools, Consts.ValueNameState, 0).ToString();

        /// <summary>
        /// Four places must agree: the static state, the registry's LockStatus number, the Factor
        /// name, and the OB tools State that the lock tool writes (2 for lock, 1 otherwise).
        /// </summary>
        private static void AssertLock(HidLockState state, ActionFactor factor)
        {
            Assert.Equal(state, TdpSvc.CurrentLockState);
            Assert.Equal(((int)state).ToString(), Reg(Consts.ValueNameLockStatus));
            Assert.Equal(factor.ToString(), Reg(Consts.ValueNameFactor));
            Assert.Equal(state == HidLockState.LOCK ? "2" : "1", ObToolsState);
        }

        /// <summary>
        /// The first gateway of an up, non-loopback interface. First throws, failing the test, on a
        /// machine without one.
        /// </summary>
        private static string MachineGateway() =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(g => g.Address.ToString()).First();

        private static void Send(Form form, int msg, int wParam, byte[] lParam)
        {
            // 1024 zeroed bytes, so fields past the copied lParam read as 0.
            var buffer = Marshal.AllocHGlobal(1024);
            Marshal.Copy(new byte[1024], 0, buffer, 1024);
            Marshal.Copy(lParam, 0, buffer, lParam.Length);
            var args = new object[] { Message.Create(IntPtr.Zero, msg, (IntPtr)wParam, buffer) };
            // Calls the form's protected WndProc directly with the built message. The buffer is
            // freed only after the call returns.
            typeof(HiddenForm).GetMethod("WndProc", Members).Invoke(form, args);
            Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// Each int becomes 4 bytes in the machine's byte order; for example, Ints(20, 2) gives 8
        /// bytes.
        /// </summary>
        private static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        [Fact]
        public void PolicyIsLoadedFromPolicyData()
        {
            // As the later tests use them, bit 16 turns on the gateway check and bit 512 the
            // polling timer. The comma-and-space list parses into two addresses, and TimerLockHour
            // 3 becomes a 3-hour span.
            Policy(16 | 512, "192.0.2.9, 192.0.2.10", s => { s.UnlockKey = "K1"; s.TimerLockHour = 3; });
            Assert.Equal("K1", TdpSvc.Policy.UnlockKey);
            Assert.True((bool)typeof(TdpSvc).GetField("_checkDg", Members).GetValue(_svc));
            Assert.Equal(new[] { IPAddress.Parse("192.0.2.9"), IPAddress.Parse("192.0.2.10") },
                (IPAddress[])typeof(TdpSvc).GetField("_registeredDgAddresses", Members).GetValue(_svc));
            Assert.Equal(TimeSpan.FromHours(3), typeof(TdpSvc).GetField("_timerLockSpan", Members).GetValue(_svc));
        }

        [Fact]
        public void GatewayMismatchLocksAndItsEndUnlocks()
        {
            Policy(16, Unmatched);
            Check();
            AssertLock(HidLockState.LOCK, ActionFactor.GATEWAY);
            // The action log names the factor in words.
            Assert.Contains("\"Factor\":\"Default Gateway Address\"", File.ReadAllText(Consts.LogPath + Consts.ActionLogFile));

            // The machine's own gateway now matches, and the lock ends with factor RECOVERED.
            Policy(16, MachineGateway());
            Check();
            AssertLock(HidLockState.UNLOCK, ActionFactor.RECOVERED);
        }

        [Fact]
        public void LeavingTheGeofenceLocksAndComingBackUnlocks()
        {
            var location = Path.Combine(_dir, "location.txt");
            // Old location logs are removed so that exactly one exists for the final assert.
            foreach (var log in Directory.GetFiles(Consts.LogPath, "Location_*.csv")) File.Delete(log);
            // This point is one degree of latitude (about 111 km) from the fence centre, and the
            // later one is 0.005 degrees (about 0.56 km). The test expects the first outside
            // Radius 1 and the second inside it.
            File.WriteAllText(location, "36.0,139.0,10");
            Policy(32, "", s => s.GeoFence.Add(new Location { Latitude = 35.0, Longitude = 139.0, Radius = 1 }));
            Policy(32, "", s => s.GeoFence.Add(new Location { Latitude = 35.0, Longitude = 139.0, Radius = 1 }));
            Check();
            AssertLock(HidLockState.LOCK, ActionFactor.LOCATION);

            File.WriteAllText(location, "35.005,139.0,10");
            Thread.Sleep(1500);
            Check();
            AssertLock(HidLockState.UNLOCK, ActionFactor.RECOVERED);
            // Exactly one line of the location log holds the new latitude.
            Assert.Single(File.ReadAllLines(Directory.GetFiles(Consts.LogPath, "Location_*.csv").Single()), l => l.Contains(",35.005,"));

            // the check turned off, by this policy and the next
            Policy(0);
            Policy(0);
        }

        [Fact]
        public void SsidPolicyKeepsItsFirstTenNames()
        {
            File.WriteAllLines(Path.Combine(_dir, "ssids.txt"), new[] { "Cafe", "Home" });
            // Eleven names: Home, then Net2 to Net11. Home comes first, so it stays among the ten
            // kept, and because it is visible it prevents the lock.
            Policy(2, "", s => s.Ssid = "Home," + string.Join(",", Enumerable.Range(2, 10).Select(i => "Net" + i)));
            Check();
            Assert.False(TdpSvc.LockSsid);
            Assert.NotEqual(HidLockState.LOCK, TdpSvc.CurrentLockState);
        }

        [Fact]
        public void RemoteLockAndUnlockFollowClientStatus()
        {
            Policy(0);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameClientStatus, (int)AgentStatus.REMOTE_LOCK, RegistryValueKind.DWord);
            // Called with a null sender and null arguments, as a single timer tick.
            Call("Timer_Elapsed", null, null);
            AssertLock(HidLockState.LOCK, ActionFactor.REMOTELOCK_CLOUD);

            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameClientStatus, (int)AgentStatus.NORMAL, RegistryValueKind.DWord);
            Call("Timer_Elapsed", null, null);
            AssertLock(HidLockState.UNLOCK, ActionFactor.REMOTEUNLOCK_CLOUD);
        }

        [Fact]
        public void RemoteWipeLocksAndRunsTheWipeTool()
        {
            Policy(0);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameClientStatus, (int)AgentStatus.REMOTE_WIPE, RegistryValueKind.DWord);
            // Called directly, as the ClientStatus registry watcher would on a change.
            Call("ClientStatusWatcher_EventArrived", null, null);
            AssertLock(HidLockState.LOCK, ActionFactor.WIPE_CLOUD);
            // The wipe tool program logs its arguments, and its exit code 0 is stored as the last
            // return code.
            Assert.Contains("/CALNOREX /S4", File.ReadAllText(Path.Combine(_dir, "wipe.log")));
            Assert.Equal("0", Reg(Consts.ValueNameLastReturnCode));
        }

        [Fact]
        public void RemoteWipeRunsOnceWhileItsWaitLasts()
        {
            Policy(0);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, "EncryptDebugLog", "false", RegistryValueKind.String);
            Start();
            var timer = (System.Timers.Timer)typeof(TdpSvc).GetField("_timer", Members).GetValue(_svc);
            // Set after Start, so the registry watcher, which compares the value every second,
            // raises the change.
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameClientStatus, (int)AgentStatus.REMOTE_WIPE, RegistryValueKind.DWord);
            Wait(Path.Combine(_dir, "wipe.log"), "S4");
            // At 200 ms for 3 seconds the timer ticks about 15 times, yet the log must still hold
            // a single wipe.
            timer.Interval = 200;
            timer.Enabled = true;
            Thread.Sleep(3000);
            timer.Enabled = false;
            Assert.Single(File.ReadAllLines(Path.Combine(_dir, "wipe.log")));
            // the wipe's wait ends before the next test
            lock (typeof(TdpSvc).GetField("_statusLock", Members).GetValue(_svc)) { }
        }

        [Fact]
        public void LogonFailuresUpToPassMissShutDownAndALogonResetsTheCount()
        {
            // With PassMiss 2, the count runs: fail (1), successful logon (0), fail at logon type
            // 7 (1), so there is no shutdown yet. The next fail makes 2 and shuts down.
            Policy(128, "", s => s.PassMiss = 2);
            Start();
            Record(Logon(4625, 2));
            Record(Logon(4624, 2));
            Record(Logon(4625, 7));
            Thread.Sleep(1500);
            Assert.False(File.Exists(Path.Combine(_dir, "shutdown.log")));

            Record(Logon(4625, 2));
            // The shutdown program logs /s /t 0 for the shutdown.
            Assert.Contains("/s /t 0", Wait(Path.Combine(_dir, "shutdown.log"), "/s /t 0"));
            Assert.Contains("\"Factor\":\"Wrong Logon Password\"", File.ReadAllText(Consts.LogPath + Consts.ActionLogFile));
        }

        [Fact]
        public void BiometricLogonUnlocksForAMomentAndLocksAgain()
        {
            Policy(16, Unmatched);
            Start();
            Check();
            AssertLock(HidLockState.LOCK, ActionFactor.GATEWAY);

            // Event 1605 of the biometrics log. The action log must show a temporary unlock
            // followed on the next line by a gateway lock.
            Record("Microsoft-Windows-Biometrics/Operational|1605");
            Assert.Matches("Temporary Unlock.*\\n.*HID Lock.*Default Gateway", Wait(Consts.LogPath + Consts.ActionLogFile, "Temporary Unlock.*\\n.*HID Lock"));
            AssertLock(HidLockState.LOCK, ActionFactor.GATEWAY);
        }

        [Fact]
        public void BitLockerStatusRunsTheRecoveryToolAndRestarts()
        {
            // Drive C: is reported as protected, with status 1.
            File.WriteAllText(Path.Combine(_dir, "bitlocker.txt"), "C: 1");
            Policy(0);
            // the first start writes the preset key
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\CalnoRex\TrustDelete", false);
            Start();
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"Software\CalnoRex\TrustDelete")?.GetValue("____01"));
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameClientStatus, (int)AgentStatus.BITLOCKER, RegistryValueKind.DWord);
            // Setting BITLOCKER makes the service force recovery on C:, then restart with /r, and
            // reset ClientStatus to 0.
            Assert.Contains("-forcerecovery C:", Wait(Path.Combine(_dir, "manage-bde.log"), "-forcerecovery"));
            Assert.Contains("/r /t 0", Wait(Path.Combine(_dir, "shutdown.log"), "/r /t 0"));
            Assert.Equal("0", Reg(Consts.ValueNameClientStatus));
        }

        [Fact]
        public void UnlockKeyDriveForcesUnlockUntilItIsRemoved()
        {
            // The gateway lock comes first, so the key drive has something to unlock.
            Policy(16, Unmatched, s => s.UnlockKey = "KEY-1");
            Check();
            // On Linux "Q:" is a folder in the working folder, so paths starting with Q: read
            // files from it.
            Directory.CreateDirectory("Q:");
            try
            {
                // A wrong key leaves the gateway lock in place.
                File.WriteAllText("Q:/unlock.txt", "WRONG");
                TdpSvcUtils.CheckRemovableDrive('Q', ActionFactor.UNLOCKKEY);
                AssertLock(HidLockState.LOCK, ActionFactor.GATEWAY);

                // The key matches despite the trailing CRLF. The unlock then holds through the
                // next check although the gateway still mismatches.
                File.WriteAllText("Q:/unlock.txt", "KEY-1\r\n");
                TdpSvcUtils.CheckRemovableDrive('Q', ActionFactor.UNLOCKKEY);
                AssertLock(HidLockState.UNLOCK, ActionFactor.UNLOCKKEY);
                Check();
                Assert.Equal(HidLockState.UNLOCK, TdpSvc.CurrentLockState);

                // DBT_DEVICEREMOVECOMPLETE of the volume Q
                Send(new HiddenForm(), 0x0219, 0x8004, Ints(20, 2, 0, 1 << ('Q' - 'A'), 0));
                // The volume record just sent is five ints, 20 bytes in all: size 20, type 2, a
                // zero, the drive mask with bit 16 set for Q (65536), and zero flags. Removing the
                // key drive ends the forced unlock, so the next check locks again.
                Assert.False(TdpSvc.ForceUnlock);
                Assert.Equal("0", Reg(Consts.ValueNameForceUnlock));
                Check();
                AssertLock(HidLockState.LOCK, ActionFactor.GATEWAY);
            }
            finally
            {
                // Removed in finally, so a failed assert leaves no Q: folder behind.
                Directory.Delete("Q:", true);
            }
        }

        [Fact]
        public void OffHourUnlocksAndKeepsUnlocked()
        {
            Policy(16, Unmatched);
            Check();
            AssertLock(HidLockState.LOCK, ActionFactor.GATEWAY);

            // A period from yesterday to tomorrow contains now, so off hours apply and unlock with
            // factor OFFHOUR.
            Policy(16, Unmatched, s =>
            {
                s.UseOffHour = true;
                s.OffHour.Add(new Period { StartTime = DateTime.UtcNow.AddDays(-1), EndTime = DateTime.UtcNow.AddDays(1) });
            });
            Check();
            AssertLock(HidLockState.UNLOCK, ActionFactor.OFFHOUR);
            Assert.Equal("OFFHOUR", Reg(Consts.ValueNameForceUnlockFactor));
            Check();
            Assert.Equal(HidLockState.UNLOCK, TdpSvc.CurrentLockState);

            // a drive on the unlock key's letter taken out within the off hours
            TdpSvc.UnlockKeyDrive = 'E';
            Send(new HiddenForm(), 0x0219, 0x8004, Ints(20, 2, 0, 1 << ('E' - 'A'), 0));
            Check();
            Assert.Equal(HidLockState.UNLOCK, TdpSvc.CurrentLockState);
        }

        [Fact]
        public void PollingTimeoutInformsThenLocksThenErases()
        {
            // the stored times are read alike under a culture that puts the day first
            var culture = Thread.CurrentThread.CurrentCulture;
            // Set on this thread only and restored in finally, so later tests keep their culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                PollingTimeout();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        private void PollingTimeout()
        {
            // Both limits are 1 hour and the last polling was 2 hours ago, past both. The first
            // late check only informs.
            Policy(512, "", s => { s.TimerLockHour = 1; s.TimerEraseHour = 1; });
            var hoursAgo = DateTime.UtcNow.AddHours(-2).ToString("G", CultureInfo.InvariantCulture);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameLastPolling, hoursAgo, RegistryValueKind.String);
            Check(false);
            Assert.True(TdpSvc.TimerLockInformed);
            Assert.False(TdpSvc.TimerLocked);

            // Moving the informed time 6 minutes back lets the next check lock.
            TdpSvc.TimerLockInformedTimeUtc = DateTime.UtcNow.AddMinutes(-6);
            Check(false);
            AssertLock(HidLockState.LOCK, ActionFactor.TIMERLOCK);
            Assert.False(TdpSvc.TimerErase);

            // A lock time 2 hours back passes TimerEraseHour 1, so the erase becomes due.
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameTimerLockTime, hoursAgo, RegistryValueKind.String);
            Check(false);
            Assert.True(TdpSvc.TimerErase);

            // A fresh polling time clears all three flags and resets the lock time to DateTimeMin.
            // The unlock itself comes on the following check.
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameLastPolling,
                DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
            Check(false);
            Assert.False(TdpSvc.TimerLocked || TdpSvc.TimerErase || TdpSvc.TimerLockInformed);
            Assert.Equal(Consts.DateTimeMin, Reg(Consts.ValueNameTimerLockTime));
            Check(false);
            AssertLock(HidLockState.UNLOCK, ActionFactor.RECOVERED);
        }

        [Fact]
        public void WipeAfterLockIsDueOnlyAfterTheLockHours()
        {
            // The first check locks and sets the lock time. The second finds that time under 1
            // hour old, so no wipe is due.
            Policy(16, Unmatched, s => { s.EraseAfterLock = true; s.LockHoursToErase = 1; });
            Check();
            Check();
            Assert.False(TdpSvc.FullWipeAfterLock);

            // Backdating the lock time by 2 hours makes it exceed LockHoursToErase 1.
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameLastHidLockTime,
                DateTime.UtcNow.AddHours(-2).ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
            Check();
            Assert.True(TdpSvc.FullWipeAfterLock);
        }

        [Fact]
        public void HiddenFormRelocksOnDeviceArrivalAndFollowsPower()
        {
            Policy(0);
            var form = new HiddenForm();
            // A device interface record of three ints: size 1024, type 5 and a zero. Sent with
            // wParam 0x8000 as the arrival.
            var deviceInterface = Ints(1024, 5, 0);
            SvcUtils.SetRegistry_Lock(HidLockState.LOCK, ActionFactor.UNLOCKKEY);
            Send(form, 0x0219, 0x8000, deviceInterface);
            // While locked by the unlock key factor, an arrival runs no lock tool, so the deleted
            // OB tools key still reads 0.
            Assert.Equal("0", ObToolsState);

            SvcUtils.SetRegistry_Lock(HidLockState.LOCK, ActionFactor.GATEWAY);
            Thread.Sleep(1000);
            Send(form, 0x0219, 0x8000, deviceInterface);
            // While locked by the gateway, an arrival runs the lock tool again, which writes State
            // 2.
            Assert.Equal("2", ObToolsState);
            Assert.Equal(HidLockState.LOCK, TdpSvc.CurrentLockState);

            TdpSvc.ProbationCount = 9;
            TdpSvc.IsOutOfProbation = true;
            // Message 0x0218 with wParam 7 resets the probation count and flag.
            Send(form, 0x0218, 0x0007, new byte[0]);
            Assert.Equal(0, TdpSvc.ProbationCount);
            Assert.False(TdpSvc.IsOutOfProbation);

            var consoleDisplayState = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47").ToByteArray();
            // The setting record is the GUID's 16 bytes, a data length of 1 and one data byte. A
            // data byte of 0 turns IsDisplayOn off, and 2 turns it on.
            Send(form, 0x0218, 0x8013, consoleDisplayState.Concat(Ints(1)).Concat(new byte[] { 0 }).ToArray());
            Assert.False(TdpSvc.IsDisplayOn);
            Send(form, 0x0218, 0x8013, consoleDisplayState.Concat(Ints(1)).Concat(new byte[] { 2 }).ToArray());
            Assert.True(TdpSvc.IsDisplayOn);
        }
    }
}
