/*
 * Named value sets shared by the TDP code: the module a log line belongs to, what set off an
 * action and what kind of action it was, lock and agent states, proxy and Wi-Fi check choices, and
 * a result code.
 */
namespace TDPLib
{
    public enum TdpModule
    {
        /// <summary>
        /// Utils.Verbose appends each member's name straight to Consts.LogPath to form the log file
        /// name, e.g. MODULE_COMMSERVICE writes to MODULE_COMMSERVICE.log, so renaming a member
        /// moves its log.
        /// </summary>
        MODULE_MAINSERVICE,
        MODULE_COMMSERVICE,
        TDPReg,
        SETTING
    }

    // Values are the indexes of ActionFactorExt's display names.
    public enum ActionFactor
    {
        NONE = 0,
        GATEWAY = 1,
        SSID = 2,
        LOCATION = 3,
        UNLOCKKEY = 4,
        RECOVERED = 5,
        PASSWORD = 6,
        NETWORK = 7,
        REMOVABLE_MEDIA_NOT_FOUND = 8,
        OFFHOUR = 9,
        REMOTELOCK_CLOUD = 10,
        WIPE_CLOUD = 11,
        REMOTEUNLOCK_CLOUD = 12,
        OBTOOLS = 13,
        WIPEAFTERLOCK = 14,
        WIFI_FILTERING = 15,
        TIMERLOCK = 16,
        BITLOCKERLOCK = 17,
        BIOMETRICS = 18,
        ANTITAMPERING = 19,
        REMOVABLE_MEDIA_FOUND = 20,
        NOMEDIA = 21,
        SIM_REMOVED = 22,
        SIM_CHANGED = 23,
        /// <summary>
        /// No member takes 24, so the values are not one unbroken range and the highest value is
        /// not a count of members.
        /// </summary>
        SIM_CHANGE_EVENT = 25,
        SIM_CHANGE_DISABLED = 26
    }

    // Values are the indexes of TdpActionsTypeExt's display names.
    public enum TdpActionsType
    {
        UNKNOWN = 0,
        HIDLOCK = 1,
        HIDUNLOCK = 2,
        PASSWORD = 3,
        REMOTEWIPE = 4,
        INFORMATION = 5,
        REMOTELOCK = 6,
        SIGNAL = 7
    }

    public enum HidLockState
    {
        UNLOCK = 0,
        LOCK = 1
    }

    public enum AgentStatus
    {
        NORMAL = 0,
        REGISTERED = 1,
        REMOVED = 2,
        REMOTE_LOCK = 3,
        REMOTE_WIPE = 4,
        BITLOCKER = 5
    }

    public enum ProxyType
    {
        NoProxy = 0,
        OsSetting = 1,
        UseSpecific = 2
    }

    public enum WifiCheckType
    {
        Any = 0,
        Registered = 1
    }

    public enum VswResult
    {
        OK = 0
    }
}
