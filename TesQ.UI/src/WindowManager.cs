/*
 * Holds the single dashboard window and the focus overlay, and routes each request to show, hide
 * or open another window through them. SetInstance must be called first; until then, most methods
 * return without doing anything. Secondary windows open modally with the dashboard as owner, and
 * several refresh the dashboard queue after they close. ReinitializeCurrentWorkspace and
 * SwitchWorkspace rebuild the data layer: each initializes the schema, creates a new QueueManager,
 * registers it with ServiceLocator, clears the undo history and hands the queue to the dashboard
 * view model.
 */
using System.Windows;
using System.Windows.Interop;
using TesQ.Core.Services;
using TesQ.UI.ViewModels;
using TesQ.UI.Infrastructure;
using TesQ;
using System.IO;

namespace TesQ.UI;

/// <summary>
/// 전역 창 인스턴스 관리 — 대시보드 싱글톤화 등
/// </summary>
public static class WindowManager
{
    private static DashboardWindow? _instance;
    private static FocusOverlayWindow? _overlay;

    public static void SetInstance(DashboardWindow dashboard)
    {
        _instance = dashboard;
    }

    public static void ToggleDashboard()
    {
        if (_instance is null) return;
        if (_instance.IsVisible)
            _instance.Hide();
        else
        {
            // The queue is refreshed before showing, so a dashboard that was hidden does not
            // appear with stale data.
            _instance.RefreshQueue();
            _instance.Show();
            _instance.Activate();
        }
    }

    public static void RefreshIfOpen() { if (_instance?.IsVisible == true) _instance.RefreshQueue(); }

    /// <summary>포커스 오버레이 토글</summary>
    public static void ToggleOverlay()
    {
        // IsLoaded is false once the overlay has closed, and a closed WPF window cannot be shown
        // again, so a new one is created.
        if (_overlay is null || !_overlay.IsLoaded)
        {
            _overlay = new FocusOverlayWindow();
            _overlay.RefreshOverlay();
            _overlay.Show();
            return;
        }

        if (_overlay.IsVisible)
            _overlay.Hide();
        else
        {
            _overlay.RefreshOverlay();
            _overlay.Show();
            _overlay.Activate();
        }
    }

    /// <summary>
    /// Clears the reference so that the next ToggleOverlay creates a new overlay.
    /// </summary>
    internal static void OnOverlayClosed()
    {
        _overlay = null;
    }

    /// <summary>대시보드 표시 (포커스)</summary>
    public static void ShowDashboard()
    {
        if (_instance is null) return;
        // Refreshed only when hidden; a dashboard that is already visible is just brought to the
        // front.
        if (!_instance.IsVisible)
            _instance.RefreshQueue();
        _instance.Show();
        _instance.Activate();
    }

    public static void OpenHistory()
    {
        if (_instance is null) return;
        var w = new HistoryWindow { Owner = _instance };
        // ShowDialog blocks until the history window closes, so the refresh that follows sees its
        // changes.
        w.ShowDialog();
        _instance.RefreshQueue();
    }

    public static void OpenAnalytics(AnalyticsSection section = AnalyticsSection.Stats)
    {
        if (_instance is null) return;
        var w = new AnalyticsWindow(section) { Owner = _instance };
        w.ShowDialog();
    }

    public static void OpenSettings()
    {
        if (_instance is null) return;
        var w = new SettingsWindow { Owner = _instance };
        w.ShowDialog();
    }

    public static void OpenTaskDetail(string taskTitle, Guid taskId)
    {
        if (_instance is null) return;
        var w = new TaskDetailWindow(taskTitle, taskId) { Owner = _instance };
        w.ShowDialog();
        _instance.RefreshQueue();
    }

    /// <summary>수동 복구 보관함 창 열기</summary>
    public static void OpenNodeStorage(string nodeTitle, Guid nodeId)
    {
        if (_instance is null) return;
        // Opens the same TaskDetailWindow as OpenTaskDetail but does not refresh the queue
        // afterwards.
        var w = new TaskDetailWindow(nodeTitle, nodeId) { Owner = _instance };
        w.ShowDialog();
    }

    /// <summary>사용자 가이드 창 열기</summary>
    public static void OpenHelp()
    {
        if (_instance is null) return;
        var w = new HelpWindow { Owner = _instance };
        w.ShowDialog();
    }

