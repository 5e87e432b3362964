/*
 * Stand-in for the Windows programs that MainService runs, copied under their names where the start
 * command puts them; each copy acts by its own file name:
 * - OBLock64.exe (the HID lock tool): "oblock" / "obunlock" record the state where MainService reads
 *   it, HKLM\SOFTWARE\CalnoRex\CalnoRexTools State = 2 (locked) / 1 (unlocked). No input is blocked.
 * - auditpol.exe: accepts the audit settings and changes nothing.
 * - uEFI Flash Erase Writer.exe (the wipe tool): erases nothing; it appends the time and its arguments
 *   to wipe.log in the folder named by TDP_DEVICES_DIR and succeeds.
 * - shutdown.exe: shuts nothing down or restarts nothing; it appends the time and its arguments to
 *   shutdown.log there and succeeds.
 * - manage-bde.exe (BitLocker): "-forcerecovery <drive>" changes nothing; it appends the time and its
 *   arguments to manage-bde.log there and succeeds. Other arguments fail.
 */
using System;
using System.IO;
using Microsoft.Win32;

static class WindowsTools
{
    static int Main(string[] args)
    {
        // A copy's name may carry a prefix (mono-service's program folder has no trailing separator).
        var name = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        if (name.EndsWith("OBLock64"))
        {
            if (args.Length != 1 || args[0] != "oblock" && args[0] != "obunlock") return 1;
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CalnoRex\CalnoRexTools"))
            {
                key.SetValue("State", args[0] == "oblock" ? 2 : 1, RegistryValueKind.DWord);
            }
            return 0;
        }
        if (name.EndsWith("uEFI Flash Erase Writer")) return Record("wipe.log", args);
        if (name.EndsWith("shutdown")) return Record("shutdown.log", args);
        if (name.EndsWith("manage-bde"))
        {
            if (args.Length != 2 || args[0] != "-forcerecovery") return 1;
            return Record("manage-bde.log", args);
        }
        return 0;
    }

    private static int Record(string log, string[] args)
    {
        var dir = Environment.GetEnvironmentVariable("TDP_DEVICES_DIR") ?? ".";
        File.AppendAllText(Path.Combine(dir, log), DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
