/*
 * Holds a hotkey as modifier flags and a virtual-key code, enabled by default.
 */
namespace TesQ.Core.Settings;

public class HotKeyData
{
    public int Modifiers { get; set; }
    public int VirtualKey { get; set; }
    public bool IsEnabled { get; set; } = true;
}