    /// <summary>알람 관리창 열기</summary>
    public static void OpenAlarmList()
    {
        if (_instance is null) return;
        var w = new AlarmListWindow { Owner = _instance };
        w.ShowDialog();
    }

    /// <summary>5초 만족도 조사 창 열기</summary>
    public static void OpenSurvey()
    {
        if (_instance is null) return;
        var w = new SurveyWindow { Owner = _instance };
        w.ShowDialog();
    }

    /// <summary>전체 세션 목록 창 열기</summary>
    public static void OpenAllTasks()
    {
        if (_instance is null) return;
        var w = new AllTasksWindow { Owner = _instance };
        w.ShowDialog();
        _instance.RefreshQueue();
    }

    /// <summary>전역 핫키를 다시 등록. 설정 변경 후 호출.</summary>
    public static void RequestHotKeyReload() => _instance?.ReloadHotKeys();

    public static void ReinitializeCurrentWorkspace()
    {
        if (_instance is null) return;
        // The schema is initialized on the current path before a QueueManager is created over it,
        // and sequences are normalized before the queue is shared through ServiceLocator.
        Core.Data.AppDbContext.InitializeSchema(Core.Data.AppDbContext.CurrentDbPath);
        var newQueue = new Core.Services.QueueManager();
        newQueue.NormalizeSequences();
        Core.Services.ServiceLocator.Initialize(newQueue);
        ServiceLocator.Undo?.Clear();
        _instance.ViewModel.ReplaceQueue(newQueue);
        _instance.RefreshQueue();
        // The overlay receives the new queue even while hidden, but it is redrawn only when
        // visible.
        _overlay?.ViewModel.ReplaceQueue(newQueue);
        if (_overlay?.IsVisible == true)
        {
            _overlay!.RefreshOverlay();
        }
    }

    /// <summary>워크스페이스 전환·관리 창 열기</summary>
    public static void OpenWorkspace()
    {
        if (_instance is null) return;
        var w = new WorkspaceWindow { Owner = _instance };
        w.ShowDialog();
        // A rename in the window shows on the dashboard.
        _instance.ViewModel.CurrentWorkspaceName = Core.Workspaces.WorkspaceService.Load().Active.Name;
        _instance.RefreshQueue();
    }

    /// <summary>지정 워크스페이스로 전환 — 대시보드 유지, 나머지 창 닫기</summary>
    public static void SwitchWorkspace(Core.Workspaces.WorkspaceInfo ws)
    {
        if (_instance is null) return;

        // 세션 종료 + 포커스 로그 저장
        try
        {
            // The focus session is ended before anything is switched, and any failure is
            // swallowed, so the switch always goes on.
            ServiceLocator.Queue?.EndCurrentFocusSession("WorkspaceSwitched", App.IdleDetector.EndSession());
        }
        catch { }

        // 대시보드 외 모든 열린 창 닫기
        foreach (var win in Application.Current.Windows.OfType<Window>().ToList())
        {
            // The window collection is copied with ToList first, because Close changes
            // Application.Current.Windows during the loop.
            if (win is DashboardWindow) continue;
            win.Close();
        }

        // DB 전환
        Core.Data.AppDbContext.CurrentDbPath = ws.ConnectionKey;
        Core.Data.AppDbContext.CurrentDbDirectory = Path.GetDirectoryName(ws.ConnectionKey);
        // Makes sure the folder of ConnectionKey exists before the schema is initialized there.
        Directory.CreateDirectory(Core.Data.AppDbContext.CurrentDbDirectory!);
        Core.Data.AppDbContext.InitializeSchema(ws.ConnectionKey);

        var newQueue = new Core.Services.QueueManager();
        newQueue.NormalizeSequences();
        Core.Services.ServiceLocator.Initialize(newQueue);
        ServiceLocator.Undo?.Clear();

        // 활성 워크스페이스 영속
        var (workspaces, _) = Core.Workspaces.WorkspaceService.Load();
        // Loads the workspace list and marks ws as active, so the choice persists.
        Core.Workspaces.WorkspaceService.SetActive(workspaces, ws.Id);

        // 대시보드 뷰모델 교체
        _instance.ViewModel.ReplaceQueue(newQueue);
        // The name is taken straight from ws, without reloading the workspace list.
        _instance.ViewModel.CurrentWorkspaceName = ws.Name;
        _instance.RefreshQueue();
    }
}
