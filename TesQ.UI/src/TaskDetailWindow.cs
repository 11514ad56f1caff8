/*
 * Hosts the detail view for one task. It builds a view model from the shared queue service, then
 * wires that view model's events to dialogs and file work once the window has loaded. Files can
 * arrive through WPF drag-drop, the Win32 WM_DROPFILES hook, the open-file dialog or the
 * clipboard. Every one of those routes passes through CopyAndRegisterFile, which uses
 * BuildUniqueAttachmentPath to pick a free name under the database folder and then registers the
 * relative path with the view model. The window also runs checklist reordering by drag, a template
 * picker, a move-to-task tree popup and PowerShell script runs whose result appears in the footer.
 * The footer timer, the drag-enter counter and the dragged checklist item are window-level state
 * shared by these handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using TesQ.Core.Data;
using TesQ.Core.Entities;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;

namespace TesQ.UI
{
    public partial class TaskDetailWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and set as DataContext, so the XAML bindings and every
        /// handler below work on the same instance.
        /// </summary>
        public TaskDetailViewModel ViewModel { get; }

        /// <summary>
        /// Decides whether a file is registered as an image or as a plain file. Path.GetExtension
        /// returns the extension with its leading dot, so the entries carry the dot too. The
        /// comparer ignores case, so ".PNG" and ".Jpg" also count as images.
        /// </summary>
        private static readonly HashSet<string> _imageExts =
            new(StringComparer.OrdinalIgnoreCase)
            { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

        /// <summary>
        /// Holds the timer of the status message currently shown. Each new message stops this timer
        /// before replacing it, so an older tick cannot restore the default footer over a newer
        /// message.
        /// </summary>
        private DispatcherTimer? _statusTimer;
        /// <summary>
        /// Footer text shown when no status message is active. It is filled on Loaded with a short
        /// form of the task id and restored by each timer tick.
        /// </summary>
        private string _defaultFooter = "";
        /// <summary>
        /// Net count of DragEnter minus DragLeave for non-checklist drags. WPF raises enter and
        /// leave again as the pointer crosses child elements, so the overlay is hidden only when
        /// the count falls back to zero.
        /// </summary>
        private int _dragEnterCount = 0;
        /// <summary>
        /// Set only while DoDragDrop runs in CheckItem_PreviewMouseLeftButtonDown. CheckItem_Drop
        /// reads it to find the source index of the move.
        /// </summary>
        private ChecklistItemEditorVm? _draggedCheckItem;
        /// <summary>
        /// Assigned and cleared together with _draggedCheckItem around the same DoDragDrop call.
        /// </summary>
        private Border? _dragSourceBorder;

        /// <summary>
        /// Result of BuildUniqueAttachmentPath. AbsolutePath is used for disk I/O, RelativePath is
        /// what gets stored with the attachment and later resolved through
        /// AppDbContext.ResolveAttachmentPath, and FileName is the final, possibly renamed, name
        /// used in status messages.
        /// </summary>
        private sealed record AttachmentPath(string AbsolutePath, string RelativePath, string FileName);

        public TaskDetailWindow(string taskTitle, Guid taskId)
        {
            // Runs first so that named elements such as FooterText and DropOverlay exist before
            // any handler or lambda below touches them.
            InitializeComponent();

            // The view model only receives the queue service, title and id here; its data is not
            // read until Load runs on Loaded.
            ViewModel = new TaskDetailViewModel(
                Core.Services.ServiceLocator.Queue, taskTitle, taskId);
            DataContext = ViewModel;

            // Loading and all event hookups wait for Loaded, so the window's visual tree is
            // present when status messages or dialogs first appear.
            Loaded += (_, _) =>
            {
                ViewModel.Load();
                // The "N" format gives 32 hex digits with no hyphens, and only the first 8 are
                // kept. For example, an id starting 3f2a9c10-… shows as "ID: 3f2a9c10".
                _defaultFooter = "ID: " + taskId.ToString("N").Substring(0, 8);
                FooterText.Text = _defaultFooter;

                // Status callback used by the view model and by this file. It shows the message in
                // the footer and restores the default text two seconds later.
                ViewModel.ShowStatusMessage = msg =>
                {
                    FooterText.Text = msg;
                    _statusTimer?.Stop();
                    _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    // The tick stops its own timer, so each message resets the footer only once.
                    _statusTimer.Tick += (_, _) => { _statusTimer.Stop(); FooterText.Text = _defaultFooter; };
                    _statusTimer.Start();
                };

                ViewModel.TemplateApplyRequested += OnTemplateApplyRequested;
                ViewModel.ClearChecklistRequested += OnClearChecklistRequested;

                ViewModel.ScriptAddConfirmed += OnScriptAddConfirmed;
                ViewModel.ScriptRunRequested += OnScriptRunRequested;

                // The undo service may be absent, so both the subscription here and the matching
                // removal in Closed are null-guarded.
                if (ServiceLocator.Undo != null)
                    ServiceLocator.Undo.UndoExecuted += OnUndoExecuted;
            };

            // Detaches the script handlers and the undo handler when the window closes, so the
            // undo service's event no longer calls into this window.
            Closed += (_, _) =>
            {
                ViewModel.ScriptAddConfirmed -= OnScriptAddConfirmed;
                ViewModel.ScriptRunRequested -= OnScriptRunRequested;
                if (ServiceLocator.Undo != null)
                    ServiceLocator.Undo.UndoExecuted -= OnUndoExecuted;
            };
        }

        /// <summary>
        /// Asks for confirmation before clearing the checklist. The item count is read before the
        /// dialog so the message shows the current number, and the list is cleared only when OK is
        /// chosen.
        /// </summary>
        private void OnClearChecklistRequested(object? sender, EventArgs e)
        {
            try
            {
                int count = ViewModel.ChecklistItems.Count;
                var result = TesQMessageBox.Show(
                    $"체크리스트 항목 {count}개를 모두 삭제할까요?\n(Ctrl+Z로 되돌릴 수 있습니다)",
                    "체크리스트 초기화",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.OK)
                {
                    ViewModel.ClearChecklist();
                }
            }
            catch (Exception ex) { ex.Handling(); }
        }

        // Undo 실행 후 UI 갱신
        private void OnUndoExecuted(object? sender, EventArgs e)
        {
            // Queued onto this window's dispatcher, so the checklist reload runs on the UI thread
            // after the undo handler has returned, whichever thread raised the event.
            Dispatcher.InvokeAsync(() =>
            {
                ViewModel.ReloadChecklist();
            });
        }

        // =========================================================
        //  템플릿 선택 팝업
        // =========================================================
        private void OnTemplateApplyRequested(object? sender, EventArgs e)
        {
            try
            {
                // Only templates of the "Checklist" kind are listed. An empty result shows an
                // information box and no popup is built.
                var templates = ServiceLocator.Template.GetTemplates("Checklist");
                if (templates.Count == 0)
                {
                    TesQMessageBox.Show("저장된 템플릿이 없습니다.", "템플릿 불러오기",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Builds the picker in code, owned by this window so it opens centred over it and
                // stays modal. Brushes come from application resources; FindResource throws on a
                // missing key, and the catch below handles that.
                var popup = new Window
                {
                    Title                 = "템플릿 선택",
                    Width                 = 320,
                    Height                = 320,
                    WindowStyle           = WindowStyle.ToolWindow,
                    ResizeMode            = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner                 = this,
                    Background            = (Brush)FindResource("Brush.Bg.App"),
                    Foreground            = (Brush)FindResource("Brush.Text.Primary"),
                };
                var lb = new ListBox
                {
                    ItemsSource          = templates,
                    DisplayMemberPath    = "Name",
                    Margin               = new Thickness(12),
                    Background           = System.Windows.Media.Brushes.Transparent,
                    BorderThickness      = new Thickness(0),
                    Foreground           = (Brush)FindResource("Brush.Text.Primary")
                };
                var okBtn = new Button
                {
                    Content = "적용",
                    Margin = new Thickness(12, 0, 12, 12),
                    Height = 32,
                    Style = (Style)FindResource("ActionButtonStyle")
                };
                // A click with nothing selected does nothing and leaves the popup open. With a
                // selection, the template is applied by Id and setting DialogResult closes the
                // modal popup.
                okBtn.Click += (_, _) =>
                {
                    if (lb.SelectedItem is TemplateEntry entry)
                    {
                        ViewModel.ApplyTemplate(entry.Id);
                        popup.DialogResult = true;
                    }
                };
                var panel = new StackPanel();
                panel.Children.Add(lb);
                panel.Children.Add(okBtn);
                popup.Content = panel;
                // Blocks until the popup closes, either through the apply button or the window's
                // own close box.
                popup.ShowDialog();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        //  Win32 파일 드롭 활성화 (WM_DROPFILES + ChangeWindowMessageFilterEx)
        // =========================================================
        protected override void OnSourceInitialized(EventArgs e)
        {
            // OnSourceInitialized is the first point at which the HWND exists, which all of the
            // Win32 calls below require. The base call runs first.
            base.OnSourceInitialized(e);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // DWM 둥근 모서리 적용
            Win32Static.ApplyRoundedCorners(hwnd);

            // 관리자 권한 프로세스에서도 드래그앤드롭 수신 허용
            Win32Static.ChangeWindowMessageFilterEx(hwnd, Win32Static.WM_DROPFILES, Win32Static.MSGFLT_ALLOW, IntPtr.Zero);
            // The dropped file data travels with WM_COPYGLOBALDATA, so that message is let through
            // together with WM_DROPFILES.
            Win32Static.ChangeWindowMessageFilterEx(hwnd, Win32Static.WM_COPYGLOBALDATA, Win32Static.MSGFLT_ALLOW, IntPtr.Zero);

            // Registers the window for shell file drops, which arrive as WM_DROPFILES and are
            // handled by DropFilesHook below.
            Win32Static.DragAcceptFiles(hwnd, true);

            var src = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
            // HwndSource.FromHwnd can return null. In that case no hook is added and only the WPF
            // drop handlers remain.
            src?.AddHook(DropFilesHook);
        }

        /// <summary>
        /// Any unsaved memo is written before the window closes. A failure is ignored so closing
        /// still proceeds, and finally guarantees base.OnClosing runs so other Closing handlers and
        /// cancellation still work.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try { ViewModel.FlushMemoIfDirty(); }
            catch (Exception ex) { ex.Ignore(); }
            finally { base.OnClosing(e); }
        }

        // =========================================================
        //  제목 바 드래그 이동
        // =========================================================
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed, so that exception is
            // swallowed.
            try { DragMove(); } catch (Exception ex) { ex.Ignore(); }
        }

        // =========================================================
        //  닫기 버튼
        // =========================================================
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch (Exception ex) { ex.Ignore(); }
        }

        // =========================================================
        //  복사 버튼
        // =========================================================
        private void CopyMemoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 복사 대상은 메모 본문만 (명확성).
                Clipboard.SetText(ViewModel.MemoText ?? string.Empty);
            }
            catch (Exception ex) { ex.Ignore(); }
        }

        // =========================================================
        //  Esc 키 닫기 / Ctrl+Z 되돌리기
        // =========================================================
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window from any element, except where a child handler has already
            // marked the key handled.
            if (e.Key == Key.Escape)
            {
                try { Close(); } catch (Exception ex) { ex.Ignore(); }
            }
            else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control
                     && !(Keyboard.FocusedElement is TextBox))
            {
                // Reached only when exactly Ctrl is held and focus is not in a TextBox. Text boxes
                // therefore keep their own undo, and Ctrl+Shift+Z does not trigger the app-wide
                // undo.
                try { ServiceLocator.Undo?.ExecuteUndo(); }
                catch (Exception ex) { ex.Handling(); }
                e.Handled = true;
            }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control
                     && !(Keyboard.FocusedElement is TextBox))
            {
                // Same focus rule as undo: a TextBox keeps its normal paste, while anywhere else
                // the clipboard becomes an attachment or link. The key is marked handled even when
                // pasting fails.
                try { PasteFromClipboard(); }
                catch (Exception ex) { ex.Handling(); }
                e.Handled = true;
            }
        }

        // =========================================================
        //  링크 URL 입력 Enter 처리
        // =========================================================
        private void LinkUrlBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter adds the link only when the command allows it. Otherwise the key is left
                // unhandled and continues normally.
                if (e.Key == Key.Enter && ViewModel.AddLinkCommand.CanExecute(null))
                {
                    ViewModel.AddLinkCommand.Execute(null);
                    e.Handled = true;
                }
            }
            catch (Exception ex) { ex.Ignore(); }
        }

        private void AddAttachmentButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The first filter lists common image, office and text types. The second accepts
                // any file, so executables and .ps1 scripts can still be chosen and are routed
                // separately by CopyAndRegisterFile.
                var dlg = new OpenFileDialog
                {
                    Filter      = "첨부 가능한 파일|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.xlsx;*.xls;*.docx;*.doc;*.pptx;*.ppt;*.pdf;*.txt;*.csv|모든 파일|*.*",
                    Multiselect = true,
                    Title       = "첨부할 파일 선택"
                };
                // ShowDialog returns bool?, so a cancel or close returns null or false and the
                // method exits.
                if (dlg.ShowDialog(this) != true) return;

                foreach (var srcFile in dlg.FileNames)
                {
                    // An image is classified by extension alone, and each selected file is copied
                    // on its own; a failure stops the loop at that file.
                    bool isImage = _imageExts.Contains(Path.GetExtension(srcFile));
                    CopyAndRegisterFile(srcFile, isImage);
                }
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void NewAttachmentButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Requires a Button sender because it serves as the menu's placement target.
                if (sender is not Button btn) return;

                // A new context menu is built on each click and opened below the button by setting
                // IsOpen, rather than waiting for a right-click.
                var popup = new System.Windows.Controls.ContextMenu
                {
                    PlacementTarget = btn,
                    Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    Style           = (Style)FindResource("MoreMenuStyle")
                };

                var textItem = new System.Windows.Controls.MenuItem { Header = "텍스트 문서", Style = (Style)FindResource("MoreMenuItemStyle") };
                textItem.Click += (_, _) => CreateNewTextAttachment();

                var imageItem = new System.Windows.Controls.MenuItem { Header = "빈 이미지", Style = (Style)FindResource("MoreMenuItemStyle") };
                imageItem.Click += (_, _) => CreateNewImageAttachment();

                popup.Items.Add(textItem);
                popup.Items.Add(imageItem);
                popup.IsOpen = true;
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void CreateNewTextAttachment()
        {
            try
            {
                // The starting name goes through the unique-path logic, so a second new document
                // gets a timestamped name instead of failing.
                var path = BuildUniqueAttachmentPath("새 텍스트.txt");
                // File.Create returns an open stream, which is closed at once so the empty file is
                // not left locked when it is opened from the list.
                File.Create(path.AbsolutePath).Close();
                ViewModel.AddFile(path.RelativePath, null);
                ViewModel.ShowStatusMessage?.Invoke($"새 파일 생성: {path.FileName}");
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void CreateNewImageAttachment()
        {
            try
            {
                var path = BuildUniqueAttachmentPath("새 이미지.png");
                // Writes a 1024×768 blank image before registering it, so the attachment points at
                // an existing file.
                CreateBlankPng(path.AbsolutePath, 1024, 768);
                ViewModel.AddImage(path.RelativePath, null);
                ViewModel.ShowStatusMessage?.Invoke($"새 이미지 생성: {path.FileName}");
            }
            catch (Exception ex) { ex.Handling(); }
        }

        /// <summary>
        /// Fills every 32-bit pixel with 0xFFFFFFFF. In Bgra32 that sets blue, green, red and alpha
        /// all to 255, giving opaque white; unchecked is needed because the value is larger than
        /// int.MaxValue. The stride is width times 4 bytes, for example 4096 bytes per row at width
        /// 1024, and the array holds width × height ints.
        /// </summary>
        private static void CreateBlankPng(string path, int width, int height)
        {
            var pixels = new int[width * height];
            Array.Fill(pixels, unchecked((int)0xFFFFFFFF));
            // Uses 96 DPI on both axes so one pixel equals one device-independent unit when the
            // image is displayed.
            var source = BitmapSource.Create(
                width,
                height,
                96,
                96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                pixels,
                width * 4);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            // The using declaration disposes the file stream when the method ends, after Save has
            // written the encoded frame.
            using var stream = File.Create(path);
            encoder.Save(stream);
        }

        // =========================================================
        //  Drag & Drop
        // =========================================================
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Checklist reorder drags carry the "ChecklistItem" format. The window-level handlers
            // step aside for them, so they neither show the copy overlay nor change the enter
            // count.
            if (e.Data.GetDataPresent("ChecklistItem")) return; // 체크리스트 아이템 드래그는 무시
            // Advertises Copy for any other payload, including non-file data; Window_Drop filters
            // by format afterwards.
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ChecklistItem")) return;
            // Each enter raises the counter, and the overlay becomes visible on the first one.
            _dragEnterCount++;
            e.Effects = DragDropEffects.Copy;
            DropOverlay.Visibility = Visibility.Visible;
            e.Handled = true;
        }

        private void Window_DragLeave(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ChecklistItem")) return;
            // The guard keeps the counter from going negative when a leave arrives without a
            // matching enter.
            if (_dragEnterCount > 0) _dragEnterCount--;
            if (_dragEnterCount == 0) DropOverlay.Visibility = Visibility.Collapsed;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ChecklistItem")) return; // 체크리스트 아이템 드래그는 무시
            // A drop ends the drag, so the counter is reset and the overlay hidden before any
            // copying, even if the copy later throws.
            _dragEnterCount = 0;
            DropOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
            try
            {
                // Data that is not a file list is ignored once the overlay has been cleared.
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

                // The FileDrop format holds a string array of full source paths.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (var srcFile in files)
                {
                    bool isImage = _imageExts.Contains(Path.GetExtension(srcFile));
                    CopyAndRegisterFile(srcFile, isImage);
                }
            }
            catch (Exception ex) { ex.Handling(); }
        }

        // =========================================================
        //  Win32 WM_DROPFILES 훅 (SetAllowDrop/DragAcceptFiles 실패 대비)
        // =========================================================
        private IntPtr DropFilesHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any other message returns zero with handled left false, so WPF processes it
            // normally.
            if (msg != Win32Static.WM_DROPFILES) return IntPtr.Zero;

            // Marking the message handled stops WPF from doing anything further with this
            // WM_DROPFILES.
            handled = true;
            // 드롭 파일 핸들은 win32 스레드 메시지 루프 내부에서만 안전하게 처리
            // WM 메시지 루프에서 메인 UI 스레드로 Invoke
            Dispatcher.Invoke(() =>
            {
                _dragEnterCount = 0;
                DropOverlay.Visibility = Visibility.Collapsed;
                // The finally block calls DragFinish to release the drop handle whether or not
                // every copy succeeds. An exception stops the loop, but files already processed
                // stay registered.
                try
                {
                    // By Win32 convention, passing index 0xFFFFFFFF to DragQueryFile returns the
                    // number of dropped files instead of a name.
                    uint count = Win32Static.DragQueryFile(wParam, 0xFFFFFFFF, null, 0);
                    for (uint i = 0; i < count; i++)
                    {
                        // The buffer is sized to 260 characters, the classic MAX_PATH, and its
                        // capacity is passed as the buffer length for each name query.
                        var sb = new System.Text.StringBuilder(260);
                        Win32Static.DragQueryFile(wParam, i, sb, (uint)sb.Capacity);
                        string srcFile = sb.ToString();
                        bool isImage = _imageExts.Contains(Path.GetExtension(srcFile));
                        CopyAndRegisterFile(srcFile, isImage);
                    }
                }
                catch (Exception ex) { ex.Handling(); }
                finally { Win32Static.DragFinish(wParam); }
            });

            // Zero is the message result; the handled flag set above is what stops further
            // processing.
            return IntPtr.Zero;
        }

        // =========================================================
        //  첨부 파일 복사 및 DB 등록 (공통 헬퍼)
        // =========================================================
        private void CopyAndRegisterFile(string srcFile, bool isImage)
        {
            // Executables are not copied. A .lnk shortcut to the original path is registered
            // instead. Both extension checks ignore case, and for these two branches the isImage
            // flag is never used.
            if (Path.GetExtension(srcFile).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                CreateShortcutAndRegister(srcFile);
                return;
            }

            if (Path.GetExtension(srcFile).Equals(".ps1", StringComparison.OrdinalIgnoreCase))
            {
                CopyAndRegisterScript(srcFile);
                return;
            }

            // Only the source's file name is kept. File.Copy without the overwrite flag throws if
            // the target already exists, which the unique path avoids; the source file is left in
            // place.
            string fileName = Path.GetFileName(srcFile);
            var dest = BuildUniqueAttachmentPath(fileName);
            File.Copy(srcFile, dest.AbsolutePath);

            // isImage alone selects AddImage or AddFile, and both register the file with no label.
            if (isImage)
                ViewModel.AddImage(dest.RelativePath, null);
            else
                ViewModel.AddFile(dest.RelativePath, null);
        }

        /// <summary>
        /// The script is copied into the same per-task folder and registered through AddScript.
        /// RunScriptButton_Click later runs only rows whose Type is "Script".
        /// </summary>
        private void CopyAndRegisterScript(string srcFile)
        {
            string fileName = Path.GetFileName(srcFile);
            var dest = BuildUniqueAttachmentPath(fileName);
            File.Copy(srcFile, dest.AbsolutePath);
            ViewModel.AddScript(dest.RelativePath, null);
        }

        /// <summary>
        /// This is async void because it is an event handler, so every exception is caught inside
        /// rather than left to reach the dispatcher. ".ps1" is appended when missing: "setup"
        /// becomes "setup.ps1", while "Build.PS1" is kept as it is.
        /// </summary>
        private async void OnScriptAddConfirmed(object? sender, (string FileName, string Content, string? Label) e)
        {
            try
            {
                var fileName = e.FileName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
                    ? e.FileName
                    : e.FileName + ".ps1";

                var dest = BuildUniqueAttachmentPath(fileName);
                // Encoding.UTF8 writes a byte-order mark. Windows PowerShell needs that mark to
                // read non-ASCII script text as UTF-8 rather than the ANSI code page.
                await File.WriteAllTextAsync(dest.AbsolutePath, e.Content, System.Text.Encoding.UTF8);

                ViewModel.AddScript(dest.RelativePath, e.Label);
                // The input form is hidden and cleared only after the file is written and
                // registered. If anything fails, the user's text stays in the fields.
                ViewModel.IsScriptInputVisible = false;
                ViewModel.NewScriptFileName = "";
                ViewModel.NewScriptContent  = "";
            }
            catch (Exception ex) { ex.Handling(); }
        }

        /// <summary>
        /// Runs only after the user confirms. Because this is async void, failures while starting
        /// or waiting are caught here and passed to Handling.
        /// </summary>
        private async void OnScriptRunRequested(object? sender, string absPath)
        {
            try
            {
                var confirm = TesQMessageBox.Show(
                    $"'{Path.GetFileName(absPath)}' 스크립트를 실행할까요?",
                    "스크립트 실행",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.OK) return;

                var psi = new ProcessStartInfo("powershell.exe")
                {
                    Arguments              = $"-ExecutionPolicy Bypass -File \"{absPath}\"",
                    WorkingDirectory       = Path.GetDirectoryName(absPath) ?? "",
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                };

                // With UseShellExecute false, Process.Start either returns the new process or
                // throws, which is why the null-forgiving operator is used. The using declaration
                // disposes the process after the exit code is read.
                using var process = Process.Start(psi)!;
                // Both pipes are drained at the same time on pool threads. Reading one to the end
                // first can stall a child that has filled the other pipe's buffer. The output text
                // itself is not shown.
                var stdoutTask = Task.Run(() => process.StandardOutput.ReadToEnd());
                var stderrTask = Task.Run(() => process.StandardError.ReadToEnd());
                // Waiting for exit happens on a pool thread so the window stays responsive. The
                // await resumes on the UI context, so the footer update below runs on the UI
                // thread.
                await Task.WhenAll(stdoutTask, stderrTask, Task.Run(() => process.WaitForExit()));

                var exitCode = process.ExitCode;
                // Exit code 0 reports success. Any other code is shown, so a script ending with
                // code 1 reports failure with code 1.
                ViewModel.ShowStatusMessage?.Invoke(
                    exitCode == 0 ? "스크립트 실행 완료" : $"스크립트 실행 실패 (종료 코드: {exitCode})");
            }
            catch (Exception ex) { ex.Handling(); }
        }

        /// <summary>
        /// The shortcut is named after the executable, so "tool.exe" becomes "tool.lnk", renamed by
        /// the unique-path logic if needed. It is registered as a file whose label is the original
        /// executable name.
        /// </summary>
        private void CreateShortcutAndRegister(string exePath)
        {
            string fileName = Path.GetFileName(exePath);
            string lnkFileName = Path.GetFileNameWithoutExtension(fileName) + ".lnk";
            var dest = BuildUniqueAttachmentPath(lnkFileName);

            dynamic? shell = null;
            dynamic? sc = null;
            try
            {
                // WScript.Shell dynamic dispatch는 릴리즈 후 명시 해제하지 않으면
                // 프로세스 종료 후에도 shell COM 인스턴스가 활성 상태로 남을 수 있다.
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
                // The shell object is late-bound through its ProgID, so CreateShortcut, TargetPath
                // and Save are all resolved at run time through dynamic dispatch.
                sc = shell!.CreateShortcut(dest.AbsolutePath);
                sc.TargetPath = exePath;
                sc.Save();
            }
            finally
            {
                // The shortcut object is released before the shell that created it.
                // FinalReleaseComObject drops every runtime-callable-wrapper reference, and the
                // IsComObject checks skip values that are not COM objects.
                if (sc != null && Marshal.IsComObject(sc))
                    Marshal.FinalReleaseComObject(sc);

                if (shell != null && Marshal.IsComObject(shell))
                    Marshal.FinalReleaseComObject(shell);
            }

            // Reached only if Save did not throw, so a failed shortcut is never registered.
            ViewModel.AddFile(dest.RelativePath, fileName);
        }

        /// <summary>
        /// The folder is &lt;database folder&gt;/attachments/&lt;task id as 32 hex digits&gt;.
        /// CreateDirectory does nothing when the folder already exists, so every caller can rely on
        /// it being present.
        /// </summary>
        private AttachmentPath BuildUniqueAttachmentPath(string fileName)
        {
            string attachmentDir = Path.Combine(
                AppDbContext.CurrentDbDirectory,
                "attachments",
                ViewModel.TaskId.ToString("N")
            );
            Directory.CreateDirectory(attachmentDir);

            // Only the last path segment is kept, so a name that contains directory parts still
            // lands directly in this task's folder.
            fileName = Path.GetFileName(fileName);
            string destPath = Path.Combine(attachmentDir, fileName);

            // On a clash a local timestamp is added, then a counter that starts at 2. For example,
            // if "report.png" exists it becomes "report_<14-digit time>.png", and if that also
            // exists, "report_<time>_2.png", then "_3", and so on.
            if (File.Exists(destPath))
            {
                string baseName = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                string newFileName = $"{baseName}_{timestamp}{ext}";
                destPath = Path.Combine(attachmentDir, newFileName);

                int counter = 2;
                while (File.Exists(destPath))
                {
                    newFileName = $"{baseName}_{timestamp}_{counter}{ext}";
                    destPath    = Path.Combine(attachmentDir, newFileName);
                    counter++;
                }

                fileName = Path.GetFileName(destPath);
            }

            // Path.Combine uses the platform separator, so this stored path has backslashes on
            // Windows, the same as the other registration routes in this file.
            string relativePath = Path.Combine("attachments", ViewModel.TaskId.ToString("N"), fileName);
            return new AttachmentPath(destPath, relativePath, fileName);
        }

        private void RunScriptButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sender's DataContext is the attachment row. Anything other than a Script row
                // is ignored. The stored relative Content is resolved to an absolute path and
                // passed to RequestRunScript.
                if (sender is not System.Windows.FrameworkElement fe
                    || fe.DataContext is not AttachmentItemVm item
                    || item.Type != "Script") return;
                var absPath = AppDbContext.ResolveAttachmentPath(item.Content);
                ViewModel.RequestRunScript(absPath);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void MoveAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A context-menu item's Parent is the ContextMenu, whose PlacementTarget is the
                // element that was right-clicked and whose DataContext is the attachment row. If
                // any link in that chain is missing, the method returns silently.
                if ((sender as System.Windows.Controls.MenuItem)?.Parent
                    is not System.Windows.Controls.ContextMenu cm) return;
                if (cm.PlacementTarget is not System.Windows.FrameworkElement fe) return;
                if (fe.DataContext is not AttachmentItemVm item) return;
                ShowMovePopup(item);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void ExportAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as System.Windows.Controls.MenuItem)?.Parent
                    is not System.Windows.Controls.ContextMenu cm) return;
                if (cm.PlacementTarget is not System.Windows.FrameworkElement fe) return;
                if (fe.DataContext is not AttachmentItemVm item) return;
                // Only File and Image attachments are exported; any other type returns without a
                // message.
                if (item.Type != "File" && item.Type != "Image") return;

                string absPath = AppDbContext.ResolveAttachmentPath(item.Content);
                if (!File.Exists(absPath))
                {
                    TesQMessageBox.Show("원본 파일을 찾을 수 없습니다.", "내보내기 실패",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Asks for a target folder; a cancel leaves the method without copying anything.
                var dlg = new OpenFolderDialog { Title = "내보낼 폴더 선택" };
                if (dlg.ShowDialog(this) != true) return;

                string destFolder = dlg.FolderName;
                string destFileName = Path.GetFileName(absPath);
                string destPath = Path.Combine(destFolder, destFileName);

                // On a name clash in the target folder, one timestamp suffix is added. For
                // example, "data.xlsx" becomes "data_<14-digit time>.xlsx". The attachment itself
                // stays in place because this is a copy.
                if (File.Exists(destPath))
                {
                    string baseName = Path.GetFileNameWithoutExtension(destFileName);
                    string ext = Path.GetExtension(destFileName);
                    destFileName = $"{baseName}_{DateTime.Now:yyyyMMddHHmmss}{ext}";
                    destPath = Path.Combine(destFolder, destFileName);
                }

                File.Copy(absPath, destPath);
                ViewModel.ShowStatusMessage?.Invoke($"내보내기 완료: {destFileName}");
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void CopyAttachmentToClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as System.Windows.Controls.MenuItem)?.Parent
                    is not System.Windows.Controls.ContextMenu cm) return;
                if (cm.PlacementTarget is not System.Windows.FrameworkElement fe) return;
                if (fe.DataContext is not AttachmentItemVm item) return;

                string absPath = AppDbContext.ResolveAttachmentPath(item.Content);
                if (!File.Exists(absPath))
                {
                    TesQMessageBox.Show("원본 파일을 찾을 수 없습니다.", "클립보드 복사 실패",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Places the absolute path on the clipboard as a file-drop list, so pasting in the
                // Windows shell copies the real file instead of inserting text.
                var files = new StringCollection { absPath };
                Clipboard.SetFileDropList(files);
                ViewModel.ShowStatusMessage?.Invoke("클립보드에 복사됨");
            }
            catch (Exception ex) { ex.Handling(); }
        }

        /// <summary>
        /// Builds a modal tree from three queries: L1 groups, L2 rows matched to a group by
        /// ParentId, and tasks matched to an L2 row by L2Id. The current task is shown as a marked
        /// row that cannot be clicked. Clicking any other row moves the attachment there and closes
        /// the popup. With no L1 entries, only a message is shown.
        /// </summary>
        private void ShowMovePopup(AttachmentItemVm item)
        {
            var l1List   = ServiceLocator.Queue.GetL1List();
            var l2List   = ServiceLocator.Queue.GetAllL2List();
            var contexts = ServiceLocator.Queue.GetAllActiveQueueWithContext();

            if (l1List.Count == 0)
            {
                TesQMessageBox.Show("이동 가능한 대상이 없습니다.", "이동",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 프레임리스 팝업 (380x480)
            var popup = new Window
            {
                Width   = 380, Height = 480,
                WindowStyle = WindowStyle.None,
                ResizeMode  = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner       = this,
                Background  = (Brush)FindResource("Brush.Bg.App"),
                Foreground  = (Brush)FindResource("Brush.Text.Primary"),
            };
            // Rounded corners need the popup's HWND, which first exists at SourceInitialized.
            popup.SourceInitialized += (_, _) =>
                Win32Static.ApplyRoundedCorners(new System.Windows.Interop.WindowInteropHelper(popup).Handle);
            // The popup has no window chrome, so Escape and the ✕ button are its ways to close
            // without choosing.
            popup.KeyDown += (_, e) => { if (e.Key == Key.Escape) popup.Close(); };

            var bgBrush      = (Brush)FindResource("Brush.Bg.App");
            var fgPrimary    = (Brush)FindResource("Brush.Text.Primary");
            var fgMuted      = (Brush)FindResource("Brush.Text.Muted");
            var fgFaint      = (Brush)FindResource("Brush.Text.Faint");
            var accentBrush  = (Brush)FindResource("Brush.Accent");
            var accentCardBg = (Brush)FindResource("Brush.Accent.CardBg");
            var accentText   = (Brush)FindResource("Brush.Accent.Text");
            var hoverBg      = (Brush)FindResource("Brush.Bg.Muted");
            var borderSubtle = (Brush)FindResource("Brush.Border.Subtle");

            var iconBtnStyle = (Style)FindResource("IconButtonStyle");

            // ── Root Grid ──
            var root = new Grid();
            // Row layout: 44-pixel header, 1-pixel divider, and a scroll area that takes the
            // remaining height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 헤더 (드래그 가능 영역)
            var header = new Border { Background = Brushes.Transparent };
            // As in the main window, DragMove's exception when the button is already released is
            // swallowed.
            header.MouseLeftButtonDown += (_, _) => { try { popup.DragMove(); } catch { } };
            var hdrGrid = new Grid { Margin = new Thickness(20, 0, 20, 0) };
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleSp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var logoBox = new Border { Width = 26, Height = 26, Background = accentBrush, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock { Text = "Q", FontWeight = FontWeights.Bold, FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            titleSp.Children.Add(logoBox);
            titleSp.Children.Add(new TextBlock { Text = "TesQ", FontWeight = FontWeights.Bold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
            titleSp.Children.Add(new TextBlock { Text = "이동", Foreground = fgFaint, FontWeight = FontWeights.Bold, FontSize = 12,
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(titleSp, 0);
            hdrGrid.Children.Add(titleSp);

            var closeBtn = new Button { Content = "✕", Width = 28, Height = 28, FontSize = 12, Style = iconBtnStyle, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            closeBtn.Click += (_, _) => popup.Close();
            Grid.SetColumn(closeBtn, 1);
            hdrGrid.Children.Add(closeBtn);
            header.Child = hdrGrid;
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // 구분선
            var divider = new Border { Height = 1, Background = borderSubtle };
            Grid.SetRow(divider, 1);
            root.Children.Add(divider);

            // 트리 스크롤 영역
            var scroll = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 8, 0, 8)
            };
            var tree = new StackPanel();
            // Used only to put a separator before every group except the first.
            int l1Index = 0;
            // Takes the last row that matches the current task id, and becomes the auto-scroll
            // target. It stays null when the task appears nowhere in the tree, and then no
            // scrolling is set up.
            FrameworkElement? currentTaskRow = null;

            foreach (var currentL1 in l1List)
            {
                var l2Children = l2List.Where(x => x.ParentId == currentL1.Id).ToList();

                // L1 상단 섹션 구분선
                if (l1Index > 0)
                    tree.Children.Add(new Border { Height = 1, Background = borderSubtle, Margin = new Thickness(16, 8, 16, 8) });

                // L2 컨테이너는 L1 행보다 먼저 생성 (토글 클로저에서 참조 필요)
                var l2Container = new StackPanel();

                // Created before the L1 row so the toggle closure and the row both use this same
                // glyph. The group starts expanded, which is why the glyph starts as "▾".
                var toggleTb = new TextBlock
                {
                    Text = "▾", FontSize = 11, Foreground = fgMuted,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                };

                // When the L1 entry is the current task, it gets the marked row with no toggle.
                // Its L2 group is still added below, expanded, and cannot be collapsed.
                if (currentL1.Id == ViewModel.TaskId)
                {
                    var currentRow = BuildCurrentTaskRow(currentL1.Title, fgMuted, accentBrush, accentCardBg, accentText);
                    tree.Children.Add(currentRow);
                    currentTaskRow = currentRow;
                }
                else
                {
                    // L1 행 클릭 = 선택, ▾ 토글 클릭 = 그룹 펼치기/접기
                    tree.Children.Add(BuildPickerRow("L1", currentL1.Title,
                        onToggle: () =>
                        {
                            // Expand state is read from the container's visibility. It starts
                            // Visible, so the first click collapses the group and shows "▸".
                            bool expanding = l2Container.Visibility == Visibility.Collapsed;
                            l2Container.Visibility = expanding ? Visibility.Visible : Visibility.Collapsed;
                            toggleTb.Text          = expanding ? "▾" : "▸";
                        },
                        onSelect: () =>
                        {
                            // The foreach variable is captured per iteration, so each row's
                            // closure moves the attachment to its own L1 Id.
                            MoveAttachmentToTask(item, currentL1.Id);
                            popup.DialogResult = true;
                        },
                        toggleTb, fgPrimary, fgMuted, hoverBg));
                }

                foreach (var currentL2 in l2Children)
                {
                    // Tasks come from the active-queue context list, filtered by this L2 row's Id.
                    var l3Children = contexts.Where(t => t.L2Id == currentL2.Id).ToList();

                    if (currentL2.Id == ViewModel.TaskId)
                    {
                        var currentRow = BuildCurrentTaskRow(currentL2.Title, fgMuted, accentBrush, accentCardBg, accentText);
                        l2Container.Children.Add(currentRow);
                        currentTaskRow = currentRow;
                    }
                    else
                    {
                        // L2 행 = 직접 선택 버튼
                        l2Container.Children.Add(BuildPickerRow("L2", currentL2.Title, null,
                            onSelect: () =>
                            {
                                MoveAttachmentToTask(item, currentL2.Id);
                                popup.DialogResult = true;
                            },
                            toggleTb: null, fgPrimary, fgMuted, hoverBg));
                    }

                    // An L2 row with no tasks gets a placeholder line at the L3 indent of 52,
                    // matching the height of other rows.
                    if (!l3Children.Any())
                    {
                        l2Container.Children.Add(new TextBlock
                        {
                            Text = "하위 작업 없음", FontSize = 11, Foreground = fgFaint,
                            Margin = new Thickness(52, 0, 16, 0), Height = 28, VerticalAlignment = VerticalAlignment.Center
                        });
                    }
                    else
                    {
                        foreach (var ctx in l3Children)
                        {
                            // Copied into a loop-local variable before the closure captures it, so
                            // each task row keeps its own task.
                            var curTask = ctx.Task;
                            if (curTask.Id == ViewModel.TaskId)
                            {
                                var currentRow = BuildCurrentTaskRow(curTask.Title, fgMuted, accentBrush, accentCardBg, accentText);
                                l2Container.Children.Add(currentRow);
                                currentTaskRow = currentRow;
                            }
                            else
                            {
                                l2Container.Children.Add(BuildPickerRow("L3", curTask.Title, null,
                                    onSelect: () =>
                                    {
                                        MoveAttachmentToTask(item, curTask.Id);
                                        popup.DialogResult = true;
                                    },
                                    toggleTb: null, fgPrimary, fgMuted, hoverBg));
                            }
                        }
                    }
                }

                // The container is added after its L1 row, so the group's rows appear beneath
                // their heading.
                tree.Children.Add(l2Container);
                l1Index++;
            }

            scroll.Content = tree;
            Grid.SetRow(scroll, 2);
            root.Children.Add(scroll);

            popup.Content = root;

            // 팝업이 화면에 렌더된 후 현재 Task 행이 스크롤 영역 중앙에 보이도록 자동 스크롤
            if (currentTaskRow != null)
            {
                // ContentRendered fires after the first render. Queuing at Loaded priority waits
                // until layout has produced real ActualHeight and ViewportHeight values.
                popup.ContentRendered += (_, _) =>
                {
                    popup.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            // 현재 Task 행의 트리 내부 y 오프셋 계산
                            var offset = currentTaskRow.TransformToAncestor(tree)
                                                       .Transform(new System.Windows.Point(0, 0));
                            // 행을 스크롤 영역 중앙에 배치: 행 y - viewport/2 + 행 높이/2
                            double targetY = offset.Y
                                           - scroll.ViewportHeight / 2
                                           + currentTaskRow.ActualHeight / 2;
                            // For example, a row at y 600 in a 400-high viewport with row height
                            // 32 gives 600 − 200 + 16 = 416. Max clamps rows near the top to 0,
                            // and ScrollViewer caps offsets past the end.
                            scroll.ScrollToVerticalOffset(Math.Max(0, targetY));
                        }
                        catch { }
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                };
            }

            // Blocks until a row is chosen, which sets DialogResult, or until the popup is closed.
            popup.ShowDialog();
        }

        // L1 / L2 / L3 통합 피커 행 — L1이 아니거나 toggleTb=null이면 단순 선택 버튼
        private static FrameworkElement BuildPickerRow(
            string rowType, string title,
            Action? onToggle, Action onSelect,
            TextBlock? toggleTb,
            Brush fgPrimary, Brush fgMuted, Brush hoverBg)
        {
            // Level settings: L1 rows are 36 high with indent 16, semibold at size 13. L2 rows use
            // indent 36 and L3 rows indent 52, both 32 high at size 12, and L3 text uses the muted
            // brush. Any rowType other than "L1" or "L2" gets the L3 indent.
            double rowHeight   = rowType == "L1" ? 36 : 32;
            double padding     = rowType == "L1" ? 16 : (rowType == "L2" ? 36 : 52);
            double fontSize    = rowType == "L1" ? 13 : 12;
            var    fontWeight  = rowType == "L1" ? FontWeights.SemiBold : FontWeights.Normal;
            var    textBrush   = rowType == "L3" ? fgMuted : fgPrimary;

            var rowBorder = new Border
            {
                Height     = rowHeight,
                Padding    = new Thickness(padding, 0, 16, 0),
                Background = Brushes.Transparent,
                Cursor     = System.Windows.Input.Cursors.Hand
            };
            rowBorder.MouseEnter += (_, _) => rowBorder.Background = hoverBg;
            rowBorder.MouseLeave += (_, _) => rowBorder.Background = Brushes.Transparent;

            // Only an L1 row that has a toggle glyph gets the two-column layout. An L1 row passed
            // a null toggle falls to the plain branch below.
            if (rowType == "L1" && toggleTb != null)
            {
                // L1: [▾ 토글] + [제목] 수평 배치
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var toggleBorder = new Border
                {
                    Tag    = "toggle",
                    Width  = 24, Height = 24,
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child  = toggleTb
                };
                // Marks the button-up as handled so the bubbling event does not reach the row's
                // own handler. Clicking the arrow therefore only expands or collapses and does not
                // also select the group.
                toggleBorder.MouseLeftButtonUp += (_, e) => { onToggle?.Invoke(); e.Handled = true; };
                Grid.SetColumn(toggleBorder, 0);
                grid.Children.Add(toggleBorder);

                var titleTb = new TextBlock
                {
                    Text = title, FontSize = fontSize, FontWeight = fontWeight,
                    Foreground = textBrush, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(titleTb, 1);
                grid.Children.Add(titleTb);

                rowBorder.Child = grid;
                // Selection fires on button release anywhere in the row outside the toggle cell.
                rowBorder.MouseLeftButtonUp += (_, _) => onSelect();
            }
            else
            {
                var tb = new TextBlock
                {
                    Text = title, FontSize = fontSize, FontWeight = fontWeight,
                    Foreground = textBrush, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                rowBorder.Child = tb;
                rowBorder.MouseLeftButtonUp += (_, _) => onSelect();
            }

            return rowBorder;
        }

        // 현재 Task 행 — 클릭 불가, amber 좌보더 + 📍 + fgMuted
        private static FrameworkElement BuildCurrentTaskRow(
            string title,
            Brush fgMuted, Brush accentBorder, Brush accentCardBg, Brush accentText)
        {
            // Height 32 matches the non-L1 rows. There are no mouse handlers and the cursor is
            // Arrow, so this row cannot be picked. It uses the same indent whichever level the
            // current task sits at.
            var border = new Border
            {
                Height          = 32,
                Background      = accentCardBg,
                BorderBrush     = accentBorder,
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding         = new Thickness(49, 0, 16, 0),   // L3 들여쓰기(52) - 보더(3) = 49
                Cursor          = System.Windows.Input.Cursors.Arrow
            };

            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var pin = new TextBlock
            {
                Text              = "📍",
                FontSize          = 11,
                Foreground        = accentText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 5, 0)
            };
            Grid.SetColumn(pin, 0);
            content.Children.Add(pin);

            var tb = new TextBlock
            {
                Text              = title,
                FontSize          = 12,
                FontWeight        = FontWeights.Normal,
                Foreground        = fgMuted,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(tb, 1);
            content.Children.Add(tb);

            border.Child = content;
            return border;
        }

        /// <summary>
        /// File and Image attachments are physically moved into the target task's folder. Other
        /// types keep their Content unchanged. The queue then records the new owner and path, and
        /// Reload refreshes this window so the item leaves its list.
        /// </summary>
        private void MoveAttachmentToTask(AttachmentItemVm item, Guid targetTaskId)
        {
            string newRelativePath;

            if (item.Type == "File" || item.Type == "Image")
            {
                string sourceAbsPath = AppDbContext.ResolveAttachmentPath(item.Content);
                if (!File.Exists(sourceAbsPath))
                {
                    TesQMessageBox.Show("원본 파일을 찾을 수 없습니다.", "이동 실패",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string attachmentDir = Path.Combine(
                    AppDbContext.CurrentDbDirectory, "attachments",
                    targetTaskId.ToString("N"));
                Directory.CreateDirectory(attachmentDir);

                string fileName = Path.GetFileName(sourceAbsPath);
                string targetAbsPath = Path.Combine(attachmentDir, fileName);

                // On a name clash in the target folder, one timestamp suffix is added. For
                // example, "a.png" becomes "a_<14-digit time>.png".
                if (File.Exists(targetAbsPath))
                {
                    string baseName  = Path.GetFileNameWithoutExtension(fileName);
                    string ext       = Path.GetExtension(fileName);
                    string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    targetAbsPath    = Path.Combine(attachmentDir, $"{baseName}_{timestamp}{ext}");
                    fileName         = Path.GetFileName(targetAbsPath);
                }

                // Runs before the database update, so the file is already under the target task's
                // folder when MoveAttachment records the new path.
                File.Move(sourceAbsPath, targetAbsPath);
                // This path is stored with forward slashes.
                newRelativePath = Path.Combine("attachments", targetTaskId.ToString("N"), fileName).Replace('\\', '/');
            }
            else
            {
                newRelativePath = item.Content;
            }

            ServiceLocator.Queue.MoveAttachment(item.Id, targetTaskId, newRelativePath);
            ViewModel.Reload();
        }

        // 이미지 미리보기 클릭 → 파일 열기
        private void ThumbImage_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Clicking a thumbnail opens its attachment through the same command the rest of
                // the view uses. Senders that are not an Image bound to an attachment row are
                // ignored.
                if (sender is System.Windows.Controls.Image img && img.DataContext is AttachmentItemVm vm)
                    ViewModel.OpenAttachmentCommand.Execute(vm);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void NewCheckItemBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter adds the typed item only when the command allows it; otherwise the key is left
            // untouched.
            if (e.Key == Key.Enter && ViewModel.AddChecklistItemCommand.CanExecute(null))
            {
                ViewModel.AddChecklistItemCommand.Execute(null);
                e.Handled = true;
            }
        }

        // 체크리스트 항목 인라인 편집 — Enter 저장, Esc 취소
        private void CheckItemEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The edit box's DataContext is the item being edited. Marking Escape handled stops it
            // from bubbling on to Window_KeyDown, where Escape would close the whole window
            // instead of just cancelling the edit.
            if (sender is not System.Windows.Controls.TextBox tb
                || tb.DataContext is not ChecklistItemEditorVm item) return;

            if (e.Key == Key.Enter)
            {
                ViewModel.SaveEditCheckItemCommand.Execute(item);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ViewModel.CancelEditCheckItemCommand.Execute(item);
                e.Handled = true;
            }
        }

        // 템플릿 이름 인라인 입력 — Enter 저장, Esc 취소
        private void TemplateNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves only when the confirm command can run. Escape always cancels and is
            // marked handled, so it does not close the window.
            if (e.Key == Key.Enter && ViewModel.ConfirmSaveAsTemplateCommand.CanExecute(null))
            {
                ViewModel.ConfirmSaveAsTemplateCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ViewModel.CancelSaveAsTemplateCommand.Execute(null);
                e.Handled = true;
            }
        }

        // 체크리스트 드래그 핸들(⣿) MouseDown → DragDrop 시작
        private void CheckItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A drag starts only when the press lands on a TextBlock whose text exactly equals the
            // grip glyph. Presses on the checkbox or the item text fall through to normal
            // handling.
            if (e.OriginalSource is not System.Windows.Controls.TextBlock grip
                || grip.Text != "⠿") return;

            // The row Border's Tag carries the item editor; a row without one cannot be dragged.
            if (sender is not Border border || border.Tag is not ChecklistItemEditorVm item) return;
            _draggedCheckItem = item;
            _dragSourceBorder = border;
            var data = new DataObject("ChecklistItem", item);
            // DoDragDrop blocks until the drop completes or is cancelled, and CheckItem_Drop runs
            // during that call. The fields are therefore cleared only after the drop has read
            // them.
            System.Windows.DragDrop.DoDragDrop(border, data, DragDropEffects.Move);
            _draggedCheckItem = null;
            _dragSourceBorder = null;
        }

        private void CheckItem_DragOver(object sender, DragEventArgs e)
        {
            // Offers Move only for the checklist payload; anything else shows a no-drop effect
            // over a row. Marking the event handled stops it bubbling to the window's DragOver.
            e.Effects = e.Data.GetDataPresent("ChecklistItem") ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled  = true;
        }

        private void CheckItem_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("ChecklistItem")) return;
            if (sender is not Border border || border.Tag is not ChecklistItemEditorVm target) return;
            // A drop with no drag in progress, or onto the dragged item itself, changes nothing.
            if (_draggedCheckItem == null || _draggedCheckItem.Id == target.Id) return;

            var collection = ViewModel.ChecklistItems;
            int fromIndex = collection.IndexOf(_draggedCheckItem);
            int toIndex   = collection.IndexOf(target);
            if (fromIndex < 0 || toIndex < 0) return;

            // ObservableCollection.Move removes the item at fromIndex and inserts it at toIndex.
            // For example, dragging index 0 onto index 3 leaves it at 3 with items 1 to 3 shifted
            // up, and the new order is then saved.
            collection.Move(fromIndex, toIndex);
            ViewModel.SaveChecklistOrder();
            e.Handled = true;
        }

        // =========================================================
        //  붙여넣기 (Ctrl+V / 📋 버튼)
        // =========================================================

        private void PasteButton_Click(object sender, RoutedEventArgs e)
        {
            try { PasteFromClipboard(); }
            catch (Exception ex) { ex.Handling(); }
        }

        /// <summary>
        /// Checks the clipboard in a fixed order: file list, then image, then http or https text.
        /// The first match wins and the rest are not looked at. Any other text does nothing.
        /// </summary>
        private void PasteFromClipboard()
        {
            // 파일 드롭 리스트 (탐색기에서 복사)
            if (Clipboard.ContainsFileDropList())
            {
                // Each path copied from the shell goes through the same routing as dropped files;
                // null entries are skipped.
                foreach (var srcFile in Clipboard.GetFileDropList()!.Cast<string>())
                {
                    if (srcFile is null) continue;
                    bool isImage = _imageExts.Contains(Path.GetExtension(srcFile));
                    CopyAndRegisterFile(srcFile, isImage);
                }
                return;
            }

            // 클립보드 이미지 (스크린샷 등)
            if (Clipboard.ContainsImage())
            {
                // GetImage can return null even when ContainsImage reported an image, in which
                // case nothing is saved.
                var bmp = Clipboard.GetImage();
                if (bmp is null) return;
                string attachmentDir = Path.Combine(
                    AppDbContext.CurrentDbDirectory, "attachments",
                    ViewModel.TaskId.ToString("N"));
                Directory.CreateDirectory(attachmentDir);
                // A second paste in the same second gets its own name instead of overwriting.
                string fileName = BuildUniqueAttachmentPath($"clipboard_{DateTime.Now:yyyyMMddHHmmss}.png").FileName;
                // Only FileName is taken from the unique-path result. Recombining it with the same
                // folder gives the same absolute path, and FileMode.Create writes the new PNG
                // there.
                string destPath = Path.Combine(attachmentDir, fileName);
                using var stream = new FileStream(destPath, FileMode.Create);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(stream);
                // Built the same way as in BuildUniqueAttachmentPath, so the stored path has the
                // same form as for dropped images.
                string relativePath = Path.Combine("attachments", ViewModel.TaskId.ToString("N"), fileName);
                ViewModel.AddImage(relativePath, null);
                return;
            }

            // URL 텍스트 → 링크 추가
            if (Clipboard.ContainsText())
            {
                // Surrounding whitespace is trimmed and the trimmed text is stored. Only absolute
                // http or https addresses become links, so an ftp address or plain words are
                // ignored silently.
                string text = Clipboard.GetText().Trim();
                if (Uri.TryCreate(text, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    ViewModel.AddLink(text, null);
                }
            }
        }
    }
}
