/*
 * Maps a TdpActionsType to display text by using its integer value as the index into an
 * eight-entry table. Values outside 0–7 throw IndexOutOfRangeException.
 */
namespace TDPLib
{
    public static class TdpActionsTypeExt
    {
        public static string DisplayName(this TdpActionsType actionType) => new[]
        {
            "Unknown",
            "HID Lock",
            "HID Unlock",
            "System Shutdown",
            "Erase Data",
            "Removed WiFi profile",
            "Removed BitLocker Key Protectors",
            "Other"
        }[(int)actionType];
    }

}
