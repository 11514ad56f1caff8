/*
 * Holds one hotkey setting for the settings screen: raw modifier flags and virtual-key code, an
 * enabled flag and the text shown for it, converted to and from the stored HotKeyData. FromData
 * builds that text only for enabled bindings, and setting Modifiers or VirtualKey later does not
 * update it.
 */
using System.Windows.Input;
using TesQ.Core.Settings;

namespace TesQ.UI.ViewModels;

public class HotKeyBinding : ViewModelBase
{
    public int Modifiers { get; set; }
    public int VirtualKey { get; set; }

    private string _displayText = "";
    private bool _isEnabled = true;

    public string DisplayText { get => _displayText; set => Set(ref _displayText, value); }
    public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }

    public HotKeyData ToData() => new()
    {
        Modifiers = Modifiers,
        VirtualKey = VirtualKey,
        IsEnabled = IsEnabled
    };

    public static HotKeyBinding FromData(HotKeyData data) => new()
    {
        Modifiers = data.Modifiers,
        VirtualKey = data.VirtualKey,
        IsEnabled = data.IsEnabled,
        DisplayText = data.IsEnabled ? BuildDisplayText(data.Modifiers, data.VirtualKey) : "사용 안 함"
    };

    /// <summary>
    /// Modifiers always come in the order Win, Ctrl, Alt, Shift, then the key, so Ctrl and Shift
    /// with 0x41 gives "Ctrl + Shift + A"; a code with no WPF Key name is shown as hex, such as
    /// "0xFF".
    /// </summary>
    public static string BuildDisplayText(int mod, int vk)
    {
        var parts = new List<string>();
        if ((mod & Win32Static.MOD_WIN) != 0) parts.Add("Win");
        if ((mod & Win32Static.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mod & Win32Static.MOD_ALT) != 0) parts.Add("Alt");
        if ((mod & Win32Static.MOD_SHIFT) != 0) parts.Add("Shift");
        var key = KeyInterop.KeyFromVirtualKey(vk);
        parts.Add(key == Key.None ? $"0x{vk:X2}" : key.ToString());
        return string.Join(" + ", parts);
    }
}
