/*
 * Hosts the settings form over a SettingsViewModel, which it creates and loads itself and reads
 * back through the DataContext cast. Save runs the view model's save command, closes the window,
 * and when the theme changed offers to restart by launching the current executable again and
 * shutting this instance down. The browse and restore handlers pass dialog results into the view
 * model, and a restore runs only after a Yes confirmation. While the view model is capturing, key
 * presses become a modifier mask plus a virtual-key code, and every handler passes any exception
 * to Ignore.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;

namespace TesQ.UI;

public partial class SettingsWindow : BaseModalWindow
{
    private SettingsViewModel ViewModel => (SettingsViewModel)DataContext;

    public SettingsWindow()
    {
        InitializeComponent();
        // The view model is assigned as DataContext before Load runs, so the ViewModel property
        // already resolves during loading.
        var viewModel = new SettingsViewModel();
        DataContext = viewModel;
        viewModel.Load();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saved here rather than through a Command binding, which WPF would run after Click.
            ViewModel.SaveCommand.Execute(null);
            // The flag is read before Close, and the restart question appears only once the window
            // has closed.
            var restartRequired = ViewModel.ThemeChanged;
            Close();

            if (restartRequired)
            {
                var result = TesQMessageBox.Show(
                    "테마 변경을 적용하려면 앱을 재시작해야 합니다.\n지금 재시작하시겠습니까?",
                    "TesQ",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                    RestartApp();
            }
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    private static void RestartApp()
    {
        // MainModule can be null; then no new process starts, but the app still shuts down.
        var exe = Process.GetCurrentProcess().MainModule?.FileName;
        if (exe is not null)
            Process.Start(exe, $"--relaunch-after-pid {Environment.ProcessId}");
        Application.Current.Shutdown();
    }

    private void BrowseBackupPath_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = "백업 폴더 선택",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
                ViewModel.BackupPath = dialog.FolderName;
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    private async void BrowseRestoreFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "복원할 백업 파일 선택",
                Filter = "TesQ 백업 파일 (*.zip)|*.zip",
                InitialDirectory = string.IsNullOrWhiteSpace(ViewModel.BackupPath)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    : ViewModel.BackupPath
            };

            if (dialog.ShowDialog() == true)
                await ViewModel.LoadRestoreFileAsync(dialog.FileName);
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    private async void ExecuteRestore_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = TesQMessageBox.Show(
                "선택한 항목이 백업 데이터로 교체됩니다.\n이 작업은 되돌릴 수 없습니다. 계속하시겠습니까?",
                "복원 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including dismissing the box, returns without restoring.
            if (result != MessageBoxResult.Yes)
                return;

            await ViewModel.ExecuteRestoreAsync();
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        try
        {
            // IsCapturing 중일 때만 조합 캡처
            if (!ViewModel.IsCapturing) { base.OnKeyDown(e); return; }

            if (e.Key == Key.Escape) { ViewModel.CancelCapture(); e.Handled = true; return; }
            // A modifier pressed alone is swallowed so capture waits for a real key; with Alt
            // held, WPF reports Key.System and puts the actual key in SystemKey, so Alt+F is
            // checked as F.
            if ((e.Key == Key.System ? e.SystemKey : e.Key) is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift
                      or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt) { e.Handled = true; return; }

            var key     = e.Key == Key.System ? e.SystemKey : e.Key;
            // GetAsyncKeyState sets the high bit 0x8000 while the key is down, so either Win key
            // counts.
            var winDown = (Win32Static.GetAsyncKeyState(Win32Static.VK_LWIN) & 0x8000) != 0
                       || (Win32Static.GetAsyncKeyState(Win32Static.VK_RWIN) & 0x8000) != 0;
            // Bit values as RegisterHotKey takes them: Alt 1, Ctrl 2, Shift 4, Win 8. For example,
            // Ctrl+Shift gives 6.
            var mod = 0;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))     mod |= Win32Static.MOD_ALT;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) mod |= Win32Static.MOD_CONTROL;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))   mod |= Win32Static.MOD_SHIFT;
            if (winDown)                                          mod |= Win32Static.MOD_WIN;

            // A key with no modifier is swallowed without being applied, so a bare key never
            // becomes the shortcut.
            if (mod == 0) { e.Handled = true; return; }

            // The WPF key becomes a Win32 virtual-key code, so Ctrl+Shift+Q reaches
            // ApplyCapturedKey as mod 6 and vk 0x51.
            var vk = KeyInterop.VirtualKeyFromKey(key);
            ViewModel.ApplyCapturedKey(mod, vk);
            e.Handled = true;
        }
        catch (Exception ex) { ex.Ignore(); }
    }
}
