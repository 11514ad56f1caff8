/*
 * Code-behind for the main dashboard window. It builds the view model over the shared queue and
 * routes events from the quick input, the view model and the undo service into one footer toast,
 * which can carry an undo button. Once the native handle exists, it hooks the window's message
 * loop to handle a global hotkey, a tray icon with its popup menu, and an activation message.
 * Cards in the L1, L2 and L3 lanes are selected by click, renamed inline, and given a right-click
 * menu; lane scroll viewers get drag and wheel horizontal scrolling with edge fade overlays. Edits
 * and selections go through the view model or the queue service, followed by RefreshContext on the
 * quick input. Closing ends the focus session, stops alarms and removes the hotkey and tray icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TesQ.Core.Entities;
using TesQ.Core.Services;
using TesQ.Core.Settings;
using TesQ.Core.Workspaces;
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;

namespace TesQ.UI
{
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Identifier passed together with the window handle when adding and removing the tray
        /// icon; OnSourceInitialized and OnClosed must use the same value for the removal to match.
        /// </summary>
        private const int TrayIconId = 1;
        /// <summary>
        /// Created and started in OnSourceInitialized, then stopped and disposed in OnClosed; it
        /// stays null until the native window handle exists.
        /// </summary>
        private AlarmService? _alarmService;
        /// <summary>
        /// Storyboard of the toast currently on screen. It is kept so that a newer toast or an undo
        /// click can stop it; Stop(this) only works because Begin is called with isControllable set
        /// to true.
        /// </summary>
        private Storyboard? _flashStoryboard;
        /// <summary>
        /// Undo callback of the visible toast. FlashFooter sets it, and it is cleared when the
        /// toast storyboard completes or when the undo button takes it, so a click cannot run an
        /// action left over from an earlier toast.
        /// </summary>
        private Action? _pendingUndoAction;

        // 레인 드래그 스크롤 상태
        private ScrollViewer? _dragSv;
        /// <summary>
        /// Pointer position relative to the scroll viewer at mouse down; every later dx is measured
        /// from this point.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Horizontal offset at mouse down. Drag scrolling sets the offset to this value minus the
        /// total dx rather than adding up per-move deltas, so rounding cannot drift.
        /// </summary>
        private double _dragScrollStart;
        /// <summary>
        /// Turns true only after the pointer has moved more than DragThreshold; until then the
        /// press still behaves as a normal click on a card.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Horizontal movement, in device-independent units, needed before a press becomes a drag.
        /// For example, a 4-unit wobble stays a click, while a 6-unit move starts scrolling.
        /// </summary>
        private const double DragThreshold = 5;

        public DashboardViewModel ViewModel { get; }
        /// <summary>
        /// Icon handle returned by CreateTrayIconHandle; this window owns it and destroys it in
        /// OnClosed.
        /// </summary>
        private IntPtr _trayIconHandle = IntPtr.Zero;

        public DashboardWindow()
        {
            InitializeComponent();
            // The view model is created before it is assigned as DataContext, so bindings resolve
            // against a live instance from the first layout.
            ViewModel = new DashboardViewModel(ServiceLocator.Queue);
            DataContext = ViewModel;
            WindowManager.SetInstance(this);
            // Executed quick-input commands refresh the context and may show the add-with-undo
            // toast (see OnCommandExecuted). Alarm status messages show as Success toasts, and
            // view-model status messages show as Error toasts.
            QuickInput.CommandExecuted += OnCommandExecuted;
            QuickInput.AlarmStatusRaised += msg => FlashFooter(msg, FlashType.Success);
            ViewModel.StatusFlash += msg => FlashFooter(msg, FlashType.Error);

            // UndoFlash: 삭제/초기화 시 0.8초 유예 중 되돌리기 토스트
            // 삭제와 완료 되돌리기 모두 undoBtn 표시 (CommandFeedback과 혼동)
            ViewModel.UndoFlash += msg => FlashFooter(msg, FlashType.Undo, () => ExecuteUndo());

            // UndoService.UndoExecuted 이벤트 구독 (OverlayWindow와 중복, 대시보드에서도 처리)
            if (ServiceLocator.Undo != null)
            {
                // After any undo, the lanes and the quick-input context are reloaded and an Info
                // toast is shown. Because each FlashFooter call replaces the current toast, this
                // also removes any Undo toast and its button.
                ServiceLocator.Undo.UndoExecuted += (_, _) =>
                {
                    RefreshQueue();
                    FlashFooter("↩ 되돌렸습니다", FlashType.Info);
                };
            }

            // 저장된 workspace 이름을 초기값으로 설정 (ViewModel 기본값 "Alpha" 덮어씀)
            var (_, wsInfo) = WorkspaceService.Load();
            // The saved workspace name is applied before the first RefreshAll, so the first render
            // already shows it.
            ViewModel.CurrentWorkspaceName = wsInfo.Name;
            // Same order as RefreshQueue: view-model data is reloaded first, then the quick-input
            // context.
            ViewModel.RefreshAll();
            QuickInput.RefreshContext();
        }

        /// <summary>
        /// 하단 풋터 토스트 메시지 표시 — opacity + translateY 애니메이션.
        /// 타입에 따라 색상 변경: Success(초록), Warning(노랑), Error(빨강), Undo(파랑), Info(기본).
        /// undoAction이 있으면 되돌리기 버튼 표시 + 클릭 시 실행.
        /// </summary>
        private void FlashFooter(string msg, FlashType type = FlashType.Info, Action? undoAction = null)
        {
            // Each call replaces the toast that is showing. The old storyboard is stopped and its
            // undo action is overwritten, so only the newest toast's undo can run. Timing: the
            // slide-in (200 ms) and fade-in (150 ms) start at 0; the 400 ms fade-out starts after
            // holdSeconds. An Undo toast therefore disappears at 4.4 s and any other type at 2.4
            // s, when Completed collapses it.
            try
            {
                // 이전 애니메이션 중단
                _flashStoryboard?.Stop(this);
                _flashStoryboard = null;
                _pendingUndoAction = undoAction;

                // 타입에 따른 색상 설정
                var (textKey, bgKey) = type switch
                {
                    FlashType.Success => ("Brush.Flash.Success.Text", "Brush.Flash.Success.Bg"),
                    FlashType.Warning => ("Brush.Flash.Warning.Text", "Brush.Flash.Warning.Bg"),
                    FlashType.Error => ("Brush.Flash.Error.Text", "Brush.Flash.Error.Bg"),
                    FlashType.Undo => ("Brush.Flash.Undo.Text", "Brush.Flash.Undo.Bg"),
                    _ => ("Brush.Flash.Info.Text", "Brush.Flash.Info.Bg")
                };
                // FindResource throws if a brush key is missing; that throw lands in the catch
                // below, and the toast is not shown.
                FlashToastText.Foreground = (System.Windows.Media.Brush)FindResource(textKey);
                FlashToast.Background = (System.Windows.Media.Brush)FindResource(bgKey);

                FlashToastText.Text = msg;

                // 되돌리기 버튼: undoAction이 있으면 표시 + 토스트 자체를 hit-test 가능하게
                if (undoAction != null)
                {
                    FlashUndoButton.Content = "되돌리기";
                    FlashUndoButton.Visibility = Visibility.Visible;
                    // Hit testing is switched on only when an undo action exists, so the button
                    // can be clicked. Otherwise clicks fall through the toast to the controls
                    // underneath.
                    FlashToast.IsHitTestVisible = true;
                }
                else
                {
                    FlashUndoButton.Visibility = Visibility.Collapsed;
                    FlashToast.IsHitTestVisible = false;  // click-through
                }

                FlashToast.Visibility = Visibility.Visible;
                // The start values match the animations' From values (opacity 0, offset 20), so
                // nothing flashes at full opacity before the storyboard takes over.
                FlashToast.Opacity = 0;
                FlashToastTranslate.Y = 20; // translateY 시작

                // easing: CubicEase EaseOut — translateY 200ms + opacity 150ms
                var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
                // Slide-in from 20 units down to 0; with EaseOut most of the movement happens
                // early in the 200 ms.
                var slideAnim = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = easing };
                var showAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = easing };

                // 되돌리기 가능 타입은 4초 유지 + 점진 페이드, 일반은 2초
                var holdSeconds = type == FlashType.Undo ? 4 : 2;
                var fadeEase = new QuadraticEase { EasingMode = EasingMode.EaseIn };
                // Both this animation and showAnim target Opacity in the same storyboard. showAnim
                // finishes at 150 ms and this one starts at 2 s or 4 s, so they never overlap, and
                // opacity holds at 1 in between.
                var hideAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400))
                {
                    BeginTime = TimeSpan.FromSeconds(holdSeconds),
                    EasingFunction = fadeEase
                };

                var storyboard = new Storyboard();
                Storyboard.SetTarget(slideAnim, FlashToast);
                // The path reaches Y through the toast's RenderTransform when Begin runs. That
                // transform must have a Y property, or Begin throws into the catch.
                Storyboard.SetTargetProperty(slideAnim, new PropertyPath("RenderTransform.Y"));
                storyboard.Children.Add(slideAnim);

                Storyboard.SetTarget(showAnim, FlashToast);
                Storyboard.SetTargetProperty(showAnim, new PropertyPath(OpacityProperty));
                storyboard.Children.Add(showAnim);

                Storyboard.SetTarget(hideAnim, FlashToast);
                Storyboard.SetTargetProperty(hideAnim, new PropertyPath(OpacityProperty));
                storyboard.Children.Add(hideAnim);

                // Completed fires only after the fade-out finishes playing. It collapses the toast
                // and clears both fields, so no undo action outlives its toast.
                storyboard.Completed += (_, _) =>
                {
                    FlashToast.Visibility = Visibility.Collapsed;
                    _flashStoryboard = null;
                    _pendingUndoAction = null;
                };

                _flashStoryboard = storyboard;
                // isControllable true with this window as the containing object is what allows the
                // later Stop(this) calls to halt the storyboard.
                storyboard.Begin(this, isControllable: true);
            }
            catch (Exception ex)
            {
                ex.Ignore(); // UI 안전망: 토스트 실패는 silent
            }
        }

        /// <summary>되돌리기 버튼 클릭 시 펜딩 액션 실행.</summary>
        private void FlashUndoButton_Click(object sender, RoutedEventArgs e)
        {
            // The toast is stopped and hidden before the action runs. The pending action is copied
            // and cleared before it is invoked, so it runs at most once. A toast that the action
            // itself triggers, such as the UndoExecuted Info toast, sets its own pending state
            // afterwards, and that state is not wiped here.
            try
            {
                _flashStoryboard?.Stop(this);
                _flashStoryboard = null;
                FlashToast.Visibility = Visibility.Collapsed;
                FlashToast.IsHitTestVisible = false;
                FlashUndoButton.Visibility = Visibility.Collapsed;

                var action = _pendingUndoAction;
                _pendingUndoAction = null;
                action?.Invoke();
            }
            catch (Exception ex)
            {
                ex.Ignore();
            }
        }

        /// <summary>되돌리기 실행 (PendingDeleteGetter로 삭제 취소 등).</summary>
        private void ExecuteUndo()
        {
            try
            {
                // Does nothing when no undo service is registered or nothing can be undone. The
                // lane refresh and Info toast after an undo come from the UndoExecuted handler
                // wired in the constructor, not from this method.
                var undoSvc = ServiceLocator.Undo;
                if (undoSvc == null || !undoSvc.CanUndo) return;
                undoSvc.ExecuteUndo();
            }
            catch (Exception ex)
            {
                ex.Ignore();
            }
        }

        /// <summary>
        /// 명령 실행 콜백.
        /// 추가 명령 시 되돌리기 메시지 표시 — RecentQueue 마지막 시간 비교 대신 이벤트 기반.
        /// </summary>
        private void OnCommandExecuted(object? _)
        {
            // 큐 상태 갱신
            try { QuickInput.RefreshContext(); }
            catch (Exception ex) { ex.Ignore(); }

            // 되돌리기 메시지: UndoService.PeekUndo가 Add이고 최근 2초 내 등록된 경우만
            try
            {
                // Only a fresh add triggers the toast. For example, an AddTask entry stamped 1.2 s
                // ago shows "+ ... 추가"; one stamped 3 s ago, or an entry of any other action type,
                // shows nothing. The comparison uses DateTime.Now, so ExecutedAt must be local
                // time for the 2-second window to hold.
                var undo = ServiceLocator.Undo?.PeekUndo;
                if (undo != null && undo.Action == UndoActionType.AddTask
                    && (DateTime.Now - undo.ExecutedAt).TotalSeconds < 2)
                {
                    // The button's callback goes through ExecuteUndo, which acts on whichever
                    // entry is on top of the undo stack at click time, not on the captured undo
                    // object.
                    FlashFooter($"+ \"{undo.Description}\" 추가", FlashType.Undo, () => ExecuteUndo());
                }
            }
            catch (Exception ex) { ex.Ignore(); }
        }

        /// <summary>
        /// Runs once the Win32 handle exists. Everything in this method needs that handle, which is
        /// why it is not done in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            try
            {
                base.OnSourceInitialized(e);
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                HwndSource source = HwndSource.FromHwnd(hwnd);
                // The hook sees every message sent to this window; HwndHook picks out the hotkey,
                // activation and tray-icon callback messages.
                source.AddHook(new HwndSourceHook(HwndHook));

                Win32Static.ApplyRoundedCorners(hwnd);
                // Registers the dashboard hotkey against this window's handle, so WM_HOTKEY
                // arrives through the hook added above.
                ReloadHotKeys();

                _trayIconHandle = CreateTrayIconHandle();
                // The tray icon sends its mouse callbacks to this handle, and HwndHook handles
                // them as WM_TRAYICON.
                Win32Static.AddTrayIcon(hwnd, TrayIconId, _trayIconHandle, "TesQ");

                // 알람 서비스 시작
                _alarmService = new AlarmService();
                _alarmService.Start();

                if (SettingsService.Load().ShowOverlayOnStartup)
                {
                    // When the overlay should appear at startup, it is toggled on and the
                    // dashboard is hidden. Hide is queued on the dispatcher rather than called
                    // directly, so it runs after the current show sequence finishes.
                    WindowManager.ToggleOverlay();
                    Dispatcher.BeginInvoke(new Action(Hide));
                }

                // 새 버전 안내 (fire-and-forget, throttle 24h)
                _ = Infrastructure.UpdateNotificationService.CheckAndShowAsync();
            }
            catch (Exception ex)
            {
                ex.Handling();
            }
        }

        /// <summary>
        /// Public so the hotkey can be re-applied after a settings change. The id is always
        /// unregistered first, so repeated calls leave at most one registration for this handle,
        /// and a disabled hotkey leaves none.
        /// </summary>
        public void ReloadHotKeys()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;

                Win32Static.UnregisterHotKey(hwnd, HotKeyConst.HOTKEY_ID_OpenDashboard);

                var settings = SettingsService.Load();
                if (settings.DashboardHotKey.IsEnabled)
                {
                    Win32Static.RegisterHotKey(hwnd, HotKeyConst.HOTKEY_ID_OpenDashboard,
                        settings.DashboardHotKey.Modifiers, settings.DashboardHotKey.VirtualKey);
                }
            }
            catch (Exception ex)
            {
                ex.Handling();
            }
        }

        /// <summary>
        /// Always returns IntPtr.Zero. The handled flag alone tells WPF whether this message still
        /// needs further processing.
        /// </summary>
        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == Win32Static.WM_HOTKEY)
                {
                    // HWND_BROADCAST 스팸 없음 — WindowManager.SendToMainProcess() 제거됨.
                    // Pairing: WindowManager.ToggleDashboard 의 IsVisible 분기와 동일하게 유지해야 함.
                    // OverlayWindow.HwndHook은 자기 창만 받으므로 IsVisible 체크 불필요.
                    if (wParam.ToInt32() == HotKeyConst.HOTKEY_ID_OpenDashboard)
                    {
                        // Toggle behavior: a visible dashboard is hidden; otherwise it is shown,
                        // restored, activated and focused through BringToFront.
                        if (IsVisible)
                            Hide();
                        else
                            BringToFront();
                    }
                    // Set for every WM_HOTKEY, including ids other than the dashboard's, so no
                    // later handler processes them.
                    handled = true;
                }
                else if (App.ActivateMessage != 0 && msg == App.ActivateMessage)
                {
                    // HWND_BROADCAST 방식에서 중복 실행 감지 후 BringToFront로 교체
                    BringToFront();
                    // The activation message is only compared when it is non-zero, so an unset id
                    // cannot match a real message with value 0.
                    handled = true;
                }
                else if (msg == Win32Static.WM_TRAYICON) // WM_APP + 1: 트레이 아이콘 콜백
                {
                    // For the tray callback, the low 16 bits of lParam carry the mouse message.
                    // For example, an lParam of 0x00010202 masks to 0x0202.
                    int iconMessage = (int)(lParam.ToInt64() & 0xFFFF);

                    // Both a button release and a double click bring the window forward. A double
                    // click also delivers a release first, so BringToFront can run twice for one
                    // gesture.
                    if (iconMessage == Win32Static.WM_LBUTTONDBLCLK || iconMessage == Win32Static.WM_LBUTTONUP)
                    {
                        BringToFront();
                        handled = true;
                    }
                    else if (iconMessage == Win32Static.WM_RBUTTONUP)
                    {
                        // A right-button release opens the native popup menu at the cursor; other
                        // mouse messages leave handled unchanged.
                        ShowTrayContextMenu();
                        handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Handling();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// 트레이 아이콘 핸들 생성. TesQ.ico가 있으면 우선 사용, 없으면 "Q" 폴백 비트맵.
        /// 16x16 vs 32x32 의존성 감소 — 32x32 ICO도 16x16 픽셀 데이터로 디코딩 가능하므로
        ///             IntPtr.Zero(시스템 기본 아이콘)를 사용하지 않고 동일한 아이콘 경로를 reuse.
        /// </summary>
        private static IntPtr CreateTrayIconHandle()
        {
            // The icon file is looked up next to the application binaries, not in the working
            // directory.
            var iconPath = Path.Combine(AppContext.BaseDirectory, "TesQ.ico");
            if (File.Exists(iconPath))
            {
                // Requests the 16x16 image; Icon picks the closest size stored in the file.
                using var icon = new System.Drawing.Icon(iconPath, new System.Drawing.Size(16, 16));
                using var bmp = icon.ToBitmap();
                // GetHicon creates a separate icon handle that stays valid after the bitmap is
                // disposed. The caller owns that handle, and OnClosed destroys it with
                // DestroyIcon.
                return bmp.GetHicon();
            }

            using var fallback = new System.Drawing.Bitmap(16, 16);
            using var g = System.Drawing.Graphics.FromImage(fallback);
            using var font = new System.Drawing.Font("Arial", 9, System.Drawing.FontStyle.Bold);
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            // Fallback image: a filled blue square with a white bold "Q" drawn at (1, 0).
            g.Clear(System.Drawing.Color.FromArgb(0, 122, 204));
            g.DrawString("Q", font, brush, 1, 0);
            return fallback.GetHicon();
        }

        private void ShowTrayContextMenu()
        {
            try
            {
                // Menu command ids are 1 for dashboard, 3 for settings and 2 for exit; the
                // separator uses id zero. The switch below maps these ids back to actions.
                IntPtr hMenu = Win32Static.CreatePopupMenu();
                Win32Static.AppendMenuW(hMenu, Win32Static.MF_STRING, 1, "대시보드");
                Win32Static.AppendMenuW(hMenu, Win32Static.MF_STRING, 3, "설정");
                Win32Static.AppendMenuW(hMenu, Win32Static.MF_SEPARATOR, IntPtr.Zero, null);
                Win32Static.AppendMenuW(hMenu, Win32Static.MF_STRING, 2, "종료");

                Win32Static.POINT cursorPos;
                Win32Static.GetCursorPos(out cursorPos);

                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // The window is brought to the foreground before the menu is tracked, a Win32
                // requirement so that clicking elsewhere dismisses the menu.
                Win32Static.SetForegroundWindow(hwnd);

                // THREADID flag 대신 hwnd를 owner로 전달하여 WM_MENUOPEN/CLOSE가
                //          올바른 메시지 루프를 통해 발생하도록 함
                int cmd = Win32Static.TrackPopupMenu(
                    hMenu,
                    Win32Static.TPM_RETURNCMD | Win32Static.TPM_BOTTOMALIGN | Win32Static.TPM_RIGHTBUTTON,
                    cursorPos.X, cursorPos.Y, 0, hwnd, IntPtr.Zero);

                // With TPM_RETURNCMD, tracking blocks until the menu closes and returns the chosen
                // id, or 0 when dismissed, which matches no case. The menu is no longer needed
                // after that, so it is destroyed here.
                Win32Static.DestroyMenu(hMenu);

                // Each action is queued on the dispatcher, so it runs after this call, and the
                // hook that invoked it, have returned.
                switch (cmd)
                {
                    case 1:
                        Dispatcher.BeginInvoke(new Action(() => BringToFront()));
                        break;
                    case 2:
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Close runs before Shutdown so that OnClosed performs its cleanup of
                            // the focus session, alarms, hotkey and tray icon.
                            Close();
                            Application.Current.Shutdown();
                        }));
                        break;
                    case 3:
                        Dispatcher.BeginInvoke(new Action(() => WindowManager.OpenSettings()));
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.Handling();
            }
        }

        private void BringToFront()
        {
            try
            {
                // Data is refreshed before the window is shown so it never appears with stale
                // lanes. A minimized window is restored, then activated, and keyboard focus goes
                // to the quick input.
                RefreshQueue();
                if (!IsVisible)
                    Show();
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
                QuickInput.FocusInput();
            }
            catch (Exception ex)
            {
                ex.Handling();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // 앱 종료 시 진행 중인 Focus 세션을 종료. focus_sessions 테이블에 저장되지 않으면
                // 다음 실행 시 "미종료 세션" 진단 메시지로 거짓 경고가 표시됨.
                // pendingIdle 명시적 전달로 IdleDetector.IsIdle 영구 가드 버그 fix
                try
                {
                    // Each cleanup step sits in its own try, so a failure while ending the focus
                    // session or stopping alarms does not skip the hotkey and tray removal below.
                    ServiceLocator.Queue.EndCurrentFocusSession(
                        reason: "AppClosed",
                        idleSeconds: App.IdleDetector.EndSession());
                }
                catch { /* 종료 시 예외는 무시 */ }

                // AlarmService 정상 종료 (타이머 정지 + 알림 정리)
                try
                {
                    // The null-conditional calls cover a close that happens before
                    // OnSourceInitialized has created the service.
                    _alarmService?.Stop();
                    _alarmService?.Dispose();
                }
                catch { /* 종료 시 예외는 무시 */ }

                // The handle is still valid here, and the unregister and remove calls must use the
                // same handle and ids that registration used.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                Win32Static.UnregisterHotKey(hwnd, HotKeyConst.HOTKEY_ID_OpenDashboard);
                Win32Static.RemoveTrayIcon(hwnd, TrayIconId);

                // Zeroing the field after DestroyIcon ensures the handle is destroyed only once.
                if (_trayIconHandle != IntPtr.Zero)
                {
                    Win32Static.DestroyIcon(_trayIconHandle);
                    _trayIconHandle = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                ex.Ignore();
            }
            finally
            {
                // In finally, so the base Closed processing always runs even if cleanup throws.
                base.OnClosed(e);
            }
        }

        /// <summary>
        /// Reloads view-model data, then the quick-input context; it is called from the undo
        /// handler and from BringToFront.
        /// </summary>
        public void RefreshQueue()
        {
            ViewModel.RefreshAll();
            QuickInput.RefreshContext();
        }

        /// <summary>공통 우클릭 컨텍스트 메뉴: [세부사항]만 (퀵 명령어 지원으로 삭제/상태변경 중복 제거).</summary>
        private ContextMenu BuildMenu(params (string header, Action action)[] items)
        {
            // Each call builds a new ContextMenu; both styles come from resources, and
            // FindResource throws if either key is missing.
            var menu = new ContextMenu
            {
                Style = (Style)FindResource("MoreMenuStyle"),
                Placement = PlacementMode.Left
            };

            foreach (var (header, action) in items)
            {
                var item = new MenuItem
                {
                    Header = header,
                    Style = (Style)FindResource("MoreMenuItemStyle")
                };
                // Each lambda captures its own action from the deconstructed tuple, so every item
                // runs the action it was built with.
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }
            return menu;
        }

        // ─── L1 / L2 / L3 우클릭 핸들러 ──────────────────────────

        private void L1Card_RightClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Ignores right clicks whose sender is not an element bound to an L1CardItem.
                if (sender is not FrameworkElement fe || fe.DataContext is not L1CardItem item) return;
                var m = BuildMenu(
                    ("📁  세부사항", () => WindowManager.OpenNodeStorage(item.Title, item.Id)));
                // The menu is opened manually against the card, and Handled stops the right click
                // from reaching parent handlers.
                m.PlacementTarget = fe;
                m.IsOpen = true;
                e.Handled = true;
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L2Card_RightClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Same flow as L1: opens node storage for the bound L2 card.
                if (sender is not FrameworkElement fe || fe.DataContext is not L2CardItem item) return;
                var m = BuildMenu(
                    ("📁  세부사항", () => WindowManager.OpenNodeStorage(item.Title, item.Id)));
                m.PlacementTarget = fe;
                m.IsOpen = true;
                e.Handled = true;
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L3QueueCard_RightClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Unlike the L1 and L2 cards, a queued L3 card opens the task detail view rather
                // than node storage.
                if (sender is not FrameworkElement fe || fe.DataContext is not L3QueueItem item) return;
                var m = BuildMenu(
                    ("📁  세부사항", () => WindowManager.OpenTaskDetail(item.Title, item.Id)));
                m.PlacementTarget = fe;
                m.IsOpen = true;
                e.Handled = true;
            }
            catch (Exception ex) { ex.Handling(); }
        }

        // ─── L1 / L2 편집 핸들러 ──────────────────────────────────

        private void L1Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only double clicks start editing; the first click of the pair still reaches
                // L1Card_Click and selects the card.
                if (e.ClickCount != 2) return;
                if (sender is not FrameworkElement fe || fe.DataContext is not L1CardItem item) return;
                // All leading '#' characters are stripped for editing, and a commit adds back
                // exactly one. For example, "##Work" is edited as "Work" and saved as "#Work".
                item.EditTitle = item.Title.TrimStart('#');
                item.IsEditing = true;
                e.Handled = true;
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void LaneScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            // Preview events let the scroll viewer see the press before any card does. Only the
            // starting point is recorded here; the mouse is not captured until movement passes the
            // threshold.
            _dragSv = sv;
            _dragStart = e.GetPosition(sv);
            _dragScrollStart = sv.HorizontalOffset;
            _isDragging = false;
        }

        private void LaneScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragSv is null || e.LeftButton != MouseButtonState.Pressed) return;

            // Example: a press at X 100 followed by a move to X 130 gives dx 30, so the offset
            // becomes the start offset minus 30 and the content follows the pointer.
            double dx = e.GetPosition(_dragSv).X - _dragStart.X;
            if (!_isDragging && Math.Abs(dx) > DragThreshold)
            {
                _isDragging = true;
                // Capturing the mouse keeps the move events coming while the pointer is outside
                // the viewer.
                _dragSv.CaptureMouse();
            }

            if (_isDragging)
            {
                _dragSv.ScrollToHorizontalOffset(_dragScrollStart - dx);
                // Marking drag moves handled keeps them from reaching the cards underneath.
                e.Handled = true;
            }
        }

        private void LaneScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragSv is null) return;
            if (_isDragging)
            {
                // A release that ends a drag is marked handled so card handlers below do not treat
                // it as a click.
                e.Handled = true;
                _dragSv.ReleaseMouseCapture();
            }
            _dragSv = null;
            // Drag state is reset on every release, whether or not a drag happened.
            _isDragging = false;
        }

        private void LaneScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            // The vertical wheel scrolls horizontally. Delta is positive when rolling up, which
            // moves the content left; a standard 120-unit notch shifts the offset by 120 units.
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private static readonly Duration OverlayFadeDuration = new Duration(TimeSpan.FromMilliseconds(120));

        private static void SetOverlayOpacity(UIElement overlay, bool visible)
        {
            double target = visible ? 1.0 : 0.0;
            // Returns early when opacity is already within 0.001 of the target, so repeated scroll
            // events do not restart an identical animation.
            if (Math.Abs(overlay.Opacity - target) < 0.001) return;
            // No From value is given, so the fade starts from the current, possibly mid-animation,
            // opacity and reaches the target in 120 ms.
            overlay.BeginAnimation(OpacityProperty, new DoubleAnimation(target, OverlayFadeDuration));
        }

        private void L3ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Whenever the extent width changes, such as when items are added or removed, the view
            // jumps to the right end. The left fade overlay shows whenever content is scrolled
            // away from the start.
            if (e.ExtentWidthChange != 0)
                L3NonCurrentScrollViewer.ScrollToRightEnd();
            SetOverlayOpacity(L3LeftFadeOverlay, L3NonCurrentScrollViewer.HorizontalOffset > 0);
        }

        private void LaneScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender == L1ScrollViewer)
            {
                // The right overlay shows while more content lies to the right, and the left
                // overlay while some is hidden on the left. For example, with ScrollableWidth 300,
                // offset 0 shows only the right overlay and offset 300 only the left. When the
                // content fits, ScrollableWidth is 0 and both overlays hide.
                SetOverlayOpacity(L1FadeOverlay, L1ScrollViewer.HorizontalOffset < L1ScrollViewer.ScrollableWidth);
                SetOverlayOpacity(L1LeftFadeOverlay, L1ScrollViewer.HorizontalOffset > 0);
            }
            else if (sender == L2ScrollViewer)
            {
                SetOverlayOpacity(L2FadeOverlay, L2ScrollViewer.HorizontalOffset < L2ScrollViewer.ScrollableWidth);
                SetOverlayOpacity(L2LeftFadeOverlay, L2ScrollViewer.HorizontalOffset > 0);
            }
        }

        private void L1Card_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is not FrameworkElement fe || fe.DataContext is not L1CardItem item) return;
                // Clicks are ignored while the card is being edited, so clicking inside the title
                // box does not change the selection.
                if (item.IsEditing) return;
                ViewModel.SelectL1Command.Execute(item.Id);
                QuickInput.RefreshContext();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L1TitleBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // The box stays loaded but hidden until editing starts. Each time it becomes visible,
            // it takes focus and selects all its text.
            tb.IsVisibleChanged += (_, _) =>
            {
                if (tb.IsVisible) { tb.Focus(); tb.SelectAll(); }
            };
            // Routes pasted text through the space filter that also guards typed input.
            DataObject.AddPastingHandler(tb, TitleBox_Pasting);
        }

        private void L1TitleBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (sender is not TextBox tb || tb.DataContext is not L1CardItem item) return;
                if (e.Key == Key.Enter)
                {
                    CommitL1TitleEdit(item, tb.Text);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    CancelL1TitleEdit(item);
                    e.Handled = true;
                }
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L1TitleBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Leaving the box commits, just as Enter does.
                if (sender is TextBox tb && tb.DataContext is L1CardItem item)
                    CommitL1TitleEdit(item, tb.Text);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private static void CommitL1TitleEdit(L1CardItem item, string text)
        {
            // The IsEditing check makes commits idempotent. Enter commits and hides the box, and
            // the LostFocus that follows finds IsEditing false and does nothing.
            if (!item.IsEditing) return;
            item.IsEditing = false;
            var newName = text.Trim();
            // Empty or unchanged names are not saved. With the title "#Work", the text " Work "
            // trims to an equal name and triggers no update, while "Home" saves "#Home".
            if (!string.IsNullOrEmpty(newName) && "#" + newName != item.Title)
                ServiceLocator.Queue.UpdateTaskTitle(item.Id, "#" + newName);
        }

        private static void CancelL1TitleEdit(L1CardItem item)
            => item.IsEditing = false;

        private void L1StorageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // L1 레인에서 focused 노드 찾기
                var focused = ViewModel.L1Items.FirstOrDefault(x => x.IsFocused);
                // Acts on the focused L1 item; nothing happens when no item is focused.
                if (focused == null) return;
                WindowManager.OpenNodeStorage(focused.Title, focused.Id);
                // Lanes are reloaded once the storage call returns.
                ViewModel.RefreshAll();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        /// <summary>Memo 카드 접기/펼치기 — Border의 TextBlock.MaxHeight 토글.</summary>
        private const double MemoCollapsedHeight = 56; // 약 3줄
        private void ToggleMemoCollapse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not System.Windows.Controls.Button btn) return;
                // 버튼 → 부모 Border(Memo 카드) → 자식 TextBlock 탐색
                DependencyObject? cur = btn;
                System.Windows.Controls.Border? border = null;
                // Walks up from the button to the nearest Border ancestor, which is treated as the
                // memo card.
                while (cur != null)
                {
                    cur = System.Windows.Media.VisualTreeHelper.GetParent(cur);
                    if (cur is System.Windows.Controls.Border b) { border = b; break; }
                }
                if (border == null) return;
                // Border의 자식 TextBlock을 visual tree에서 찾음
                var tb = FindChild<System.Windows.Controls.TextBlock>(border);
                if (tb == null) return;

                // 토글: 펼침 = double.PositiveInfinity, 접기 = MemoCollapsedHeight
                if (double.IsInfinity(tb.MaxHeight))
                {
                    // An infinite MaxHeight, the default, counts as expanded, so the first click
                    // collapses the text to 56 units. The button text always names the action the
                    // next click performs.
                    tb.MaxHeight = MemoCollapsedHeight;
                    btn.Content = "펼치기";
                }
                else
                {
                    tb.MaxHeight = double.PositiveInfinity;
                    btn.Content = "접기";
                }
            }
            catch (Exception ex) { ex.Ignore(); }
        }

        /// <summary>Depth-first search of the visual tree for the first descendant of type T.</summary>
        private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Pre-order search: each child is checked before its descendants, and the whole
            // subtree of child 0 is searched before child 1. Returns null when nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                if (FindChild<T>(child) is T nested) return nested;
            }
            return null;
        }

        /// <summary>저장소 본문(Tag)을 클립보드로 복사.</summary>
        private void CopyStorageMemo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not System.Windows.FrameworkElement fe) return;
                // A Tag that is not a string becomes an empty string, and nothing is copied.
                string? content = fe.Tag as string ?? "";
                if (!string.IsNullOrEmpty(content))
                    Clipboard.SetText(content);
            }
            catch (Exception ex) { ex.Ignore(); }
        }

        // ─── L2 / L3 핸들러 ──────────────────────────────────

        private void L2Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Mirrors L1Card_MouseDown: a double click strips the leading '#' characters and
                // starts editing.
                if (e.ClickCount != 2) return;
                if (sender is not FrameworkElement fe || fe.DataContext is not L2CardItem item) return;
                item.EditTitle = item.Title.TrimStart('#');
                item.IsEditing = true;
                e.Handled = true;
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L2Card_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is not FrameworkElement fe || fe.DataContext is not L2CardItem item) return;
                // Clicks during editing are ignored; otherwise the view model selects the card and
                // the quick-input context follows.
                if (item.IsEditing) return;
                ViewModel.SelectL2Command.Execute(item.Id);
                QuickInput.RefreshContext();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L2TitleBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // Mirrors the L1 title box: focus and select all whenever the box becomes visible.
            tb.IsVisibleChanged += (_, _) =>
            {
                if (tb.IsVisible) { tb.Focus(); tb.SelectAll(); }
            };
            DataObject.AddPastingHandler(tb, TitleBox_Pasting);
        }

        private void L2TitleBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (sender is not TextBox tb || tb.DataContext is not L2CardItem item) return;
                if (e.Key == Key.Enter)
                {
                    CommitL2TitleEdit(item, tb.Text);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    CancelL2TitleEdit(item);
                    e.Handled = true;
                }
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L2TitleBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tb && tb.DataContext is L2CardItem item)
                    CommitL2TitleEdit(item, tb.Text);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private static void CommitL2TitleEdit(L2CardItem item, string text)
        {
            // Same rules as the L1 commit: idempotent, trimmed, one '#' prefix, and empty or
            // unchanged names skipped.
            if (!item.IsEditing) return;
            item.IsEditing = false;
            var newName = text.Trim();
            if (!string.IsNullOrEmpty(newName) && "#" + newName != item.Title)
                ServiceLocator.Queue.UpdateTaskTitle(item.Id, "#" + newName);
        }

        private static void CancelL2TitleEdit(L2CardItem item)
            => item.IsEditing = false;

        // ─── 제목 입력 공백 필터 ──────────────────────────────

        private void TitleBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text input containing a space is dropped, so spaces cannot be typed into these title
            // boxes.
            if (e.Text.Contains(' '))
                e.Handled = true;
        }

        private static void TitleBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pasted Unicode text has its spaces removed. For example, "my task" pastes as
            // "mytask", and a paste of only spaces is cancelled. Only the space character is
            // filtered.
            if (e.DataObject.GetData(System.Windows.DataFormats.UnicodeText) is string text && text.Contains(' '))
            {
                var filtered = text.Replace(" ", "");
                if (string.IsNullOrEmpty(filtered))
                    e.CancelCommand();
                else
                    e.DataObject = new System.Windows.DataObject(System.Windows.DataFormats.UnicodeText, filtered);
            }
        }

        private void L2StorageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Mirrors L1StorageButton_Click for the focused L2 item.
                var focused = ViewModel.L2Items.FirstOrDefault(x => x.IsFocused);
                if (focused == null) return;
                WindowManager.OpenNodeStorage(focused.Title, focused.Id);
                ViewModel.RefreshAll();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L3Advance_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any open title edit is committed before deferring, so the typed title is saved
                // to the current task before it changes.
                CommitTitleEdit();
                ViewModel.DeferCommand.Execute(null);
                // 후위 Task가 앞으로 나오는 슬라이드인 애니메이션
                AnimateL3SlideIn(L3CurrentCard);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An open title edit is discarded, not saved, before the task is marked done.
                CancelTitleEdit();
                ViewModel.DoneCommand.Execute(null);
                // 완료 → inbox 역할 반전 → [다음단계] pill 표시 여부 즉시 갱신
                QuickInput.RefreshContext();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void Kill_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // As with Done, an open title edit is discarded before the kill command runs.
                CancelTitleEdit();
                ViewModel.KillCommand.Execute(null);
                // 맛보기 → inbox 역할 반전 → [다음단계] pill 표시 여부 즉시 갱신
                QuickInput.RefreshContext();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void DetailButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens details only while a current task exists.
                if (ViewModel.CurrentTaskId.HasValue)
                    WindowManager.OpenTaskDetail(ViewModel.CurrentTaskTitle, ViewModel.CurrentTaskId.Value);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        // ─── L3 카드 인라인 편집 ──────────────────────────────────

        private void L3Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Without a current task there is nothing to rename, so the click does nothing.
                if (!ViewModel.HasCurrentTask) return;
                L3CurrentTitle.Visibility = Visibility.Collapsed;
                // The edit box is filled from the view model's title, and its visibility serves as
                // the editing flag for CommitTitleEdit and CancelTitleEdit.
                L3TitleEditBox.Text = ViewModel.CurrentTaskTitle;
                L3TitleEditBox.Visibility = Visibility.Visible;
                L3TitleEditBox.Focus();
                L3TitleEditBox.SelectAll();
            }
            catch (Exception ex)
            {
                ex.Ignore();
            }
        }

        private void L3TitleEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    CommitTitleEdit();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    CancelTitleEdit();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                ex.Handling();
            }
        }

        private void L3TitleEditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Leaving the edit box commits, just as Enter does.
                CommitTitleEdit();
            }
            catch (Exception ex)
            {
                ex.Handling();
            }
        }

        private void CommitTitleEdit()
        {
            // Returns early when no edit is open, so Enter followed by LostFocus commits only
            // once.
            if (L3TitleEditBox.Visibility != Visibility.Visible) return;
            var newTitle = L3TitleEditBox.Text.Trim();
            // An empty title is not saved, but the box still closes and the old title reappears.
            if (!string.IsNullOrEmpty(newTitle))
                ViewModel.UpdateTitleCommand.Execute(newTitle);
            L3TitleEditBox.Visibility = Visibility.Collapsed;
            L3CurrentTitle.Visibility = Visibility.Visible;
        }

        private void CancelTitleEdit()
        {
            // Closes the edit box without saving; this is a no-op when no edit is open.
            if (L3TitleEditBox.Visibility != Visibility.Visible) return;
            L3TitleEditBox.Visibility = Visibility.Collapsed;
            L3CurrentTitle.Visibility = Visibility.Visible;
        }

        // ─── 애니메이션 ──────────────────────────────────────────

        private static void AnimateCurrentCard(FrameworkElement card)
        {
            try
            {
                // RenderTransform이 없으면 초기화 (XAML에 없더라도 안전하게)
                if (card.RenderTransform is not ScaleTransform)
                {
                    card.RenderTransform = new ScaleTransform();
                    card.RenderTransformOrigin = new Point(0.5, 0.5);
                }

                var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
                var dur = new Duration(TimeSpan.FromMilliseconds(300));
                var animX = new DoubleAnimation(0.82, 1.0, dur) { EasingFunction = easing };
                var animY = new DoubleAnimation(0.82, 1.0, dur) { EasingFunction = easing };
                Storyboard.SetTarget(animX, card);
                Storyboard.SetTargetProperty(animX, new PropertyPath("RenderTransform.ScaleX"));
                Storyboard.SetTarget(animY, card);
                Storyboard.SetTargetProperty(animY, new PropertyPath("RenderTransform.ScaleY"));
                var sb = new Storyboard();
                sb.Children.Add(animX);
                sb.Children.Add(animY);
                sb.Begin();
            }
            catch (Exception ex)
            {
                ex.Ignore();
            }
        }

        /// <summary>
        /// [다음단계] 클릭 시 L3 슬라이드인 애니메이션.
        /// 현재 카드: 카드 크기(155×92) 비율에서 ScaleTransform으로 원래 크기까지 팽창 + 왼쪽에서 slide-in
        /// 후위 Task: 왼쪽에서 slide-in + 투명도 fade-in
        /// </summary>
        private Storyboard? _l3Storyboard;
        private void AnimateL3SlideIn(FrameworkElement currentCard)
        {
            try
            {
                // Any previous slide-in is stopped, so rapid clicks restart the animation instead
                // of stacking it.
                _l3Storyboard?.Stop(this);
                _l3Storyboard = null;

                // L3 레인 후위 ScrollViewer에 RenderTransform 추가 (없으면)
                if (L3NonCurrentScrollViewer.RenderTransform is not TranslateTransform)
                    L3NonCurrentScrollViewer.RenderTransform = new TranslateTransform();

                const double CardW = 155, CardH = 92;
                // The card starts at the 155x92 size and grows to its full size. For example, a
                // card 310 units wide starts at ScaleX 0.5. A zero size, before layout, gives a
                // start scale of 1, meaning no scaling.
                double fromScaleX = currentCard.ActualWidth > 0 ? CardW / currentCard.ActualWidth : 1.0;
                double fromScaleY = currentCard.ActualHeight > 0 ? CardH / currentCard.ActualHeight : 1.0;

                var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
                var dur = new Duration(TimeSpan.FromMilliseconds(380));
                var fadeDur = new Duration(TimeSpan.FromMilliseconds(220));
                const double SlideBeginX = -140;

                _l3Storyboard = new Storyboard();

                void AnimProp(DoubleAnimation anim, DependencyObject target, string path)
                {
                    Storyboard.SetTarget(anim, target);
                    Storyboard.SetTargetProperty(anim, new PropertyPath(path));
                    _l3Storyboard.Children.Add(anim);
                }

                // These paths require the card's RenderTransform to be a TransformGroup with a
                // transform that has X at index 0 and a scale at index 1. Otherwise Begin throws
                // into the catch and no animation runs.
                AnimProp(new DoubleAnimation(fromScaleX, 1.0, dur) { EasingFunction = easing },
                    currentCard, "RenderTransform.Children[1].ScaleX");
                AnimProp(new DoubleAnimation(fromScaleY, 1.0, dur) { EasingFunction = easing },
                    currentCard, "RenderTransform.Children[1].ScaleY");
                // The current card slides in from -180 and the lane behind it from -140, both over
                // 380 ms. Both fade from 0.5 to full opacity in 220 ms.
                AnimProp(new DoubleAnimation(-180, 0, dur) { EasingFunction = easing },
                    currentCard, "RenderTransform.Children[0].X");
                AnimProp(new DoubleAnimation(0.5, 1, fadeDur) { EasingFunction = easing },
                    currentCard, "Opacity");
                AnimProp(new DoubleAnimation(SlideBeginX, 0, dur) { EasingFunction = easing },
                    L3NonCurrentScrollViewer, "RenderTransform.X");
                AnimProp(new DoubleAnimation(0.5, 1, fadeDur) { EasingFunction = easing },
                    L3NonCurrentScrollViewer, "Opacity");

                _l3Storyboard.Begin(this, isControllable: true);
            }
            catch (Exception ex)
            {
                ex.Ignore();
            }
        }

        // ─── 드래그 / 버튼 핸들러 ────────────────────────────────

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is not pressed; the catch covers that case.
                DragMove();
            }
            catch (Exception ex)
            {
                ex.Ignore();
            }
        }

        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // A left click opens the button's own context menu, placed below the button.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void WorkspaceButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.OpenWorkspace(); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.OpenSettings(); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void StatsButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.OpenAnalytics(AnalyticsSection.Stats); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void FocusLogButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.OpenAnalytics(AnalyticsSection.FocusLog); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void HistoryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HistoryWindow dialog = new HistoryWindow();
                dialog.Owner = this;
                // Modal and owned by the dashboard, so it stays on top and blocks the dashboard
                // until closed.
                dialog.ShowDialog();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void AlarmListButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.OpenAlarmList(); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void SurveyButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.OpenSurvey(); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void AllTasksButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.OpenAllTasks(); }
            catch (Exception ex) { ex.Handling(); }
        }


        private void OverlayButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.ToggleOverlay(); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.OpenHelp(); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The close button only hides the window; in this code, Close is called from the tray
            // menu's exit command.
            try { Hide(); }
            catch (Exception ex) { ex.Ignore(); }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    // Escape hides the window rather than closing it.
                    case Key.Escape:
                        Hide();
                        break;
                    case Key.OemQuestion:
                        // The '/' key moves focus to the quick input only when it does not already
                        // have focus, so typing '/' inside it still works.
                        if (!QuickInput.ContainFocus())
                        {
                            QuickInput.FocusInput();
                            e.Handled = true;
                        }
                        break;
                    // Ctrl+Z 되돌리기 — QuickInput 포커스 시에는 입력창 키 입력을 가로채지 않음
                    case Key.Z when (Keyboard.Modifiers is ModifierKeys.Control && !QuickInput.ContainFocus()):
                        // The modifier check requires Ctrl alone, so Ctrl+Shift+Z does not trigger
                        // an undo.
                        ExecuteUndo();
                        e.Handled = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.Ignore();
            }
        }
    }
}
