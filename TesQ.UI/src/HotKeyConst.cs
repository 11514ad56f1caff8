/*
 * Holds the identifier number used for the open-dashboard hot key.
 */
namespace TesQ.UI
{
    internal static class HotKeyConst
    {
        public static readonly int HOTKEY_ID_OpenDashboard = 9001;
    }
}
