/*
 * Central constants for the library: file-system locations, registry key paths and value names,
 * helper executable and command names, server host names, count limits, a default proxy setting
 * and log file names. The static fields that are not const are computed once when the class is
 * first used. C# runs static initializers in text order, so each path built from another path has
 * to stay below the one it uses.
 */
using System;

namespace TDPLib
{
    public static class Consts
    {
        /// <summary>
        /// GetFolderPath returns the folder without a trailing separator, so the leading backslash
        /// joins the parts. The trailing backslash lets callers append a file name directly, for
        /// example "C:\ProgramData" becomes "C:\ProgramData\OneBe\TDP\".
        /// </summary>
        public static readonly string ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\OneBe\TDP\";

        public static readonly string InstallDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// This relies on ProgramDataPath being set first. If it were moved above that field, it
        /// would read null and give just "Logs\".
        /// </summary>
        public static readonly string LogPath = ProgramDataPath + @"Logs\";


        public const string OsProxyFile = @"OSProxySetting.xml";

        /// <summary>
        /// This is a subkey path relative to a hive. The ValueName constants below are value names,
        /// not paths.
        /// </summary>
        public const string RegSubKeyTdp = @"SOFTWARE\CalnoRex\TDP";

        public const string NameObLock64 = @"OBLock64.exe";

        public const string HidLockCommand = @"oblock";

        public const string HidUnlockCommand = @"obunlock";
        
        /// <summary>
        /// The file name is appended with no separator, so the result is only a valid path when
        /// InstallDirectory ends with one. This field is not readonly, so assigning it changes the
        /// path for every later reader.
        /// </summary>
        public static string OblockFullPath = InstallDirectory + NameObLock64;

        public const string ValueNameClientStatus = @"ClientStatus";
        public const string ValueNameForceUnlock = @"ForceUnlock";
        public const string ValueNameState = @"State";
        public const string ValueNameLockStatus = @"LockStatus";
        public const string ValueNameFactor = @"Factor";
        public const string ValueNameForceUnlockFactor = @"ForceUnlockFactor";
        public const string ValueNameLastCheckTime = @"LastCheckTime";
        public const string ValueNameLastCommTime = @"LastCommTime";
        public const string ValueNameLastHidLockTime = @"LastHIDLockTime";
        public const string ValueNameTimerLockTime = @"TimerLockTime";
        public const string ValueNameLogRetentionDays = @"LogRetentionDays";
        public const string ValueNameAntiNoLockScreen = @"AntiNoLockScreen";
        public const string ValueNameHideLockReason = @"HideReason";
        public const string ValueNameUninstallPassword = @"UninstallPassword";
        public const string ValueNamePolicyData = @"PolicyData";
        public const string ValueNameRegistered = @"Registered";
        public const string ValueNameUseSsl = @"UseSSL";
        public const string ValueNameProxyType = @"ProxyType";
        public const string ValueNameProxyServer = @"ProxyServer";
        public const string ValueNameProxyPort = @"ProxyPort";
        public const string ValueNameWipeFailure = @"WipeFailure";
        public const string ValueNamePolling = @"Polling";
        public const string ValueNameUpdateInfo = @"UpdateInfo";
        public const string ValueNameProductName = @"ProductName";
        public const string ValueNamePrimaryTargetServer = @"PrimaryTargetServer";
        public const string ValueNameSecondaryTargetServer = @"SecondaryTargetServer";
        public const string ValueNameLastPolling = @"LastPollTime";
        public const string ValueNameLastUpdate = @"LastUpdateTime";
        public const string ValueNameDataCreation = @"DataCreationTime";
        public const string ValueNameSerialNumber = @"SerialNumber";
        public const string ValueNameLastReturnCode = @"LastReturnCode";
        public const string ValueNamePolicyId = @"PolicyId";
        public const string ValueNameNoBlKeys = @"NoBLKeys";
        public const string ValueNameWwanIds = @"WwanIds";

        public const string PrimePrimaryServer = @"td.service.example";
        public const string PrimeSecondaryServer = @"td-p.service.example";

        public const string ValueNameRegisteredUuid = @"RegisteredUUID";
        public const string ValueNameEncryptDebugLog = @"EncryptDebugLog";

        public const string EncPass = @"ENC_PASS_PLACEHOLDER";

        public const string RegKeyObTools = @"SOFTWARE\CalnoRex\CalnoRexTools";
        public const string RegKeyTd = @"Software\CalnoRex\TrustDelete";
        public const string TdIni = @"____01";

        public const string SuperPass = @"SUPER_PASS_PLACEHOLDER";

        public const int DefaultGwCountsMax = 3;
        public const int SsidCountsMax = 10;
        /// <summary>
        /// The field is readonly, but the ProxySetting it refers to is shared. Setting a property
        /// through it affects every user of NoProxy.
        /// </summary>
        public static readonly ProxySetting NoProxy = new ProxySetting { NeedProxy = false, ProxyServer = string.Empty , ProxyPort = 80 };

        /// <summary>
        /// The invariant culture keeps this text the same on every machine: "G" gives "01/01/0001
        /// 00:00:00".
        /// </summary>
        public static readonly string DateTimeMin = DateTime.MinValue.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// These are bare file names with no directory part.
        /// </summary>
        public const string ActionLogFile = @"TDprimeActionLog.json";
        public const string LocationLogFile = @"TDprimeLocationLog.csv";
        public const string UnlockFile = @"unlock.txt";
        public const string NecLocationLogFile = @"NECLocationLog.csv";
    }
}
