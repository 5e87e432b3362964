/*
 * Polls the management server on the Polling interval (minutes) and keeps the registry in step with
 * it, as the registration tool's manual polling does: status, intervals, policy and the
 * registration itself; uploads the system information every UpdateInfo interval (minutes).
 */
using System;
using System.Globalization;
using System.Net;
using System.ServiceProcess;
using System.Timers;
using CommonLib;
using Microsoft.Win32;
using TDPLib;

namespace TDPCommSvc
{
    /// <summary>
    /// A Windows service whose timer checks every 10 seconds whether a poll is due; the real
    /// cadence comes from the registry Polling value, so the server can change it without a
    /// restart.
    /// </summary>
    public class TdpCommSvc : ServiceBase
    {
        private const TdpModule ModuleName = TdpModule.MODULE_COMMSERVICE;
        private const string SubKey = Consts.RegSubKeyTdp;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap;
        /// _pollLock makes them run one at a time.
        /// </summary>
        private readonly Timer _timer = new Timer(10000D);
        private readonly object _pollLock = new object();
        /// <summary>
        /// Stays true until OnStart reads the registry; it is read only there, so a later change
        /// needs a service restart.
        /// </summary>
        private bool _encryptDebugLog = true;

        public TdpCommSvc()
        {
            ServiceName = "TDPCommSvc";
            _timer.Elapsed += (s, e) => PollIfDue();
        }

        protected override void OnStart(string[] args)
        {
            _encryptDebugLog = bool.Parse(CommonUtils.GetRegistryValue(SubKey, Consts.ValueNameEncryptDebugLog, true).ToString());
            Utils.Verbose("OnStart: service start", ModuleName, _encryptDebugLog);
            _timer.Start();
        }

        protected override void OnStop()
        {
            _timer.Stop();
            Utils.Verbose("OnStop", ModuleName, _encryptDebugLog);
        }

        /// <summary>
        /// Times are stored as invariant "G" strings; a missing value is parsed from
        /// Consts.DateTimeMin.
        /// </summary>
        private static DateTime RegistryTime(string name) =>
            DateTime.Parse(CommonUtils.GetRegistryValue(SubKey, name, Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);

        private static int RegistryInt(string name, int defaultValue) =>
            int.Parse(CommonUtils.GetRegistryValue(SubKey, name, defaultValue).ToString());

        private static void SetString(string name, object value) =>
            CommonUtils.SetRegistryValue(SubKey, name, value, RegistryValueKind.String);

        private static void SetDword(string name, int value) =>
            CommonUtils.SetRegistryValue(SubKey, name, value, RegistryValueKind.DWord);

        private static string UtcNowText() => DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture);

        /// <summary>
        /// Skips unregistered PCs and polls only once LastPolling plus Polling minutes has passed.
        /// For example, LastPolling 10:00 with Polling 5 polls on the first tick at or after 10:05.
        /// Any exception, including a registry value that fails to parse, is logged and ends the
        /// tick.
        /// </summary>
        internal void PollIfDue()
        {
            lock (_pollLock)
            {
                try
                {
                    if (!bool.Parse(CommonUtils.GetRegistryValue(SubKey, Consts.ValueNameRegistered, false).ToString())) return;
                    var interval = TimeSpan.FromMinutes(RegistryInt(Consts.ValueNamePolling, 1));
                    if (DateTime.UtcNow < RegistryTime(Consts.ValueNameLastPolling) + interval) return;
                    Poll();
                }
                catch (Exception ex)
                {
                    Utils.Verbose("PollIfDue: " + ex, ModuleName, _encryptDebugLog);
                }
            }
        }

