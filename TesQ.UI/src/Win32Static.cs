/*
 * Declares the Win32 functions, constants and structures that the UI calls directly: global
 * hotkeys, reading the IME composition, the notification-area icon, native popup menus, cursor and
 * foreground queries, file drag-and-drop with its message filter, window text and message posting,
 * and the DWM corner attribute. Only three helpers contain logic. AddTrayIcon and RemoveTrayIcon
 * fill a NOTIFYICONDATA and pass it to Shell_NotifyIcon, and ApplyRoundedCorners sets the
 * rounded-corner preference on a window. These helpers discard the results of their native calls,
 * so a failure is silent.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TesQ.UI;

/// <summary>
/// Win32 P/Invoke 선언 — 핫키·트레이 아이콘·IME.
/// Platform-specific SDK package을 설치하지 않기 위해 직접 선언.
/// </summary>
internal static class Win32Static
{
    // ── Hotkey ─────────────────────────────────────────────────────────────

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

    /// <summary>
    /// Must be given the same hWnd and id that were passed to RegisterHotKey.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Modifier flags are bits and can be combined with | for fsModifiers; the registering window
    /// then receives WM_HOTKEY when the hotkey is pressed.
    /// </summary>
    public const int MOD_NONE = 0x0000;
    public const int MOD_ALT = 0x0001;
    public const int MOD_CONTROL = 0x0002;
    public const int MOD_SHIFT = 0x0004;
    public const int MOD_WIN = 0x0008;
    public const int WM_HOTKEY = 0x0312;

    // ── IME (Input Method Editor) ──────────────────────────────────────────

    [DllImport("imm32.dll")]
    public static extern IntPtr ImmGetContext(IntPtr hWnd);

    /// <summary>
    /// Releases a context obtained from ImmGetContext and takes the same hWnd.
    /// </summary>
    [DllImport("imm32.dll")]
    public static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

    /// <summary>
    /// lpBuf receives the composition as bytes rather than chars; with GCS_COMPSTR the result is a
    /// byte count, and a dwBufLen of 0 asks only for the size.
    /// </summary>
    [DllImport("imm32.dll")]
    public static extern int ImmGetCompositionString(IntPtr hIMC, uint dwIndex, byte[] lpBuf, uint dwBufLen);

    public const uint GCS_COMPSTR = 0x0008;

    // ── Tray Icon ──────────────────────────────────────────────────────────

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(IntPtr hIcon);

    public const int NIM_ADD = 0x00000000;
    public const int NIM_DELETE = 0x00000002;
    public const int NIF_MESSAGE = 0x00000001;
    public const int NIF_ICON = 0x00000002;
    public const int NIF_TIP = 0x00000004;
    /// <summary>
    /// Messages for the tray icon arrive at hWnd under this id, with the mouse message, such as
    /// WM_LBUTTONUP below, in lParam.
    /// </summary>
    public const int WM_TRAYICON = 0x8001;   // WM_USER 대신 사용
    public const int WM_LBUTTONUP = 0x0202;
    public const int WM_LBUTTONDBLCLK = 0x0203;
    public const int WM_RBUTTONUP = 0x0205;

    /// <summary>
    /// cbSize tells the shell how large a struct it was given, so the helpers fill it from
    /// Marshal.SizeOf of this declaration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// The tooltip is marshalled into a fixed 128-character buffer, so longer text is cut off.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
    }

    // ── Popup Menu ─────────────────────────────────────────────────────────

    [DllImport("user32.dll")]
    public static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenuW(IntPtr hMenu, uint uFlags, IntPtr uIDNewItem, string lpNewItem);

    /// <summary>
    /// With TPM_RETURNCMD, the result is the id of the chosen item, or 0 if the menu was dismissed.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int TrackPopupMenu(IntPtr hMenu, uint uFlags, int x, int y, int nReserved, IntPtr hWnd, IntPtr prcRect);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(IntPtr hMenu);

    public const uint MF_STRING = 0x00000000;
    public const uint MF_SEPARATOR = 0x00000800;
    public const uint TPM_RETURNCMD = 0x0100;
    public const uint TPM_RIGHTBUTTON = 0x0002;
    public const uint TPM_BOTTOMALIGN = 0x0020;

    // ── Cursor / Foreground ────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// The high bit of the result is set while the key is down, which makes the value negative.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    // ── Drag & Drop ────────────────────────────────────────────────────────

    [DllImport("shell32.dll")]
    public static extern void DragAcceptFiles(IntPtr hWnd, bool fAccept);

    /// <summary>
    /// Returns the length of the copied path; cch is the capacity of lpszFile.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder lpszFile, uint cch);

    [DllImport("shell32.dll")]
    public static extern void DragFinish(IntPtr hDrop);

    /// <summary>
    /// Used with MSGFLT_ALLOW so that drop messages such as WM_DROPFILES and WM_COPYGLOBALDATA can
    /// reach the window from processes at a lower integrity level.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint message, uint action, IntPtr pChangeFilterStruct);

    public const uint MSGFLT_ALLOW = 1;
    public const uint WM_DROPFILES = 0x0233;
    public const uint WM_COPYGLOBALDATA = 0x0049;

    public static readonly IntPtr HWND_BROADCAST = new(0xFFFF);

    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;

    // ── MessageBox / Focus ─────────────────────────────────────────────────

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// 창을 라운드 모서리로 표시
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int dwAttribute,
        ref int pvAttribute,
        int cbAttribute);

    /// <summary>
    /// Attribute id and value for DwmSetWindowAttribute, which takes the value by reference
    /// together with its size.
    /// </summary>
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    public const int DWMWCP_ROUND = 2;

    // ── Helper: Tray Add / Remove ──────────────────────────────────────────

    /// <summary>트레이 아이콘 추가</summary>
    public static void AddTrayIcon(IntPtr hWnd, int id, IntPtr hIcon, string tooltip)
    {
        var nid = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = hWnd,
            uID = id,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAYICON,
            hIcon = hIcon,
            szTip = tooltip,
        };
        // The result is ignored, so a failed add leaves no icon and raises no error.
        Shell_NotifyIcon(NIM_ADD, ref nid);
    }

    /// <summary>트레이 아이콘 제거</summary>
    public static void RemoveTrayIcon(IntPtr hWnd, int id)
    {
        // Removal needs only hWnd and uID to find the icon that was added; the other fields stay
        // at their defaults.
        var nid = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = hWnd,
            uID = id,
        };
        Shell_NotifyIcon(NIM_DELETE, ref nid);
    }

    /// <summary>
    /// 창을 라운드 모서리로 표시 (Windows 11)
    /// </summary>
    public static void ApplyRoundedCorners(IntPtr hwnd)
    {
        int value = DWMWCP_ROUND;
        // The returned HRESULT is discarded, so if the call fails the window stays as it was and
        // nothing is raised.
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref value, sizeof(int));
    }
}
