using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using CommonLib;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TDPCommSvc;
using Xunit;

namespace TDPLib.Tests
{
    // Registration, polling and policy against the stand-in server, through CommUtils and TdpCommSvc.
    public class ServerTests : IDisposable
    {
        private readonly string _state = Path.GetTempFileName();
        private readonly Process _server;
        private readonly string _address;

        public ServerTests()
        {
            // GetTempFileName has already created an empty file, so it is deleted here and the
            // wait loop below treats its reappearance as the sign that the server process has
            // started and written its state.
            File.Delete(_state);
            // Binding to port 0 lets the OS choose a free port, which is read and then released so
            // the server process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _address = "127.0.0.1:" + port;
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/server/tdp_server.py");
            _server = Process.Start(new ProcessStartInfo("python3", $"{script} --port {port} --state {_state} --serials ABCD1234") { UseShellExecute = false });
            // Waits up to 50 × 100 ms = 5 s for the state file, then a further 300 ms; if the file
            // never appears, the test goes on regardless.
            for (var i = 0; i < 50 && !File.Exists(_state); i++) Thread.Sleep(100);
            Thread.Sleep(300);
            // Passing false means a missing key is not an error, so each test starts from an empty
            // TDP registry subtree and values from an earlier test cannot leak in.
            Registry.LocalMachine.DeleteSubKeyTree(Consts.RegSubKeyTdp, false);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameProxyType, 0, RegistryValueKind.DWord);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameUseSsl, "false", RegistryValueKind.String);
        }

        public void Dispose()
        {
            // The server process is stopped before its state file is removed.
            _server.Kill();
            File.Delete(_state);
        }

        /// <summary>
        /// Re-reads and parses the JSON state file on every access, so each use sees what the
        /// server last wrote.
        /// </summary>
        private JObject State => JObject.Parse(File.ReadAllText(_state));

        /// <summary>
        /// The return code of ExecuteCommandLine is what the tests compare; 0 follows a successful
        /// registration.
        /// </summary>
        private int Register(params string[] args) =>
            CommUtils.ExecuteCommandLine(args, false, _address, _address, TdpModule.SETTING, false);

        private static string Reg(string name) => CommonUtils.GetRegistryValue(Consts.RegSubKeyTdp, name, null)?.ToString();

        [Fact]
        public void CommandLineRefusesBadArgumentsAndUnknownSerials()
        {
            // The server was started with only ABCD1234 in its serial list, so the short argument
            // gives code 1 and the unlisted serial gives code 3.
            Assert.Equal(1, Register("SHORT"));
            Assert.Equal(3, Register("ZZZZ9999"));
        }

        [Fact]
        public void CommandLineRegistersStoresPolicyAndUploads()
        {
            // The serial is given in lowercase but is stored in uppercase, as the next assertions
            // check.
            Assert.Equal(0, Register("abcd1234"));
            Assert.Equal("true", Reg(Consts.ValueNameRegistered));
            Assert.Equal("ABCD1234", Reg(Consts.ValueNameSerialNumber));
            Assert.Equal("default", Reg(Consts.ValueNamePolicyId));
            Assert.NotNull(State["clients"][CommonUtils.GetUuid()]["sysinfo"]["PC"]);

            // PolicyData holds what TdpSvc.LoadSettings reads
            var policyData = (byte[])CommonUtils.GetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNamePolicyData, null);
            var xml = Encryption.DecryptString(Encoding.UTF8.GetString(policyData), "<policy-passphrase>");
            var settings = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(new StringReader(xml));
            Assert.Equal("default", settings.PolicyId);
            Assert.Equal(5, settings.PassMiss);
        }

        [Fact]
        public void PollingRoundFollowsStatusPolicyAndRemoval()
        {
            Assert.Equal(0, Register("ABCD1234"));
            var uuid = CommonUtils.GetUuid();
            // Editing the server's state file directly gives this client status 3, policy P2 and a
            // sound setting before the poll reads them.
            var state = State;
            state["clients"][uuid]["status"] = 3;
            state["clients"][uuid]["data_creation"] = "2027-01-01T00:00:00Z";
            state["clients"][uuid]["policy"]["PolicyId"] = "P2";
            state["clients"][uuid]["policy"]["UseSoundArarm"] = 1;
            File.WriteAllText(_state, state.ToString());

            var service = new TdpCommSvc();
            service.Poll();
            Assert.Equal("3", Reg(Consts.ValueNameClientStatus));
            Assert.Equal("P2", Reg(Consts.ValueNamePolicyId));
            // The first acknowledgement the server recorded must carry the status 3 that was just
            // delivered.
            Assert.Equal(3, (int)State["clients"][uuid]["acks"][0]);

            state = State;
            ((JObject)state["clients"]).Remove(uuid);
            File.WriteAllText(_state, state.ToString());
            service.Poll();
            Assert.Equal("false", Reg(Consts.ValueNameRegistered));
        }
    }
}
