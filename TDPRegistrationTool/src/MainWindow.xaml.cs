/*
 * Drives a one-window tool that registers this computer with a management server, changes its
 * proxy settings, and triggers a poll by hand. All persistent state lives under one registry key.
 * Window_Loaded reads that key into fields and sets up the controls. When command-line arguments
 * are present, it instead hands them to CommUtils.ExecuteCommandLine and closes. BtnRegister_Click
 * does one of two things: it runs the register, first-poll, policy and system-info sequence on a
 * BackgroundWorker, or, for an already registered machine, it only rewrites the proxy values.
 * BtnManualPoll_Click polls on the UI thread, applies any new policy or status, and restarts the
 * services that UpdateServiceStatus reports on.
 */
using CommonLib;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TDPLib;

namespace TDPRegistrationTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Read from the "UseSSL" registry value, defaulting to true, and passed to every server
        /// call in this window.
        /// </summary>
        private bool _useSsl;
        /// <summary>
        /// The server typed into TboxFqdn or read from "PrimaryTargetServer"; it is used for
        /// registration, policy and system-info calls, and for polling together with the secondary
        /// server.
        /// </summary>
        private string _primaryTargetServer;
        /// <summary>
        /// Read only from the registry and passed to polling. It is written back at registration
        /// but is never edited in the UI.
        /// </summary>
        private string _secondaryTargetServer;
        /// <summary>
        /// Parsed with the invariant culture from the "G"-formatted UTC string that the poll paths
        /// write. DateTime.MinValue means the machine has never polled.
        /// </summary>
        private DateTime _lastPollTimeUtc;
        private DateTime _policyCreationTimeUtc;
        /// <summary>
        /// The stored polling interval. The default 9999 is shown as unknown rather than as a
        /// number.
        /// </summary>
        private int _pollingInterval;
        private int _proxyType;
        /// <summary>
        /// Rebuilt by GetProxySetting just before each network sequence, so it reflects the radio
        /// buttons at click time rather than at load.
        /// </summary>
        private ProxySetting _proxySetting;
        /// <summary>
        /// Chooses the mode of BtnRegister: register when false, change proxy settings when true.
        /// It is only set on load, because the window closes after a successful registration.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Shared between the worker's DoWork, which sets it, and RunWorkerCompleted, which reads
        /// it on the UI thread to decide whether to restart services and close.
        /// </summary>
        private bool _success;
        /// <summary>
        /// Starts as true so that any log call made before Window_Loaded reads "EncryptDebugLog"
        /// still uses encryption.
        /// </summary>
        private bool _encryptDebugLog = true;
        private string _policyId = string.Empty;

        private const string DateTimeFormatConsole = "yyyy/MM/dd HH:mm:ss";

        public MainWindow()
        {
            FontFamily = new FontFamily("Meiryo UI");  //Meiryo UIを指定(有効なフォント名ならなんでもok)
            this.InitializeComponent();
            // Turns off the HTTP 100-Continue handshake for the whole process. Requests made
            // through ServicePointManager then send their body at once instead of waiting for the
            // server's interim reply.
            ServicePointManager.Expect100Continue = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // When the stored product name equals this literal, the whole settings key is deleted
            // and the 32-bit uninstall password is cleared. A failure is only logged. The log
            // calls here pass false because the encryption flag has not been read yet.
            if (CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProductName", "TRUST DELETE").ToSafeString() == "TRUST DELETE OP")
            {
                try
                {
                    Utils.Verbose("Window_Loaded: Detected OP settings. Removing previous settings.", TdpModule.TDPReg, false);
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CalnoRex\TDP");
                    Utils.SetUninstallPassword32(string.Empty);
                }
                catch (Exception ex)
                {
                    Utils.Verbose(@"Window_Loaded: During removing previous settings, an exception is occurred (" + ex.Message + ").", TdpModule.TDPReg, false);
                }
            }
            // Read after the possible deletion above, so a removed key falls back to true.
            _encryptDebugLog = bool.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "EncryptDebugLog", true).ToString());

            //サービスの状態を取得する(事前に初期化)
            UpdateServiceStatus();

            Utils.Verbose("Window_Loaded: Logging start!", TdpModule.TDPReg, _encryptDebugLog);
            var isAdmin = CommonUtils.IsProcessElevated();
            Utils.Verbose("Window_Loaded: IsProcessElevated=" + isAdmin, TdpModule.TDPReg, _encryptDebugLog);

            // A non-elevated process shows an error, sets exit code 6 and closes. The return is
            // needed because Close does not stop the rest of this handler.
            if (!isAdmin)
            {
                MessageBox.Show("このプログラムは管理者権限で起動させる必要があります。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                App.ReturnCode = 6;
                this.Close();
                return;
            }

            Utils.Verbose("Window_Loaded: Module Version is " + Assembly.GetExecutingAssembly().GetName().Version, TdpModule.TDPReg, _encryptDebugLog);
            LblClientVer.Content = Utils.GetClientVersion();
            this.Title = @"TRUST DELETE 登録ツール";
            // "Registered" is stored as the string "true" or "false" by the register and poll
            // paths. bool.Parse accepts either regardless of case.
            _registered = bool.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "Registered", false).ToString());
            Utils.Verbose("Window_Loaded: _registered=" + _registered, TdpModule.TDPReg, _encryptDebugLog);

            SpServerFqdn.Visibility = Visibility.Collapsed;

            // The registry defaults apply only when the values are missing. The secondary server
            // never reaches a text box.
            _primaryTargetServer = CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "PrimaryTargetServer", "td.vendor.example").ToString();
            _secondaryTargetServer = CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "SecondaryTargetServer", "td-p.vendor.example").ToString();

            Background = new SolidColorBrush(Color.FromArgb(255, 208, 220, 192));
            Icon = BitmapFrame.Create(new Uri(@"pack://application:,,,/Resources/TDprimeI3_icon.ico", UriKind.RelativeOrAbsolute));

            // Both timestamps are parsed with the invariant culture to match the
            // "G"/InvariantCulture strings written elsewhere in this class. Parsing them with the
            // user's culture could misread day and month.
            _lastPollTimeUtc = DateTime.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "LastPollTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);
            _policyCreationTimeUtc = DateTime.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "DataCreationTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);
            _policyId = CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "PolicyId", string.Empty).ToString();
            // int.Parse and bool.Parse here throw on any malformed stored value, and nothing in
            // this handler catches that.
            _pollingInterval = int.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "Polling", 9999).ToString());
            _useSsl = bool.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "UseSSL", true).ToString());
            _proxyType = int.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyType", (int)ProxyType.OsSetting).ToString());

            Utils.Verbose("Window_Loaded: _primaryTargetServer=" + _primaryTargetServer, TdpModule.TDPReg, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _secondaryTargetServer=" + _secondaryTargetServer, TdpModule.TDPReg, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _lastPollTimeUtc=" + _lastPollTimeUtc, TdpModule.TDPReg, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _pollingInterval=" + _pollingInterval, TdpModule.TDPReg, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _useSsl=" + _useSsl, TdpModule.TDPReg, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _proxyType=" + _proxyType, TdpModule.TDPReg, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _policyCreationTimeUtc=" + _policyCreationTimeUtc, TdpModule.TDPReg, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _PolicyId=" + _policyId, TdpModule.TDPReg, _encryptDebugLog);

            // The stored integer is cast to ProxyType. Any value outside the three handled members
            // throws ArgumentOutOfRangeException out of Window_Loaded.
            switch ((ProxyType) _proxyType)
            {
                case ProxyType.NoProxy:
                    RbtnNoProxy.IsChecked = true;
                    break;
                case ProxyType.OsSetting:
                    RbtnOsSetting.IsChecked = true;
                    break;
                // Only the fixed-proxy case loads the server and port into the text boxes. With
                // the other choices they stay empty until the user types.
                case ProxyType.UseSpecific:
                    RbtnUseSpecific.IsChecked = true;
                    TboxProxyServer.Text = CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyServer", string.Empty).ToString();
                    Utils.Verbose("Window_Loaded: Fixed Proxy Server=" + TboxProxyServer.Text, TdpModule.TDPReg, _encryptDebugLog);
                    TboxProxyPort.Text = CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyPort", "80").ToString();
                    Utils.Verbose("Window_Loaded: Fixed Proxy Port=" + TboxProxyPort.Text, TdpModule.TDPReg, _encryptDebugLog);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var serialNumber = CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "SerialNumber", string.Empty).ToString();
            Utils.Verbose("Window_Loaded: serialNumber=" + serialNumber, TdpModule.TDPReg, _encryptDebugLog);

            // Setting TboxFqdn.Text and TboxSerial.Text fires their TextChanged handlers, which
            // set BtnRegister.IsEnabled from the serial length. This branch then forces the button
            // on afterwards, so a stored serial of the wrong length does not lock out settings
            // changes.
            if (_registered)
            {
                LblRegStatus.Content = Properties.Resources.REGISTERED;
                TboxFqdn.Text = _primaryTargetServer;
                TboxFqdn.IsEnabled = false;
                TboxSerial.Text = serialNumber;
                TboxSerial.IsEnabled = false;
                BtnRegister.IsEnabled = true;
                BtnRegister.Content = @"設定変更";
                RbtnNoProxy.IsEnabled = true;
                RbtnOsSetting.IsEnabled = true;
                RbtnUseSpecific.IsEnabled = true;
                // DateTime.Parse yields Kind Unspecified, and ToLocalTime treats that as UTC. The
                // UTC time stored at poll time is therefore shown in local time.
                LblLastPolling.Content = _lastPollTimeUtc == DateTime.MinValue ? "未通信" : _lastPollTimeUtc.ToLocalTime().ToString(DateTimeFormatConsole);
                LblPollingInterval.Content = _pollingInterval == 9999 ? "不明" : _pollingInterval.ToString();
                if (_policyCreationTimeUtc == DateTime.MinValue)
                {
                    LblPolicyCreated.Content = @"不明";
                }
                else
                {
                    LblPolicyCreated.Content = _policyCreationTimeUtc.ToLocalTime().ToString(DateTimeFormatConsole);
                    if (!string.IsNullOrEmpty(_policyId))
                    {
                        // WPF Label content treats a single underscore as an access-key marker.
                        // Doubling every underscore keeps a policy id containing "_" displayed
                        // literally.
                        LblPolicyCreated.Content += @" (" + _policyId.Replace("_", "__") + @")";
                    }
                }
                BtnManualPoll.IsEnabled = true;
            }
            else
            {
                LblRegStatus.Content = Properties.Resources.NOT_REGISTERED;
                TboxFqdn.Text = _primaryTargetServer;
                TboxSerial.Text = serialNumber;
                TboxSerial.IsEnabled = true;
                BtnRegister.Content = @"登録";
                RbtnNoProxy.IsEnabled = true;
                RbtnOsSetting.IsEnabled = true;
                RbtnUseSpecific.IsEnabled = true;
                LblLastPolling.Content = "未通信";
                LblPollingInterval.Content = "不明";
                BtnManualPoll.IsEnabled = false;
            }

            // With command-line arguments, the window has already loaded its settings. It runs the
            // requested operation with them, stores the result as the exit code and closes without
            // user interaction. A null argument array keeps the window open.
            var args = App.CommandLineArgs;
            if (args == null) return;
            App.ReturnCode = CommUtils.ExecuteCommandLine(args, _useSsl, _primaryTargetServer, _secondaryTargetServer, TdpModule.TDPReg, _encryptDebugLog);
            Close();
        }

        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            // The unregistered path validates in this order: confirmation, UUID, serial, network,
            // server, fixed proxy. Each failure shows a message and returns before anything is
            // written to the registry.
            if (!_registered)
            {
                // The dialog defaults to No, so pressing Enter cancels registration.
                if (MessageBox.Show("コンピューターを登録します。よろしいですか？", Properties.Resources.QUESTION, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;

                var uuid = CommonUtils.GetUuid();
                Utils.Verbose("BtnRegister_Click: uuid=" + uuid, TdpModule.TDPReg, _encryptDebugLog);
                if (string.IsNullOrEmpty(uuid))
                {
                    MessageBox.Show("このシステムからUUIDという固有の番号が取得できなかったため、サーバーへの登録は出来ません。" + Environment.NewLine + "WMIプロバイダーが動作中であるかご確認下さい。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // An empty UUID and one that CommonUtils.IsFakeUuid rejects get different
                // messages. Both stop registration, because the UUID is sent with the first poll
                // and stored as "RegisteredUUID".
                if (CommonUtils.IsFakeUuid(uuid))
                {
                    MessageBox.Show("このシステムにはUUIDという固有の番号が正しく登録されていないため、サーバーへの登録は出来ません。詳しくはシステムメーカーにお問い合わせ下さい。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var serial = TboxSerial.Text;
                Utils.Verbose("BtnRegister_Click: typed serial=" + serial, TdpModule.TDPReg, _encryptDebugLog);
                // The length check makes the unanchored pattern act as a full match. For example,
                // "AB12CD34" passes, while "ab12cd34" fails because only uppercase letters and
                // digits are allowed, and "AB12CD345" fails on length.
                if (serial.Length != 8 || !Regex.IsMatch(serial, @"[0-9A-Z]{8}"))
                {
                    MessageBox.Show("正しいシリアル番号を入力してください。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!CommonUtils.IsNetworkConnected())
                {
                    MessageBox.Show("ネットワークに接続されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                Utils.Verbose("BtnRegister_Click: Connected to network", TdpModule.TDPReg, _encryptDebugLog);

                // The field is overwritten before validation, so a rejected entry stays in
                // _primaryTargetServer until the next attempt.
                _primaryTargetServer = TboxFqdn.Text;
                if (!CommonUtils.IsFqdn(_primaryTargetServer) && !CommonUtils.IsIpAddress(_primaryTargetServer))
                {
                    MessageBox.Show("登録するサーバーのFQDNまたはIPアドレスが入力されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Utils.Verbose("BtnRegister_Click: The target is " + _primaryTargetServer, TdpModule.TDPReg, _encryptDebugLog);

                // The fixed-proxy fields are validated here so that GetProxySetting's Int32.Parse
                // cannot throw. Ports 0 through 65535 are accepted. Empty or non-numeric text is
                // rejected.
                if (RbtnUseSpecific.IsChecked == true)
                {
                    if (!CommonUtils.IsFqdn(TboxProxyServer.Text) && !CommonUtils.IsIpAddress(TboxProxyServer.Text))
                    {
                        MessageBox.Show("プロキシ サーバーのFQDNまたはIPアドレスが入力されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    int port;
                    if (string.IsNullOrEmpty(TboxProxyPort.Text) || !Int32.TryParse(TboxProxyPort.Text, out port) || port < 0 || port > 65535)
                    {
                        MessageBox.Show("プロキシ サーバーのポート番号が不正です。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Built before the registry writes. Both the writes and the worker below depend on
                // the same radio-button choice.
                _proxySetting = GetProxySetting();

                // The proxy choice is persisted before the server is contacted, so it stays saved
                // even if registration then fails. The no-proxy and OS cases reset the server to
                // empty and the port to 80.
                if (RbtnNoProxy.IsChecked == true)
                {
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyType", (int)ProxyType.NoProxy, Microsoft.Win32.RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyServer", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyPort", 80, Microsoft.Win32.RegistryValueKind.DWord);
                }
                else if (RbtnOsSetting.IsChecked == true)
                {
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyType", (int)ProxyType.OsSetting, Microsoft.Win32.RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyServer", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyPort", 80, Microsoft.Win32.RegistryValueKind.DWord);
                    // Only the OS-setting case also saves the detected proxy through
                    // SaveProxySettingToXml, using the value just read by GetProxySetting.
                    CommUtils.SaveProxySettingToXml(_proxySetting);
                }
                else if (RbtnUseSpecific.IsChecked == true)
                {
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyType", (int)ProxyType.UseSpecific, Microsoft.Win32.RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyServer", TboxProxyServer.Text, Microsoft.Win32.RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyPort", TboxProxyPort.Text, Microsoft.Win32.RegistryValueKind.DWord);
                }

                // The brush colour is read here on the UI thread and passed to the waiting
                // window's indicator, because the worker cannot touch this window's properties.
                var bgColor = ((SolidColorBrush) Background).Color;
                var bw = new BackgroundWorker();
                var w = new Waiting
                {
                    //プロパティを追加する
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,  //呼び出し元の中央(省略すると一番左上に表示)
                    Owner = this,  //呼び出し元Windowプロパティを指定
                    //UIリソースを変更
                    LblMessage = { Content = @"サーバーに登録中です。しばらくお待ちください。" },
                    wc = { CircleColor = bgColor }
                };

                // Runs on a thread-pool thread. The steps are registration request, first poll
                // with the UUID, registry update, policy download, then system-info upload. Every
                // failure sets _success to false and returns, so later steps run only after
                // earlier ones succeed.
                bw.DoWork += (o, ea) =>
                {
                    var status = CommUtils.SendRegistrationRequest(TdpModule.TDPReg, _primaryTargetServer, _useSsl, _proxySetting, serial, string.Empty, _encryptDebugLog);
                    // Each non-OK HTTP status gets its own message. BadRequest, RequestTimeout and
                    // Gone share a generic connection error. Any unlisted status falls to the
                    // default message.
                    switch (status)
                    {
                        case HttpStatusCode.OK:
                            Utils.Verbose("BtnRegister_Click: Succeeded to register client", TdpModule.TDPReg, _encryptDebugLog);
                            break;
                        case HttpStatusCode.Unauthorized:
                            MessageBox.Show("シリアル番号が入力されていません。(" + status + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            _success = false;
                            break;
                        case HttpStatusCode.NotFound:
                            MessageBox.Show("入力されたシリアル番号がサーバーに登録されていません。(" + status + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            _success = false;
                            break;
                        case HttpStatusCode.PaymentRequired:
                            MessageBox.Show("サーバーに登録できません。ライセンス内容をご確認下さい。(" + status + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            _success = false;
                            break;
                        case HttpStatusCode.UseProxy:
                            MessageBox.Show("サーバーに登録できません。指定のプロキシ サーバー経由で接続できませんでした。(" + status + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            _success = false;
                            break;
                        case HttpStatusCode.BadRequest:
                        case HttpStatusCode.RequestTimeout:
                        case HttpStatusCode.Gone:
                            MessageBox.Show("サーバーに接続出来ませんでした。(" + status + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            _success = false;
                            break;
                        default:
                            MessageBox.Show("サーバーに登録できませんでした。(" + status + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            _success = false;
                            break;
                    }
                    if (status != HttpStatusCode.OK)
                    {
                        Utils.Verbose("BtnRegister_Click: Failed to register client due to :" + (int) status + @" " + status, TdpModule.TDPReg, _encryptDebugLog);
                        return;
                    }

                    try
                    {
                        var pollingData = CommUtils.SendPollingRequest(TdpModule.TDPReg, _primaryTargetServer, _secondaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog, uuid);
                        // The first poll counts as failed on any non-OK HTTP status, or when the
                        // agent status is 100 or 101. In that case nothing has been written to the
                        // registry yet, so the machine stays unregistered.
                        if (pollingData.HttpStatus != HttpStatusCode.OK || pollingData.AgentStatus == 100 || pollingData.AgentStatus == 101)
                        {
                            Utils.Verbose(@"BtnRegister_Click: Failed first polling... HttpStatus=" + pollingData.HttpStatus + @" AgentStatus=" + pollingData.AgentStatus, TdpModule.TDPReg, _encryptDebugLog);
                            MessageBox.Show("初回ポーリングを行えませんでした", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            _success = false;
                            return;
                        }
                        Utils.Verbose("BtnRegister_Click: Succeeded to poll server", TdpModule.TDPReg, _encryptDebugLog);

                        // From here on the machine is marked registered, even if a later step
                        // fails. The server names, serial, intervals and both timestamps are
                        // stored together. The times are UTC in the invariant "G" format that
                        // Window_Loaded parses.
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "Registered", "true", Microsoft.Win32.RegistryValueKind.String);
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "PrimaryTargetServer", _primaryTargetServer, Microsoft.Win32.RegistryValueKind.String);
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "SecondaryTargetServer", _secondaryTargetServer, Microsoft.Win32.RegistryValueKind.String);

                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "SerialNumber", serial, Microsoft.Win32.RegistryValueKind.String);
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "Polling", pollingData.PollingInterval, Microsoft.Win32.RegistryValueKind.DWord);
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "UpdateInfo", pollingData.UploadInterval, Microsoft.Win32.RegistryValueKind.DWord);
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "LastPollTime", DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "LastUpdateTime", DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);

                        // A null policy only logs. Registration still continues to success with
                        // the previous policy and creation time left untouched.
                        var cfg = CommUtils.ReceivePolicyData(TdpModule.TDPReg, _primaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog);
                        if (cfg != null)
                        {
                            CommUtils.SetPolicy(cfg, TdpModule.TDPReg, _encryptDebugLog);
                            // The creation time comes from the poll response, not the policy, so
                            // the manual-poll comparison with this value can detect a newer policy
                            // next time.
                            CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "DataCreationTime", pollingData.DataCreationUtc.ToString("G", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                            // "PolicyId" is rewritten only when it changed. A null id is stored as
                            // an empty string.
                            if (_policyId != cfg.PolicyId)
                            {
                                _policyId = cfg.PolicyId;
                                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "PolicyId", _policyId ?? string.Empty, Microsoft.Win32.RegistryValueKind.String);
                            }
                            CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "NoBLKeys", cfg.DoNotSendBlKeys, Microsoft.Win32.RegistryValueKind.String);
                        }
                        else
                        {
                            Utils.Verbose("BtnRegister_Click: Could not receive config data.", TdpModule.TDPReg, _encryptDebugLog);
                        }
                    }
                    catch (InvalidCastException ex)
                    {
                        Utils.Verbose("BtnRegister_Click: InvalidCastException " + ex.Message, TdpModule.TDPReg, _encryptDebugLog);
                        MessageBox.Show("初回ポーリングを行えませんでした", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        _success = false;
                        return;
                    }

                    // _success is set before the system-info upload. A failed upload sets it back
                    // to false, but the registration values and "RegisteredUUID" written so far
                    // remain.
                    _success = true;
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "RegisteredUUID", uuid, Microsoft.Win32.RegistryValueKind.String);

                    Utils.Verbose("BtnRegister_Click: Succeeded to set policy", TdpModule.TDPReg, _encryptDebugLog);

                    //クライアントの情報をサーバーに送信する
                    var result = CommUtils.SendSystemInformation(TdpModule.TDPReg, _primaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog);
                    if (result != HttpStatusCode.OK)
                    {
                        MessageBox.Show("システム情報を送信できませんでした。(" + result + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        _success = false;
                        return;
                    }

                    Utils.Verbose("BtnRegister_Click: Succeeded to upload systemInfo", TdpModule.TDPReg, _encryptDebugLog);
                    Thread.Sleep(1000);
                };
                // BackgroundWorker raises this on the thread that called RunWorkerAsync, which is
                // the UI thread, so the window and its labels can be updated here.
                bw.RunWorkerCompleted += (o, ea) =>
                {
                    //全ての処理が終了したら実行されるコード
                    //「処理完了」ウィンドウを閉じる
                    if (_success && Utils.RestartServices(TdpModule.TDPReg, _encryptDebugLog))
                    {
                        UpdateServiceStatus();
                    }
                    else if (_success)
                    {
                        MessageBox.Show("登録は完了しましたが、サービスの再起動に失敗しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    w.Close();
                    if (_success)
                    {
                        MessageBox.Show("登録が完了しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
                        this.Close();
                    }
                };

                // The waiting window is shown without blocking, before the worker starts, and is
                // closed in the completion handler whatever the outcome.
                w.Show();
                bw.RunWorkerAsync();
            }
            else
            {
                // The registered path contacts no server; it only rewrites the proxy values. The
                // success message appears even if no radio button is checked and nothing was
                // written.
                if (RbtnNoProxy.IsChecked == true)
                {
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyType", (int)ProxyType.NoProxy, Microsoft.Win32.RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyServer", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyPort", 80, Microsoft.Win32.RegistryValueKind.DWord);
                }
                else if (RbtnOsSetting.IsChecked == true)
                {
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyType", (int)ProxyType.OsSetting, Microsoft.Win32.RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyServer", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyPort", 80, Microsoft.Win32.RegistryValueKind.DWord);
                    // This path reads the OS proxy directly, because _proxySetting is not rebuilt
                    // in this branch.
                    CommUtils.SaveProxySettingToXml(CommUtils.GetOsProxySetting());
                }
                else if (RbtnUseSpecific.IsChecked == true)
                {
                    // The same server and port checks as the registration path, but they run here
                    // before any fixed-proxy value is written.
                    if (!CommonUtils.IsFqdn(TboxProxyServer.Text) && !CommonUtils.IsIpAddress(TboxProxyServer.Text))
                    {
                        MessageBox.Show("プロキシ サーバーのFQDNまたはIPアドレスが入力されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    int port;
                    if (string.IsNullOrEmpty(TboxProxyPort.Text) || !Int32.TryParse(TboxProxyPort.Text, out port) || port < 0 || port > 65535)
                    {
                        MessageBox.Show("プロキシ サーバーのポート番号が不正です。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyType", (int)ProxyType.UseSpecific, Microsoft.Win32.RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyServer", TboxProxyServer.Text, Microsoft.Win32.RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ProxyPort", TboxProxyPort.Text, Microsoft.Win32.RegistryValueKind.DWord);
                }
                MessageBox.Show("設定変更が完了しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void TboxSerial_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while InitializeComponent is still building the XAML, before
            // the BtnRegister field is assigned. The null check avoids touching it then.
            if (BtnRegister != null)
            {
                BtnRegister.IsEnabled = InputCheckForEnableButton();
            }
        }

        /// <summary>
        /// 登録ボタンを有効 or 無効するメソッド
        /// </summary>
        /// <returns>有効 or 無効</returns>
        private bool InputCheckForEnableButton()
        {
            // An invalid server entry only turns the box salmon; it does not affect the return
            // value. BtnRegister_Click checks the server again on click. The serial is checked
            // only for a length of 8, with the character rules applied later.
            if (CommonUtils.IsFqdn(TboxFqdn.Text) || CommonUtils.IsIpAddress(TboxFqdn.Text))
            {
                TboxFqdn.Background = Brushes.White;
            }
            else
            {
                TboxFqdn.Background = Brushes.Salmon;
            }
            var serialOk = false;
            if (TboxSerial.Text.Length == 8)
            {
                serialOk = true;
                TboxSerial.Background = Brushes.White;
            }
            else
            {
                TboxSerial.Background = Brushes.Salmon;
            }
            return serialOk;
        }

        private void BtnManualPoll_Click(object sender, RoutedEventArgs e)
        {
            // The previous status, policy time and policy id are read before polling, so the
            // response can be compared with them to decide whether to fetch a policy and send an
            // acknowledgement.
            var lastAgentStatus = (AgentStatus)CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ClientStatus", 0);
            Utils.Verbose("BtnManualPoll_Click: lastAgentStatus=" + lastAgentStatus, TdpModule.TDPReg, _encryptDebugLog);
            var lastDataCreationUtc = DateTime.Parse(CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "DataCreationTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);
            var lastPolicyId = CommonUtils.GetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "PolicyId", string.Empty).ToString();

            if (!CommonUtils.IsNetworkConnected())
            {
                MessageBox.Show("ネットワークに接続されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                Utils.Verbose("BtnManualPoll_Click: NOT Connected to network", TdpModule.TDPReg, _encryptDebugLog);
                return;
            }
            Utils.Verbose("BtnManualPoll_Click: Connected to network", TdpModule.TDPReg, _encryptDebugLog);

            var uuid = CommonUtils.GetUuid();
            Utils.Verbose("BtnManualPoll_Click: uuid=" + uuid, TdpModule.TDPReg, _encryptDebugLog);
            if (string.IsNullOrEmpty(uuid))
            {
                MessageBox.Show("このシステムからUUIDという固有の番号が取得できなかったため、サーバーへの接続が出来ません。" + Environment.NewLine + "WMIプロバイダーが動作中であるかご確認下さい。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only the port is checked, and only for a fixed proxy, so that GetProxySetting's
            // Int32.Parse cannot throw. Empty text fails TryParse.
            if (RbtnUseSpecific.IsChecked == true && (!Int32.TryParse(TboxProxyPort.Text, out var port) || port < 0 || port > 65535))
            {
                MessageBox.Show("プロキシ サーバーのポート番号が不正です。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _proxySetting = GetProxySetting();
            Utils.Verbose("BtnManualPoll_Click: Got proxy setting. NeedProxy=" + _proxySetting.NeedProxy + " ,ProxyServer=" + _proxySetting.ProxyServer + " ,ProxyPort=" + _proxySetting.ProxyPort, TdpModule.TDPReg, _encryptDebugLog);

            //ポーリング実行
            var pollingData = CommUtils.SendPollingRequest(TdpModule.TDPReg, _primaryTargetServer, _secondaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog, uuid);

            // An HTTP 204 or a REMOVED agent status unregisters the machine locally. The helper
            // process is killed, "Registered" is set to "false", the poll values and status are
            // stored, both uninstall passwords are cleared, a null policy is applied, services are
            // restarted and the window closes.
            if (pollingData.HttpStatus == HttpStatusCode.NoContent || pollingData.AgentStatus == (int)AgentStatus.REMOVED)
            {
                //HTTP204が帰った場合の処理
                if (CommonUtils.KillProcesses("TDPInform"))
                {
                    Utils.Verbose("BtnManualPoll_Click: Found and Killed process of TDPInform.", TdpModule.TDPReg, _encryptDebugLog);
                }
                MessageBox.Show("このPCは登録解除済です。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "Registered", "false", Microsoft.Win32.RegistryValueKind.String);
                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "Polling", pollingData.PollingInterval, Microsoft.Win32.RegistryValueKind.DWord);
                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "UpdateInfo", pollingData.UploadInterval, Microsoft.Win32.RegistryValueKind.DWord);
                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "LastPollTime", DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "LastUpdateTime", pollingData.DataCreationUtc.ToString("G", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ClientStatus", pollingData.AgentStatus, Microsoft.Win32.RegistryValueKind.DWord);
                Utils.SetUninstallPassword32(string.Empty);
                Utils.SetUninstallPassword(string.Empty);
                CommUtils.SetNullPolicy(TdpModule.TDPReg, _encryptDebugLog);
                Utils.RestartServices(TdpModule.TDPReg, _encryptDebugLog);
                this.Close();
                return;
            }
            // Any other non-OK HTTP status, or an agent status of 100 or 101, ends the poll with
            // an error and writes nothing.
            if (pollingData.HttpStatus != HttpStatusCode.OK || pollingData.AgentStatus == 100 || pollingData.AgentStatus == 101)
            {
                MessageBox.Show("ポーリングを行えませんでした", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            Utils.Verbose("BtnManualPoll_Click: Succeeded to poll server", TdpModule.TDPReg, _encryptDebugLog);
            if (CommonUtils.KillProcesses("TDPInform"))
            {
                Utils.Verbose("BtnManualPoll_Click: Found and Killed process of TDPInform.", TdpModule.TDPReg, _encryptDebugLog);
            }
            // The label shows local time, while the registry gets UTC in the invariant "G" format
            // read by Window_Loaded.
            CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "LastPollTime", DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            LblLastPolling.Content = DateTime.Now.ToString(DateTimeFormatConsole);
            // An agent status of 99 skips all of the updates, policy handling and restarts below,
            // and is only logged.
            if (pollingData.AgentStatus != 99)
            {
                var agentStatus = (AgentStatus)pollingData.AgentStatus;

                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "Polling", pollingData.PollingInterval, Microsoft.Win32.RegistryValueKind.DWord);
                LblPollingInterval.Content = pollingData.PollingInterval;
                CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "UpdateInfo", pollingData.UploadInterval, Microsoft.Win32.RegistryValueKind.DWord);

                // A policy is downloaded only when the server's creation time differs from the
                // stored one. With equal times the current policy is kept and no download is made.
                if(lastDataCreationUtc != pollingData.DataCreationUtc && agentStatus != AgentStatus.REMOVED)
                {
                    Utils.Verbose("BtnManualPoll_Click: lastDataCreationUtc=" + lastDataCreationUtc + ", pollingData.DataCreationUtc=" + pollingData.DataCreationUtc, TdpModule.TDPReg, _encryptDebugLog);
                    var cfg = CommUtils.ReceivePolicyData(TdpModule.TDPReg, _primaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog);
                    if (cfg != null)
                    {
                        CommUtils.SetPolicy(cfg, TdpModule.TDPReg, _encryptDebugLog);
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "DataCreationTime", pollingData.DataCreationUtc.ToString("G", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                        // The local copy is updated too, so the label below shows the new id
                        // rather than the one read before polling.
                        if (lastPolicyId != cfg.PolicyId)
                        {
                            lastPolicyId = cfg.PolicyId;
                            CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "PolicyId", lastPolicyId ?? string.Empty, Microsoft.Win32.RegistryValueKind.String);
                        }
                        CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "NoBLKeys", cfg.DoNotSendBlKeys, Microsoft.Win32.RegistryValueKind.String);
                        if (pollingData.DataCreationUtc == DateTime.MinValue)
                        {
                            LblPolicyCreated.Content = @"不明";
                        }
                        else
                        {
                            LblPolicyCreated.Content = pollingData.DataCreationUtc.ToLocalTime().ToString(DateTimeFormatConsole);
                            if (!string.IsNullOrEmpty(lastPolicyId))
                            {
                                LblPolicyCreated.Content += @" (" + lastPolicyId.Replace("_", "__") + @")";
                            }
                        }
                    }
                    else
                    {
                        Utils.Verbose("BtnManualPoll_Click: Could not receive config data.", TdpModule.TDPReg, _encryptDebugLog);
                    }
                }

                //clientStatusが前回と異なる場合
                if (lastAgentStatus != agentStatus)
                {
                    Utils.Verbose("BtnManualPoll_Click: AgentStatus is changed from " + lastAgentStatus + " to " + agentStatus, TdpModule.TDPReg, _encryptDebugLog);
                    if (agentStatus == AgentStatus.NORMAL ||
                        agentStatus == AgentStatus.REMOTE_LOCK ||
                        agentStatus == AgentStatus.REMOTE_WIPE)
                    {
                        if (CommUtils.SendReceivedCommand(TdpModule.TDPReg, _primaryTargetServer, _useSsl, _proxySetting, agentStatus, _encryptDebugLog) == HttpStatusCode.OK)
                        {
                            Utils.Verbose("BtnManualPoll_Click: Sent ReceivedCommand successfully.", TdpModule.TDPReg, _encryptDebugLog);
                        }
                        Thread.Sleep(1000);
                    }

                    CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\TDP", "ClientStatus", (int)agentStatus, Microsoft.Win32.RegistryValueKind.DWord);
                }

                // Services are restarted after every successful poll that reaches here, even when
                // neither the policy nor the status changed. A failed restart is reported before
                // the completion message.
                if (Utils.RestartServices(TdpModule.TDPReg, _encryptDebugLog))
                {
                    UpdateServiceStatus();
                }
                else
                {
                    MessageBox.Show("手動ポーリングは成功しましたがサービスの再起動に失敗しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                MessageBox.Show("手動ポーリングが完了しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                Utils.Verbose("BtnManualPoll_Click: Got response from dummy server.", TdpModule.TDPReg, _encryptDebugLog);
            }
        }

        /// <summary>
        /// プロキシの設定状況を取得する 
        /// </summary>
        /// <returns></returns>
        private ProxySetting GetProxySetting()
        {
            // If no radio button is checked, the default-constructed ProxySetting is returned.
            var proxySetting = new ProxySetting();

            if (RbtnNoProxy.IsChecked == true)
            {
                proxySetting = Consts.NoProxy;
            }
            else if (RbtnOsSetting.IsChecked == true)
            {
                proxySetting = CommUtils.GetOsProxySetting();
            }
            else if (RbtnUseSpecific.IsChecked == true)
            {
                // Int32.Parse throws on non-numeric port text, so every caller validates
                // TboxProxyPort before calling this.
                proxySetting.NeedProxy = true;
                proxySetting.ProxyServer = TboxProxyServer.Text;
                proxySetting.ProxyPort = Int32.Parse(TboxProxyPort.Text);
            }

            return proxySetting;
        }

        private void UpdateServiceStatus()
        {
            try
            {
                // ServiceController on "." targets the local machine. Reading Status for a service
                // that does not exist throws InvalidOperationException, which the catch maps to
                // the not-installed label.
                using var mainSvcCtrl = new ServiceController("TDPSvc", ".");
                switch (mainSvcCtrl.Status)
                {
                    case ServiceControllerStatus.Running:
                        LblMainService.Content = Properties.Resources.RUNNING;
                        break;
                    case ServiceControllerStatus.Stopped:
                        LblMainService.Content = Properties.Resources.STOPPED;
                        break;
                    case ServiceControllerStatus.Paused:
                        LblMainService.Content = Properties.Resources.PAUSED;
                        break;
                    case ServiceControllerStatus.StartPending:
                        LblMainService.Content = "開始中";
                        break;
                    // These pending states leave the label showing the last value. Any status not
                    // listed throws ArgumentOutOfRangeException, which the
                    // InvalidOperationException catch does not handle.
                    case ServiceControllerStatus.StopPending:
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (InvalidOperationException)
            {
                LblMainService.Content = Properties.Resources.NOT_INSTALLED;
            }

            try
            {
                using var commSvcCtrl = new ServiceController("TDPCommSvc", ".");
                // This switch has no StartPending or default case, so every pending state leaves
                // the network service label unchanged.
                switch (commSvcCtrl.Status)
                {
                    case ServiceControllerStatus.Running:
                        LblNetworkService.Content = Properties.Resources.RUNNING;
                        break;
                    case ServiceControllerStatus.Stopped:
                        LblNetworkService.Content = Properties.Resources.STOPPED;
                        break;
                    case ServiceControllerStatus.Paused:
                        LblNetworkService.Content = Properties.Resources.PAUSED;
                        break;
                }
            }
            catch (InvalidOperationException)
            {
                LblNetworkService.Content = Properties.Resources.NOT_INSTALLED;
            }
        }

        private void TboxFqdn_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The same null check and validation as for the serial box, so editing either field
            // refreshes both highlights and the button state.
            if (BtnRegister != null)
            {
                BtnRegister.IsEnabled = InputCheckForEnableButton();
            }
        }
    }
}
