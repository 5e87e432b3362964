/*
 * Unit tests for TDPLib's smaller pieces: reading back the proxy the registration tool saves, the
 * 1/0 JSON boolean converter, the looping audio stream, the 90-day location log cleanup, and the
 * SSID, WLAN profile and SIM checks. The SSID, profile and SIM checks run against the WiFi and
 * modem stubs. DeviceTests gives each test a fresh folder and points TDP_DEVICES_DIR at it. The
 * stubs read their state from files there on every call, so a test sets the devices by writing
 * files and sees deletions in them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommonLib;
using Microsoft.Win32;
using NAudio.Wave;
using Newtonsoft.Json;
using TDPLib;
using Xunit;

namespace TDPLib.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void OsProxyIsTheOneTheRegistrationToolSaved()
        {
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameProxyType, (int)ProxyType.OsSetting, RegistryValueKind.DWord);
            // With the saved file gone, the OS proxy setting yields no proxy.
            File.Delete(Consts.ProgramDataPath + Consts.OsProxyFile);
            Assert.False(CommUtils.ProxyOfRegistry().NeedProxy);

            CommUtils.SaveProxySettingToXml(new ProxySetting { NeedProxy = true, ProxyServer = "proxy.example", ProxyPort = 3128 });
            var proxy = CommUtils.ProxyOfRegistry();
            // Deleted before the asserts, so a failing assert still leaves no saved proxy for
            // other tests.
            File.Delete(Consts.ProgramDataPath + Consts.OsProxyFile);
            Assert.True(proxy.NeedProxy);
            Assert.Equal("proxy.example:3128", proxy.ProxyServer + ":" + proxy.ProxyPort);
        }
    }

    public class ConverterAndStreamTests
    {
        private class Flag
        {
            [JsonConverter(typeof(BoolConverter))]
            public bool Value { get; set; }
        }

        [Fact]
        public void BoolConverterReadsAndWritesOneAndZero()
        {
            // Both the number 1 and the string "1" read as true, and true is written as the number
            // 1 rather than a JSON boolean.
            Assert.True(JsonConvert.DeserializeObject<Flag>("{\"Value\":1}").Value);
            Assert.True(JsonConvert.DeserializeObject<Flag>("{\"Value\":\"1\"}").Value);
            Assert.False(JsonConvert.DeserializeObject<Flag>("{\"Value\":0}").Value);
            Assert.Equal("{\"Value\":1}", JsonConvert.SerializeObject(new Flag { Value = true }));
        }

        [Fact]
        public void LoopStreamLoopsUntilDisabled()
        {
            // 100 bytes of silence at 8 kHz, 16-bit mono, which is 50 samples.
            var source = new RawSourceWaveStream(new MemoryStream(new byte[100]), new WaveFormat(8000, 16, 1));
            var loop = new LoopStream(source);
            // With looping on, a 250-byte read wraps the source: 100 + 100 + 50 bytes.
            Assert.Equal(250, loop.Read(new byte[250], 0, 250));
            loop.EnableLooping = false;
            loop.Position = 0;
            // With looping off, the read stops at the end of the source and returns only its 100
            // bytes.
            Assert.Equal(100, loop.Read(new byte[250], 0, 250));
        }
    }

    public class LocationLogTests
    {
        [Fact]
        public void CleanupLocationLogsDeletesOnlyLogsOlderThan90Days()
        {
            Directory.CreateDirectory(Consts.LogPath);
            var old = Consts.LogPath + "Location_20000101.csv";
            // 89 days back is just inside the 90-day limit, and the other log's date is far
            // outside it.
            var recent = Consts.LogPath + "Location_" + DateTime.Today.AddDays(-89).ToString("yyyyMMdd") + ".csv";
            File.WriteAllText(old, "x");
            File.WriteAllText(recent, "x");
            SvcUtils.CleanupLocationLogs(TdpModule.SETTING, false);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            File.Delete(recent);
        }
    }

    // Runs against the WiFi and modem stand-in, whose state is in the TDP_DEVICES_DIR folder.
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tdp-devices-" + Guid.NewGuid());

        public DeviceTests()
        {
            Directory.CreateDirectory(_dir);
            // The variable is process-wide, so every device call during the test reads this
            // folder.
            Environment.SetEnvironmentVariable("TDP_DEVICES_DIR", _dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Drops the out value. The asserts read true as no registered SSID being visible for
        /// longer than waitHours since lastConfirmed.
        /// </summary>
        private bool CheckSsid(string[] registered, bool lastState, DateTime lastConfirmed, double waitHours) =>
            SvcUtils.Check_SSID(registered, lastState, lastConfirmed, waitHours, TdpModule.SETTING, false, out _);

        [Fact]
        public void CheckSsidMatchesExactAndWildcardAndWaits()
        {
            File.WriteAllLines(Path.Combine(_dir, "ssids.txt"), new[] { "Office-5G", "Cafe" });
            Assert.False(CheckSsid(new[] { "Cafe" }, true, DateTime.MinValue, 0));
            // Office* matches Office-5G as a wildcard.
            Assert.False(CheckSsid(new[] { "Office*" }, true, DateTime.MinValue, 0));
            Assert.True(CheckSsid(new[] { "Home" }, false, DateTime.UtcNow, 0));
            // Home is missing, but it was confirmed 1 hour ago against a 2-hour wait, so the
            // result is false. The next case, 3 hours ago, exceeds the wait.
            Assert.False(CheckSsid(new[] { "Home" }, false, DateTime.UtcNow.AddHours(-1), 2));
            Assert.True(CheckSsid(new[] { "Home" }, false, DateTime.UtcNow.AddHours(-3), 2));
        }

        [Fact]
        public void CheckSsidKeepsLastStateWithoutAdapterOrScan()
        {
            // No ssids.txt means no adapter, so the result is the lastState passed in, true or
            // false.
            Assert.True(CheckSsid(new[] { "Home" }, true, DateTime.MinValue, 0));
            Assert.False(CheckSsid(new[] { "Home" }, false, DateTime.MinValue, 0));

            File.WriteAllLines(Path.Combine(_dir, "ssids.txt"), new[] { "Cafe" });
            File.WriteAllText(Path.Combine(_dir, "scan-error.txt"), "denied");
            // scan-error.txt makes the scan end in Error. The 5-second wait checks that the call
            // returns, and the result keeps lastState false although Home is not visible.
            var check = Task.Run(() => CheckSsid(new[] { "Home" }, false, DateTime.MinValue, 0));
            Assert.True(check.Wait(5000));
            Assert.False(check.Result);
        }

        [Fact]
        public void RemoveRegisteredProfilesRemovesAnyOrUnregistered()
        {
            var profiles = Path.Combine(_dir, "profiles.txt");
            File.WriteAllLines(profiles, new[] { "Office-5G", "Cafe", "Home", "Corp" });
            File.WriteAllLines(Path.Combine(_dir, "locked-profiles.txt"), new[] { "Corp" });
            // Registered removes profiles that match no registered name. Office-5G matches
            // Office*, Home matches exactly, and locked Corp is refused, so only Cafe is removed.
            var removed = WlanUtils.RemoveRegisteredProfiles(WifiCheckType.Registered, new[] { "Office*", "Home" }, TdpModule.SETTING, false);
            Assert.Equal(new[] { "Cafe" }, removed);
            Assert.Equal(new[] { "Office-5G", "Home", "Corp" }, File.ReadAllLines(profiles));

            // Any with no names removes every deletable profile, and locked Corp stays.
            removed = WlanUtils.RemoveRegisteredProfiles(WifiCheckType.Any, new string[0], TdpModule.SETTING, false);
            Assert.Equal(new[] { "Office-5G", "Home" }, removed);
            Assert.Equal(new[] { "Corp" }, File.ReadAllLines(profiles));
        }

        [Fact]
        public void SimCardRemovalAndWwanIdsRoundTrip()
        {
            // Without modem.txt there is no modem, and no removal is reported.
            Assert.False(SvcUtils.CheckSimCard(TdpModule.SETTING, false));
            var modem = Path.Combine(_dir, "modem.txt");
            File.WriteAllLines(modem, new[] { "IMEI=3520", "Status=DeviceReady", "ICCID=8981", "Phone=0901,0902" });
            Assert.False(SvcUtils.CheckSimCard(TdpModule.SETTING, false));

            // Phone "0901,0902" splits into two numbers, and the first becomes PhoneNumber0.
            var ids = WwanInfo.GetWwanIds(WwanInfo.GetMbiInfo());
            SvcUtils.SaveWwanIds(ids, TdpModule.SETTING, false);
            var loaded = SvcUtils.LoadWwanIds(TdpModule.SETTING, false);
            Assert.Equal("8981", loaded.SimIccId);
            Assert.Equal("0901", loaded.PhoneNumber0);
            // Saving null clears the stored ids, so loading gives null.
            SvcUtils.SaveWwanIds(null, TdpModule.SETTING, false);
            Assert.Null(SvcUtils.LoadWwanIds(TdpModule.SETTING, false));

            // SimNotInserted is reported as the SIM removed.
            File.WriteAllLines(modem, new[] { "Status=SimNotInserted" });
            Assert.True(SvcUtils.CheckSimCard(TdpModule.SETTING, false));
        }
    }
}
