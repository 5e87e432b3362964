using System;
using System.IO;
using System.Net;
using CommonLib;
using NAudio.Wave;
using Newtonsoft.Json;
using TDPLib;
using Xunit;

namespace TDPLib.Tests
{
    public class CommonLibTests
    {
        [Fact]
        public void EncryptionRoundTripsAndNeedsTheSamePassphrase()
        {
            var cipher = Encryption.EncryptString("<Settings>ポリシー</Settings>", "<policy-passphrase>");
            Assert.NotEqual("<Settings>ポリシー</Settings>", cipher);
            Assert.Equal("<Settings>ポリシー</Settings>", Encryption.DecryptString(cipher, "<policy-passphrase>"));
            Assert.ThrowsAny<Exception>(() => Encryption.DecryptString(cipher, "other"));
        }

        [Fact]
        public void AddressRulesTellNamesAddressesAndFakeUuids()
        {
            Assert.True(CommonUtils.IsFqdn("td.service.example"));
            Assert.False(CommonUtils.IsFqdn("localhost"));
            Assert.False(CommonUtils.IsFqdn("127.0.0.1"));
            Assert.True(CommonUtils.IsIpAddress("127.0.0.1"));
            Assert.False(CommonUtils.IsIpAddress("127.1"));
            Assert.True(CommonUtils.IsFakeUuid("00000000-0000-0000-0000-000000000000"));
            Assert.True(CommonUtils.IsFakeUuid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));
            Assert.False(CommonUtils.IsFakeUuid("4C4C4544-0042-3510-8052-B4C04F4E3232"));
        }

        [Fact]
        public void CalculateDistanceGivesMetres()
        {
            Assert.Equal(0, CommonUtils.CalculateDistance(35.68, 139.76, 35.68, 139.76), 3);
            // one degree of latitude is about 111 km
            Assert.InRange(CommonUtils.CalculateDistance(35, 139, 36, 139), 110000, 112000);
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
            Assert.True(JsonConvert.DeserializeObject<Flag>("{\"Value\":1}").Value);
            Assert.True(JsonConvert.DeserializeObject<Flag>("{\"Value\":\"1\"}").Value);
            Assert.False(JsonConvert.DeserializeObject<Flag>("{\"Value\":0}").Value);
            Assert.Equal("{\"Value\":1}", JsonConvert.SerializeObject(new Flag { Value = true }));
        }

        [Fact]
        public void LoopStreamLoopsUntilDisabled()
        {
            var source = new RawSourceWaveStream(new MemoryStream(new byte[100]), new WaveFormat(8000, 16, 1));
            var loop = new LoopStream(source);
            Assert.Equal(250, loop.Read(new byte[250], 0, 250));
            loop.EnableLooping = false;
            loop.Position = 0;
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
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tdp-devices-" + Guid.NewGuid());

        public DeviceTests()
        {
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("TDP_DEVICES_DIR", _dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private bool CheckSsid(string[] registered, bool lastState, DateTime lastConfirmed, double waitHours) =>
            SvcUtils.Check_SSID2(registered, lastState, lastConfirmed, waitHours, TdpModule.SETTING, false, out _);

        [Fact]
        public void CheckSsidMatchesExactAndWildcardAndWaits()
        {
            File.WriteAllLines(Path.Combine(_dir, "ssids.txt"), new[] { "Office-5G", "Cafe" });
            Assert.False(CheckSsid(new[] { "Cafe" }, true, DateTime.MinValue, 0));
            Assert.False(CheckSsid(new[] { "Office*" }, true, DateTime.MinValue, 0));
            Assert.True(CheckSsid(new[] { "Home" }, false, DateTime.UtcNow, 0));
            Assert.False(CheckSsid(new[] { "Home" }, false, DateTime.UtcNow.AddHours(-1), 2));
            Assert.True(CheckSsid(new[] { "Home" }, false, DateTime.UtcNow.AddHours(-3), 2));
        }

        [Fact]
        public void CheckSsidKeepsLastStateWithoutAdapter()
        {
            Assert.True(CheckSsid(new[] { "Home" }, true, DateTime.MinValue, 0));
            Assert.False(CheckSsid(new[] { "Home" }, false, DateTime.MinValue, 0));
        }

        [Fact]
        public void RemoveRegisteredProfilesRemovesAnyOrUnregistered()
        {
            var profiles = Path.Combine(_dir, "profiles.txt");
            File.WriteAllLines(profiles, new[] { "Office-5G", "Cafe", "Home" });
            var removed = WlanUtils.RemoveRegisteredProfiles(WifiCheckType.Registered, new[] { "Office*", "Home" }, TdpModule.SETTING, false);
            Assert.Equal(new[] { "Cafe" }, removed);
            Assert.Equal(new[] { "Office-5G", "Home" }, File.ReadAllLines(profiles));

            removed = WlanUtils.RemoveRegisteredProfiles(WifiCheckType.Any, new string[0], TdpModule.SETTING, false);
            Assert.Equal(new[] { "Office-5G", "Home" }, removed);
            Assert.Empty(File.ReadAllLines(profiles));
        }

        [Fact]
        public void SimCardRemovalAndWwanIdsRoundTrip()
        {
            Assert.False(SvcUtils.CheckSimCard3(TdpModule.SETTING, false));
            var modem = Path.Combine(_dir, "modem.txt");
            File.WriteAllLines(modem, new[] { "IMEI=3520", "Status=Ready", "ICCID=8981", "Phone=0901,0902" });
            Assert.False(SvcUtils.CheckSimCard3(TdpModule.SETTING, false));

            var ids = WwanInfo.GetWwanIds2(WwanInfo.GetMbiInfo2());
            SvcUtils.SaveWwanIds(ids, TdpModule.SETTING, false);
            var loaded = SvcUtils.LoadWwanIds(TdpModule.SETTING, false);
            Assert.Equal("8981", loaded.SimIccId);
            Assert.Equal("0901", loaded.PhoneNumber0);
            SvcUtils.SaveWwanIds(null, TdpModule.SETTING, false);
            Assert.Null(SvcUtils.LoadWwanIds(TdpModule.SETTING, false));

            File.WriteAllLines(modem, new[] { "Status=SimNotInserted" });
            Assert.True(SvcUtils.CheckSimCard3(TdpModule.SETTING, false));
        }

        [Fact]
        public void CheckDgPassesOnlyWithRegisteredGateway()
        {
            var gateways = new System.Collections.Generic.List<IPAddress>();
            foreach (var nif in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                if (nif.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    nif.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                    nif.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                foreach (var gw in nif.GetIPProperties().GatewayAddresses) gateways.Add(gw.Address);
            Assert.False(SvcUtils.Check_DG2(gateways.ToArray(), TdpModule.SETTING, false));
            Assert.Equal(gateways.Count > 0, SvcUtils.Check_DG2(new[] { IPAddress.Parse("198.51.100.77") }, TdpModule.SETTING, false));
        }
    }
}
