using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TesQ.Core.Data;
using TesQ.UI.ViewModels;

namespace TesQ.UI;

/// <summary>
/// 각 View를 렌더링하여 PNG로 저장하는 유틸리티 서비스.
/// </summary>
public static class ViewCaptureService
{
    /// <summary>
    /// 모든 뷰를 PNG로 저장합니다.
    /// </summary>
    public static void CaptureAll(string outputDir)
    {
        // Windows are captured per theme, and the log is written only at the end. An exception
        // outside the per-window catches propagates, and then no log file is written.
        Directory.CreateDirectory(outputDir);

        var log = new List<string>();

        foreach (string theme in new[] { "Dark", "White" })
        {
            // Applied before any window of this theme is created.
            App.ApplyTheme(theme);
            log.Add($"── Theme: {theme} ──");

            // DashboardWindow는 WindowManager.SetInstance로 등록하여
            // 모달 창(AlarmListWindow 등)이 Owner를 정상 연결하도록 함
            var dashboard = new DashboardWindow();
            WindowManager.SetInstance(dashboard);
            dashboard.WindowStartupLocation = WindowStartupLocation.Manual;
            // Shown at -9999 without a taskbar entry, so it renders without appearing on screen.
            dashboard.Left = -9999;
            dashboard.Top = -9999;
            dashboard.ShowInTaskbar = false;
            dashboard.Show();
            // An empty Invoke at Render priority lets pending layout and render work finish, so
            // ActualWidth and ActualHeight are set before capture.
            dashboard.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            CaptureWindow(dashboard, Path.Combine(outputDir, $"DashboardWindow_{theme}.png"), log);
            CaptureModal(() => new HistoryWindow(), dashboard, $"HistoryWindow_{theme}", outputDir, log);
            CaptureModal(() => new SettingsWindow(), dashboard, $"SettingsWindow_{theme}", outputDir, log);
            CaptureModal(() => new AnalyticsWindow(AnalyticsSection.Stats), dashboard, $"AnalyticsWindow_Stats_{theme}", outputDir, log);
            CaptureModal(() => new AnalyticsWindow(AnalyticsSection.FocusLog), dashboard, $"AnalyticsWindow_FocusLog_{theme}", outputDir, log);
            CaptureModal(() => new AlarmListWindow(), dashboard, $"AlarmListWindow_{theme}", outputDir, log);
            CaptureModal(() => new AllTasksWindow(), dashboard, $"AllTasksWindow_{theme}", outputDir, log);
            CaptureModal(() => new WorkspaceWindow(), dashboard, $"WorkspaceWindow_{theme}", outputDir, log);
            // conceptTab: true is saved as "Concept", and false as "Command".
            CaptureModal(() => { var w = new HelpWindow(); w.SelectTab(conceptTab: true); return w; }, dashboard, $"HelpWindow_Concept_{theme}", outputDir, log);
            CaptureModal(() => { var w = new HelpWindow(); w.SelectTab(conceptTab: false); return w; }, dashboard, $"HelpWindow_Command_{theme}", outputDir, log);
            // The overlay is captured without an owner.
            CaptureModal(() => new FocusOverlayWindow(), null, $"FocusOverlayWindow_{theme}", outputDir, log);

            // TaskDetailWindow: 실제 작업이 있으면 첫 번째 작업으로 캡처
            try
            {
                TesQ.Core.Entities.TaskNode? task;
                using (var context = new AppDbContext())
                {
                    // Prefers a task with a parent and falls back to any task.
                    task = context.Tasks.FirstOrDefault(t => t.ParentId != null)
                        ?? context.Tasks.FirstOrDefault();

                    if (task != null)
                    {
                        CaptureModal(() => new TaskDetailWindow(task.Title, task.Id), dashboard,
                            $"TaskDetailWindow_{theme}", outputDir, log);
                    }
                    else
                    {
                        log.Add($"[SKIP] TaskDetailWindow_{theme}: DB에 작업 없음");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Add($"[ERROR] TaskDetailWindow_{theme}: {ex.Message}");
            }

            // Hidden, not closed. The next theme creates and registers a new dashboard.
            dashboard.Hide();
        }

        File.WriteAllLines(Path.Combine(outputDir, "_capture_log.txt"), log);
    }

    /// <summary>
    /// 모달 창을 화면 밖에 Show로 표시 후 캡처 → 닫기.
    /// </summary>
    private static void CaptureModal(Func<Window> factory, Window? owner, string name,
        string outputDir, List<string> log)
    {
        Window? window = null;
        try
        {
            window = factory();
            // The owner is set before Show. WPF rejects an owner change once the window is shown.
            if (owner != null) { window.Owner = owner; }
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -9999;
            window.Top = -9999;
            window.ShowInTaskbar = false;
            window.Show();
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            CaptureWindow(window, Path.Combine(outputDir, $"{name}.png"), log);
            window.Close();
            log.Add($"[OK] {name}");
        }
        catch (Exception ex)
        {
            // A window shown before the failure is closed too, so it doesn't stay open off screen.
            window?.Close();
            log.Add($"[ERROR] {name}: {ex.Message}");
        }
    }

    // ─── 내부 ─────────────────────────────────────────────────────────

    /// <summary>
    /// 창 내부 루트 요소를 실제 렌더 크기(ActualWidth/Height)로 PNG 저장.
    /// 창 외곽 그림자·DWM 프레임 없이 순수 UI만 저장됩니다.
    /// </summary>
    private static void CaptureWindow(Window window, string filePath, List<string> log)
    {
        // 창 내부 루트 요소 (BaseModalWindow는 Border, DashboardWindow는 Grid)
        if (window.Content is not FrameworkElement content)
        {
            log.Add($"[SKIP] {Path.GetFileNameWithoutExtension(filePath)}: Content is null");
            return;
        }

        // DPI 스케일 계산
        var dpi = VisualTreeHelper.GetDpi(window);
        // DIPs times the scale give pixels, truncated. For example, 400 × 1.5 = 600.
        int pixW = (int)(content.ActualWidth  * dpi.DpiScaleX);
        int pixH = (int)(content.ActualHeight * dpi.DpiScaleY);

        // Zero size means the content never laid out or is collapsed. RenderTargetBitmap needs
        // positive dimensions.
        if (pixW <= 0 || pixH <= 0)
        {
            log.Add($"[SKIP] {Path.GetFileNameWithoutExtension(filePath)}: size {pixW}x{pixH}");
            return;
        }

        // Using the window's DPI makes Render scale DIP coordinates to the pixel size computed
        // above.
        var bitmap = new RenderTargetBitmap(pixW, pixH,
            dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);

        // 배경색을 먼저 칠해 투명 배경 방지 (루트 요소가 비투명이면 중복 칠해도 무방)
        if (window.Background is { } bg)
        {
            var bgVisual = new DrawingVisual();
            using (var dc = bgVisual.RenderOpen())
            {
                // The rectangle is in DIPs, so the pixel size is divided back. For example, 600 /
                // 1.5 = 400.
                dc.DrawRectangle(bg, null,
                    new Rect(0, 0, pixW / dpi.DpiScaleX, pixH / dpi.DpiScaleY));
            }
            bitmap.Render(bgVisual);
        }

        // 창 내부 루트 요소만 렌더링 (DWM 그림자 영역 제외)
        bitmap.Render(content);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // FileMode.Create overwrites an earlier capture with the same name.
        using var fs = new FileStream(filePath, FileMode.Create);
        encoder.Save(fs);
    }
}
