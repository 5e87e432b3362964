/*
 * Builds JSON bodies and posts them to the management server's /api/ endpoints through Post, which
 * turns each outcome into an HTTP status, or 0 when no response came back. Callers run these in
 * order: registration, polling, policy download, then the system information upload.
 * ExecuteCommandLine runs that whole sequence and writes the registry values that later polling
 * rounds read. The policy is stored in the registry as encrypted XML, and each request uses the
 * proxy the caller passes in, which the shown callers take from ProxyOfRegistry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using CommonLib;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VpkTool;

namespace TDPLib
{
    /// <summary>
    /// Talks to the management server: registration, polling, policy, system information and
    /// acknowledgements, all as JSON over HTTP(S) under /api/, through the configured proxy.
    /// </summary>
    public static class CommUtils
    {
        /// <summary>
        /// Whatever SetPolicy stores can be decrypted only with this same passphrase.
        /// </summary>
        private const string PolicyPassphrase = "<policy-passphrase>";

        public static HttpStatusCode SendRegistrationRequest(TdpModule tdpModule, string server, bool useSsl, ProxySetting proxySetting,
            string serial, string companyName, bool encryptDebugLog)
        {
            // The request carries this machine's WMI UUID and name; the response body is discarded
            // and only the status is returned.
            var body = new JObject { ["Serial"] = serial, ["UUID"] = CommonUtils.GetUuid(), ["ComputerName"] = Environment.MachineName, ["Company"] = companyName };
            return Post(tdpModule, server, useSsl, proxySetting, "register", body, encryptDebugLog, out _);
        }

        public static PollingData SendPollingRequest(TdpModule tdpModule, string primaryServer, string secondaryServer, bool useSsl,
            ProxySetting proxySetting, bool encryptDebugLog, string uuid)
        {
            var body = new JObject { ["UUID"] = uuid };
            PollingData data = null;
            // Tries the primary server, then the secondary; blank names are skipped, and Distinct
            // keeps a single try when both are the same.
            foreach (var server in new[] { primaryServer, secondaryServer }.Where(s => !string.IsNullOrEmpty(s)).Distinct())
            {
                var status = Post(tdpModule, server, useSsl, proxySetting, "polling", body, encryptDebugLog, out var response);
                if (status == HttpStatusCode.OK)
                {
                    data = JsonConvert.DeserializeObject<PollingData>(response);
                    // HttpStatus is not in the JSON; it is set after parsing.
                    data.HttpStatus = status;
                    return data;
                }
                // 100: the server answered with an error; 101: it could not be reached
                data = new PollingData { HttpStatus = status, AgentStatus = status == 0 ? 101 : status == HttpStatusCode.NoContent ? 0 : 100 };
                // Only an unreachable server (status 0, AgentStatus 101) moves on to the next one.
                // For example, if the primary is unreachable and the secondary answers 204,
                // AgentStatus 0 with NoContent is returned, which the comm service treats as
                // unregistered.
                if (status != 0) return data;
            }
            // data is still null only when both server names are blank; that case is reported as
            // unreachable.
            return data ?? new PollingData { AgentStatus = 101 };
        }

        public static Settings ReceivePolicyData(TdpModule tdpModule, string server, bool useSsl, ProxySetting proxySetting, bool encryptDebugLog)
        {
            var body = new JObject { ["UUID"] = CommonUtils.GetUuid() };
            if (Post(tdpModule, server, useSsl, proxySetting, "policy", body, encryptDebugLog, out var response) != HttpStatusCode.OK)
                return null;
            // BoolConverter makes the policy's bool fields accept 1 and 0; missing lists become
            // empty so callers can loop over them without null checks.
            var settings = JsonConvert.DeserializeObject<Settings>(response, new BoolConverter());
            settings.GeoFence = settings.GeoFence ?? new List<Location>();
            settings.OffHour = settings.OffHour ?? new List<Period>();
            return settings;
        }

        // Stores the policy as TdpSvc reads it: the Settings XML, encrypted, as UTF-8 bytes in PolicyData.
        public static void SetPolicy(Settings settings, TdpModule tdpModule, bool encryptDebugLog)
        {
            string xml;
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(Settings)).Serialize(writer, settings);
                xml = writer.ToString();
            }
            // The Base64 text is stored as its UTF-8 bytes in a REG_BINARY value, so a reader must
            // decode the bytes to text, decrypt, and then deserialize the XML.
            var encrypted = Encryption.EncryptString(xml, PolicyPassphrase);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNamePolicyData, Encoding.UTF8.GetBytes(encrypted), RegistryValueKind.Binary);
            Utils.Verbose("SetPolicy: Stored policy " + settings.PolicyId, tdpModule, encryptDebugLog);
        }

        public static void SetNullPolicy(TdpModule tdpModule, bool encryptDebugLog)
        {
            // Stores PolicyUtils' default settings in place of a server policy.
            SetPolicy(PolicyUtils.GetDefaultParams(), tdpModule, encryptDebugLog);
        }

        public static HttpStatusCode SendSystemInformation(TdpModule tdpModule, string server, bool useSsl, ProxySetting proxySetting, bool encryptDebugLog)
        {
            var passKey = PassKeyInfo.GetPassKeyStatus();
            // Each Wmi lookup gives null on failure, so a missing field goes out as null instead
            // of stopping the upload. NIC lists every non-loopback adapter, Connection only those
            // that are up, and WWAN is null unless GetMbiInfo returns a MobileBroadbandInterface.
            var body = new JObject
            {
                ["UUID"] = CommonUtils.GetUuid(),
                ["PC"] = JObject.FromObject(new PcInfo
                {
                    Name = Environment.MachineName,
                    Model = Wmi("Win32_ComputerSystem", "Model"),
                    Vendor = Wmi("Win32_ComputerSystem", "Manufacturer"),
                    Serial = Wmi("Win32_BIOS", "SerialNumber")
                }),
                ["OS"] = JObject.FromObject(new OperatingSystemInfo
                {
                    Name = Wmi("Win32_OperatingSystem", "Caption"),
                    Version = Environment.OSVersion.Version.ToString(),
                    Architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                    IsAoacEnabled = CommonUtils.IsInstantGoSupport()
                }),
                ["Processor"] = JObject.FromObject(new ProcessorInfo { Name = Wmi("Win32_Processor", "Name"), LogicalCores = Environment.ProcessorCount }),
                ["NIC"] = JArray.FromObject(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => new NicInfo { AdapterName = n.Name, MacAddress = n.GetPhysicalAddress().ToString() })),
                ["Connection"] = JArray.FromObject(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(ConnectionOf)),
                ["VendorSpecific"] = JObject.FromObject(new VendorSpecificInfo
                {
                    VaioWipeSupport = Utils.CheckVaioSecureWipeSupport(),
                    VaioPassKeySupport = passKey.IsPassKeySupport,
                    VaioPassKeyEnabled = passKey.IsPassKeyEnabled
                }),
                ["WWAN"] = WwanInfo.GetMbiInfo() is MobileBroadbandInterface mbi ? JObject.FromObject(mbi) : null
            };
            var status = Post(tdpModule, server, useSsl, proxySetting, "sysinfo", body, encryptDebugLog, out _);
            // LastUpdate is written only on OK; the comm service compares it with the UpdateInfo
            // interval to decide the next upload.
            if (status == HttpStatusCode.OK)
            {
                CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameLastUpdate, DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
            return status;
        }

        public static HttpStatusCode SendReceivedCommand(TdpModule tdpModule, string server, bool useSsl, ProxySetting proxySetting,
            AgentStatus agentStatus, bool encryptDebugLog)
        {
            // Echoes back the status that was received, as its integer value.
            var body = new JObject { ["UUID"] = CommonUtils.GetUuid(), ["AgentStatus"] = (int)agentStatus };
            return Post(tdpModule, server, useSsl, proxySetting, "received", body, encryptDebugLog, out _);
        }

        // The proxy that Windows' Internet settings name for http, or none.
        public static ProxySetting GetOsProxySetting()
        {
            // HKCU is the hive of the calling process's user, so this gives the signed-in user's
            // proxy only when run in that user's process; ProxyOfRegistry reads the copy that
            // SaveProxySettingToXml writes.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                var enabled = Convert.ToInt32(key?.GetValue("ProxyEnable", 0) ?? 0) != 0;
                var server = key?.GetValue("ProxyServer", string.Empty)?.ToString() ?? string.Empty;
                if (!enabled || server.Length == 0) return Consts.NoProxy;
                // "host:port" or "http=host:port;https=host:port"
                var entry = server.Split(';').Select(s => s.Contains("=") ? s.Substring(s.IndexOf('=') + 1) : s).First();
                // A missing or non-numeric port falls back to 80, so "proxy" gives port 80 and
                // "proxy:8080" gives 8080.
                var parts = entry.Split(':');
                return new ProxySetting
                {
                    NeedProxy = true,
                    ProxyServer = parts[0],
                    ProxyPort = parts.Length > 1 && int.TryParse(parts[1], out var port) ? port : 80
                };
            }
        }

        public static void SaveProxySettingToXml(ProxySetting proxySetting)
        {
            // Creates the folder first so the save works on a fresh install; the file is
            // overwritten each time.
            Directory.CreateDirectory(Consts.ProgramDataPath);
            using (var writer = new StreamWriter(Consts.ProgramDataPath + Consts.OsProxyFile, false, Encoding.UTF8))
            {
                new XmlSerializer(typeof(ProxySetting)).Serialize(writer, proxySetting);
            }
        }

        /// <summary>
        /// The Register button's work without a window: args are the serial and, optionally, the server.
        /// Returns 0 on success, 1 for bad arguments, 2 when the PC can't be identified, 3 when the
        /// server refuses the registration, 4 when the first polling fails, 5 when the system
        /// information upload fails.
        /// </summary>
        public static int ExecuteCommandLine(string[] args, bool useSsl, string primaryServer, string secondaryServer, TdpModule tdpModule, bool encryptDebugLog)
        {
            // The serial must be exactly 8 characters, and it is upper-cased before sending.
            if (args.Length < 1 || args[0].Length != 8) return 1;
            var serial = args[0].ToUpperInvariant();
            // A second argument replaces primaryServer; a "host:port" value is validated on the
            // part before the first colon, so "srv.local:8443" checks "srv.local".
            if (args.Length > 1) primaryServer = args[1];
            var host = primaryServer.Split(':')[0];
            if (!CommonUtils.IsFqdn(host) && !CommonUtils.IsIpAddress(host)) return 1;
            var uuid = CommonUtils.GetUuid();
            // A UUID that IsFakeUuid flags as filler is refused like a missing one.
            if (string.IsNullOrEmpty(uuid) || CommonUtils.IsFakeUuid(uuid)) return 2;

            var proxy = ProxyOfRegistry();
            var status = SendRegistrationRequest(tdpModule, primaryServer, useSsl, proxy, serial, string.Empty, encryptDebugLog);
            Utils.Verbose("ExecuteCommandLine: registration " + status, tdpModule, encryptDebugLog);
            // Nothing is written to the registry until registration and the first poll both
            // succeed, so these failures leave the earlier state as it was.
            if (status != HttpStatusCode.OK) return 3;

            var pollingData = SendPollingRequest(tdpModule, primaryServer, secondaryServer, useSsl, proxy, encryptDebugLog, uuid);
            if (pollingData.HttpStatus != HttpStatusCode.OK || pollingData.AgentStatus == 100 || pollingData.AgentStatus == 101) return 4;

            var now = DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture);
            // Registered true turns on the comm service's polling; LastPolling is set to now, so
            // the next automatic poll waits one full Polling interval.
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameRegistered, "true", RegistryValueKind.String);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNamePrimaryTargetServer, primaryServer, RegistryValueKind.String);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameSecondaryTargetServer, secondaryServer, RegistryValueKind.String);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameSerialNumber, serial, RegistryValueKind.String);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNamePolling, pollingData.PollingInterval, RegistryValueKind.DWord);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameUpdateInfo, pollingData.UploadInterval, RegistryValueKind.DWord);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameLastPolling, now, RegistryValueKind.String);

            // A failed policy download does not fail the registration; the previously stored
            // policy stays in place.
            var cfg = ReceivePolicyData(tdpModule, primaryServer, useSsl, proxy, encryptDebugLog);
            if (cfg != null)
            {
                SetPolicy(cfg, tdpModule, encryptDebugLog);
                CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameDataCreation, pollingData.DataCreationUtc.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
                CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNamePolicyId, cfg.PolicyId ?? string.Empty, RegistryValueKind.String);
                CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameNoBlKeys, cfg.DoNotSendBlKeys, RegistryValueKind.String);
            }
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameRegisteredUuid, uuid, RegistryValueKind.String);
            // The code depends only on the upload; when 5 is returned, the registration values
            // above are already written.
            return SendSystemInformation(tdpModule, primaryServer, useSsl, proxy, encryptDebugLog) == HttpStatusCode.OK ? 0 : 5;
        }

        // The proxy that the registry's ProxyType names (0 none, 1 the OS's as the registration tool saved
        // it for the signed-in user, 2 ProxyServer:ProxyPort).
        public static ProxySetting ProxyOfRegistry()
        {
            // A missing ProxyType defaults to 1, the saved OS proxy; a value that is not a number
            // throws from int.Parse.
            switch ((ProxyType)int.Parse(CommonUtils.GetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameProxyType, 1).ToString()))
            {
                case ProxyType.OsSetting:
                    var savedProxy = Consts.ProgramDataPath + Consts.OsProxyFile;
                    // No saved file means a direct connection rather than an error.
                    if (!File.Exists(savedProxy)) return Consts.NoProxy;
                    using (var reader = new StreamReader(savedProxy))
                    {
                        return (ProxySetting)new XmlSerializer(typeof(ProxySetting)).Deserialize(reader);
                    }
                case ProxyType.UseSpecific:
                    // A missing ProxyServer becomes an empty string, and a missing ProxyPort
                    // becomes 80.
                    return new ProxySetting
                    {
                        NeedProxy = true,
                        ProxyServer = CommonUtils.GetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameProxyServer, string.Empty).ToString(),
                        ProxyPort = int.Parse(CommonUtils.GetRegistryValue(Consts.RegSubKeyTdp, Consts.ValueNameProxyPort, 80).ToString())
                    };
                default:
                    return Consts.NoProxy;
            }
        }

        /// <summary>
        /// Reports the first IPv4 address and its mask, so an IPv6-only adapter gets null Ip and
        /// Subnet; gateways and DNS servers are listed for every address family.
        /// </summary>
        private static ConnectionInfo ConnectionOf(NetworkInterface nif)
        {
            var props = nif.GetIPProperties();
            var v4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            return new ConnectionInfo
            {
                AdapterName = nif.Name,
                Ip = v4?.Address.ToString(),
                Subnet = v4?.IPv4Mask?.ToString(),
                Gateway = props.GatewayAddresses.Select(g => g.Address.ToString()).ToList(),
                Dns = props.DnsAddresses.Select(d => d.ToString()).ToList()
            };
        }

        /// <summary>
        /// Returns the first row's property as text, or null when there is no row, the property is
        /// null, or WMI throws.
        /// </summary>
        private static string Wmi(string className, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        return obj[property]?.ToString();
                    }
                }
            }
            catch (Exception)
            {
                // WMI not available
            }
            return null;
        }

        // Posts JSON to /api/{path}; the status code, or 0 when the server could not be reached.
        private static HttpStatusCode Post(TdpModule tdpModule, string server, bool useSsl, ProxySetting proxySetting, string path,
            JObject body, bool encryptDebugLog, out string response)
        {
            response = null;
            // server is pasted into the URL as it is, so it may carry a port, such as "host:8443".
            var url = (useSsl ? "https://" : "http://") + server + "/api/" + path;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                // A 30-second timeout; when it expires, the WebException carries no response and
                // the result is 0.
                request.Timeout = 30000;
                // A null Proxy bypasses even the system proxy, so NoProxy means a direct
                // connection.
                request.Proxy = proxySetting != null && proxySetting.NeedProxy
                    ? new WebProxy(proxySetting.ProxyServer, proxySetting.ProxyPort)
                    : null;
                var data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (var reply = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(reply.GetResponseStream(), Encoding.UTF8))
                {
                    response = reader.ReadToEnd();
                    Utils.Verbose("Post: " + url + " " + (int)reply.StatusCode, tdpModule, encryptDebugLog);
                    // Success codes such as 204 also return here, with whatever body the server
                    // sent.
                    return reply.StatusCode;
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse error)
            {
                // HttpWebRequest throws for 4xx and 5xx answers; the filter returns their status
                // code and leaves response null.
                Utils.Verbose("Post: " + url + " " + (int)error.StatusCode, tdpModule, encryptDebugLog);
                return error.StatusCode;
            }
            catch (WebException ex)
            {
                // Failures with no HTTP response at all, such as name lookup, refused connection,
                // timeout or TLS errors, map to 0, which SendPollingRequest treats as unreachable.
                Utils.Verbose("Post: " + url + " failed: " + ex.Message, tdpModule, encryptDebugLog);
                return 0;
            }
        }
    }
}
