/*
 * The lock, unlock and record actions that TdpSvc and HiddenForm share. They read and set TdpSvc's
 * static state and the values under HKLM\SOFTWARE\CalnoRex\TDP (LockStatus, Factor, LastHIDLockTime,
 * TimerLockTime) that the service reads back after a restart.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using CommonLib;
using Microsoft.Win32;
using Newtonsoft.Json;
using TDPLib;

namespace MainService
{
    internal static class TdpSvcUtils
    {
        private const TdpModule ModuleName = TdpModule.MODULE_MAINSERVICE;
        private const string SubKey = Consts.RegSubKeyTdp;

        // Locks keyboard and mouse through OBLock64, records the lock and shows the lock screen. The
        // lock time is kept from the first lock, so a re-lock does not put off wipe-after-lock.
        internal static void HidLock(ActionFactor factor)
        {
            Utils.Verbose("HidLock: factor=" + factor, ModuleName, TdpSvc.EncryptDebugLog);
            var lockState = (HidLockState)int.Parse(CommonUtils.GetRegistryValue(SubKey, Consts.ValueNameLockStatus, 0).ToString());

            SvcUtils.HidReLock(ModuleName, TdpSvc.EncryptDebugLog);
            SvcUtils.SetRegistry_Lock(HidLockState.LOCK, factor);
            if (lockState != HidLockState.LOCK)
            {
                CommonUtils.SetRegistryValue(SubKey, Consts.ValueNameLastHidLockTime,
                    DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
            TdpSvc.CurrentLockState = HidLockState.LOCK;
            AddEventLog(TdpActionsType.HIDLOCK, factor);

            SvcUtils.ShowLockScreenOnDesktop(TdpSvc.Policy.LockMessage1, TdpSvc.Policy.LockMessage2, factor, ModuleName, TdpSvc.EncryptDebugLog);
        }

        internal static void HidUnlock(ActionFactor factor)
        {
            Utils.Verbose("HidUnlock: factor=" + factor, ModuleName, TdpSvc.EncryptDebugLog);
            SvcUtils.HidReUnlock(ModuleName, TdpSvc.EncryptDebugLog);
            SvcUtils.SetRegistry_Lock(HidLockState.UNLOCK, factor);
            TdpSvc.CurrentLockState = HidLockState.UNLOCK;
            AddEventLog(TdpActionsType.HIDUNLOCK, factor);
        }

        // The factor of the lock in force, as HidLock recorded it.
        internal static ActionFactor GetActionFactor()
        {
            return (ActionFactor)Enum.Parse(typeof(ActionFactor),
                CommonUtils.GetRegistryValue(SubKey, Consts.ValueNameFactor, ActionFactor.NONE).ToString());
        }

        // Locks while a cause of the checks or of the server holds and no force unlock is active;
        // unlocks once no cause is left.
        internal static void ExecuteActions()
        {
            var factor = TdpSvc.ReceivedRemoteWipe ? ActionFactor.WIPE_CLOUD
                : TdpSvc.ReceivedRemoteLock ? ActionFactor.REMOTELOCK_CLOUD
                : TdpSvc.TimerLocked ? ActionFactor.TIMERLOCK
                : TdpSvc.LockConnection ? ActionFactor.NETWORK
                : TdpSvc.LockDg ? ActionFactor.GATEWAY
                : TdpSvc.LockSsid ? ActionFactor.SSID
                : TdpSvc.LockLocation ? ActionFactor.LOCATION
                : TdpSvc.LockSimCard ? ActionFactor.SIM_REMOVED
                : TdpSvc.LockSimChanged ? ActionFactor.SIM_CHANGED
                : ActionFactor.NONE;
            Utils.Verbose("ExecuteActions: factor=" + factor, ModuleName, TdpSvc.EncryptDebugLog);

            if (factor != ActionFactor.NONE)
            {
                if (TdpSvc.ForceUnlock || TdpSvc.CurrentLockState == HidLockState.LOCK)
                    return;

                HidLock(factor);
                if (TdpSvc.Policy.UseSoundAlarm)
                {
                    SoundUtils.StartAlarm(ModuleName, TdpSvc.EncryptDebugLog);
                }
            }
            else if (TdpSvc.CurrentLockState == HidLockState.LOCK)
            {
                HidUnlock(ActionFactor.RECOVERED);
                SoundUtils.StopAlarm(ModuleName, TdpSvc.EncryptDebugLog);
            }
        }

        // A drive whose unlock.txt holds the policy's unlock key turns force unlock on while it stays.
        internal static void CheckRemovableDrive(char driveLetter, ActionFactor factor)
        {
            string key;
            try
            {
                key = File.ReadAllText(driveLetter + @":\" + Consts.UnlockFile).Trim();
            }
            catch (IOException)
            {
                Utils.Verbose("CheckRemovableDrive: No unlock key on " + driveLetter, ModuleName, TdpSvc.EncryptDebugLog);
                return;
            }

            if (string.IsNullOrEmpty(TdpSvc.Policy.UnlockKey) || key != TdpSvc.Policy.UnlockKey)
            {
                Utils.Verbose("CheckRemovableDrive: The unlock key on " + driveLetter + " does not match.", ModuleName, TdpSvc.EncryptDebugLog);
                return;
            }

            Utils.Verbose("CheckRemovableDrive: Unlock key found on " + driveLetter, ModuleName, TdpSvc.EncryptDebugLog);
            TdpSvc.UnlockKeyDrive = driveLetter;
            TdpSvc.ForceUnlockFactor = factor;
            TdpSvc.ForceUnlock = true;
            SvcUtils.SetRegForceUnlock(factor);

            if (TdpSvc.CurrentLockState == HidLockState.LOCK)
            {
                HidUnlock(factor);
            }
            SoundUtils.StopAlarm(ModuleName, TdpSvc.EncryptDebugLog);
        }

        internal static void ResetTimerLockErase()
        {
            TdpSvc.TimerLockInformed = false;
            TdpSvc.TimerLockInformedTimeUtc = DateTime.MinValue;
            TdpSvc.TimerLocked = false;
            TdpSvc.TimerErase = false;
            TdpSvc.TimerLockTimeUtc = DateTime.MinValue;
            CommonUtils.SetRegistryValue(SubKey, Consts.ValueNameTimerLockTime, Consts.DateTimeMin, RegistryValueKind.String);
        }

        // Appends one JSON line per action to the action log.
        internal static void AddEventLog(TdpActionsType actionType, ActionFactor factor, string information = "")
        {
            var entry = JsonConvert.SerializeObject(new
            {
                Time = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Action = actionType.DisplayName(),
                Factor = factor.DisplayName(),
                Information = information
            });
            Utils.Verbose("AddEventLog: " + entry, ModuleName, TdpSvc.EncryptDebugLog);
            CommonUtils.AppendText(Consts.LogPath + Consts.ActionLogFile, entry + Environment.NewLine, new UTF8Encoding(false));
        }

        // Writes to the Windows event log under the service's name.
        internal static void AddWindowsEventLog(string message, EventLogEntryType type)
        {
            Utils.Verbose("AddWindowsEventLog: " + message, ModuleName, TdpSvc.EncryptDebugLog);
            EventLog.WriteEntry("TDPSvc", message, type);
        }
    }
}