        // One polling round, as BtnManualPoll_Click does it.
        public void Poll()
        {
            // All settings are read once per round, before the network check.
            var primary = CommonUtils.GetRegistryValue(SubKey, Consts.ValueNamePrimaryTargetServer, Consts.PrimePrimaryServer).ToString();
            var secondary = CommonUtils.GetRegistryValue(SubKey, Consts.ValueNameSecondaryTargetServer, Consts.PrimeSecondaryServer).ToString();
            var useSsl = bool.Parse(CommonUtils.GetRegistryValue(SubKey, Consts.ValueNameUseSsl, true).ToString());
            var proxy = CommUtils.ProxyOfRegistry();
            var lastAgentStatus = (AgentStatus)RegistryInt(Consts.ValueNameClientStatus, 0);
            var lastDataCreationUtc = RegistryTime(Consts.ValueNameDataCreation);
            var lastPolicyId = CommonUtils.GetRegistryValue(SubKey, Consts.ValueNamePolicyId, string.Empty).ToString();

            // Without a network or a UUID nothing is written, so LastPolling stays old and the
            // next tick tries again.
            if (!CommonUtils.IsNetworkConnected()) return;
            var uuid = CommonUtils.GetUuid();
            if (string.IsNullOrEmpty(uuid))
            {
                Utils.Verbose("Poll: No UUID", ModuleName, _encryptDebugLog);
                return;
            }

            var pollingData = CommUtils.SendPollingRequest(ModuleName, primary, secondary, useSsl, proxy, _encryptDebugLog, uuid);
            // NoContent or REMOVED unregisters this PC. Registered becomes false so later ticks
            // stop polling, the intervals and status from the answer are saved, both uninstall
            // passwords are cleared, and the default policy replaces the stored one.
            if (pollingData.HttpStatus == HttpStatusCode.NoContent || pollingData.AgentStatus == (int)AgentStatus.REMOVED)
            {
                Utils.Verbose("Poll: This PC is unregistered", ModuleName, _encryptDebugLog);
                CommonUtils.KillProcesses("TDPInform");
                SetString(Consts.ValueNameRegistered, "false");
                SetDword(Consts.ValueNamePolling, pollingData.PollingInterval);
                SetDword(Consts.ValueNameUpdateInfo, pollingData.UploadInterval);
                SetString(Consts.ValueNameLastPolling, UtcNowText());
                SetString(Consts.ValueNameLastUpdate, pollingData.DataCreationUtc.ToString("G", CultureInfo.InvariantCulture));
                SetDword(Consts.ValueNameClientStatus, pollingData.AgentStatus);
                Utils.SetUninstallPassword32(string.Empty);
                Utils.SetUninstallPassword(string.Empty);
                CommUtils.SetNullPolicy(ModuleName, _encryptDebugLog);
                return;
            }
            // 100 and 101 are the failure codes SendPollingRequest creates; LastPolling is left
            // unchanged, so the next tick retries.
            if (pollingData.HttpStatus != HttpStatusCode.OK || pollingData.AgentStatus == 100 || pollingData.AgentStatus == 101)
            {
                Utils.Verbose("Poll: Failed, HttpStatus=" + pollingData.HttpStatus + " AgentStatus=" + pollingData.AgentStatus, ModuleName, _encryptDebugLog);
                return;
            }
            // Only a successful answer updates LastPolling; status 99 ends the round right after,
            // before intervals, policy or status are touched.
            CommonUtils.KillProcesses("TDPInform");
            SetString(Consts.ValueNameLastPolling, UtcNowText());
            if (pollingData.AgentStatus == 99) return;

            var agentStatus = (AgentStatus)pollingData.AgentStatus;
            SetDword(Consts.ValueNamePolling, pollingData.PollingInterval);
            SetDword(Consts.ValueNameUpdateInfo, pollingData.UploadInterval);

            // The policy is downloaded only when the server's DataCreation differs from the stored
            // one; if the download fails DataCreation is not saved, so the next round tries again.
            if (lastDataCreationUtc != pollingData.DataCreationUtc && agentStatus != AgentStatus.REMOVED)
            {
                var cfg = CommUtils.ReceivePolicyData(ModuleName, primary, useSsl, proxy, _encryptDebugLog);
                if (cfg != null)
                {
                    CommUtils.SetPolicy(cfg, ModuleName, _encryptDebugLog);
                    SetString(Consts.ValueNameDataCreation, pollingData.DataCreationUtc.ToString("G", CultureInfo.InvariantCulture));
                    if (lastPolicyId != cfg.PolicyId) SetString(Consts.ValueNamePolicyId, cfg.PolicyId ?? string.Empty);
                    SetString(Consts.ValueNameNoBlKeys, cfg.DoNotSendBlKeys);
                }
            }

            // The acknowledgement goes out only for a change to NORMAL, REMOTE_LOCK or
            // REMOTE_WIPE, and ClientStatus is saved whether or not it succeeded.
            if (lastAgentStatus != agentStatus)
            {
                Utils.Verbose("Poll: AgentStatus is changed from " + lastAgentStatus + " to " + agentStatus, ModuleName, _encryptDebugLog);
                if (agentStatus == AgentStatus.NORMAL || agentStatus == AgentStatus.REMOTE_LOCK || agentStatus == AgentStatus.REMOTE_WIPE)
                {
                    CommUtils.SendReceivedCommand(ModuleName, primary, useSsl, proxy, agentStatus, _encryptDebugLog);
                }
                SetDword(Consts.ValueNameClientStatus, (int)agentStatus);
            }

            // LastUpdate moves forward only when SendSystemInformation gets OK, so a failed upload
            // is retried on the next round that gets this far.
            var uploadInterval = TimeSpan.FromMinutes(RegistryInt(Consts.ValueNameUpdateInfo, 60));
            if (DateTime.UtcNow >= RegistryTime(Consts.ValueNameLastUpdate) + uploadInterval)
            {
                CommUtils.SendSystemInformation(ModuleName, primary, useSsl, proxy, _encryptDebugLog);
            }
        }
    }
}
