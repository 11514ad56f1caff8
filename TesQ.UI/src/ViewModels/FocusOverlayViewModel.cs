/*
 * Shows the first task of the L3 queue as the focused task, with its L1/L2 context line and its
 * non-memo attachments, and lets the user finish, kill or defer it or open an attachment. Refresh
 * pulls everything from the queue service and runs whenever that service raises QueueStateChanged.
 * The task id Refresh stores is the shared state the Done, Kill and Defer commands act on; all
 * three end the current focus session before changing the task. ReplaceQueue moves the event
 * subscription to a new service, and the shown data stays as it was until Refresh runs again.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using TesQ.Core.Data;
using TesQ.Core.Entities;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;
using TesQ.UI;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TesQ.UI.ViewModels;

public class FocusOverlayViewModel : ViewModelBase
{
    /// <summary>
    /// Not readonly because ReplaceQueue swaps it, and the event subscription has to move with it.
    /// </summary>
    private IQueueService _queue;
    /// <summary>
    /// Id of the task on screen, taken from the first L3 entry by Refresh; null when the L3 queue
    /// is empty, and the commands then do nothing.
    /// </summary>
    private Guid? _taskId;
    private bool _hasTask;

    private string _taskTitle   = "";
    private string _tierText    = "";
    private string _focusContext = "";

    public string TaskTitle    { get => _taskTitle;    private set => Set(ref _taskTitle,    value); }
    public string TierText     { get => _tierText;     private set => Set(ref _tierText,     value); }
    /// <summary>
    /// HasFocusContext is computed from this field, so the setter raises its change notice by hand.
    /// </summary>
    public string FocusContext { get => _focusContext; private set { Set(ref _focusContext, value); OnPropertyChanged(nameof(HasFocusContext)); } }
    public bool   HasTask      { get => _hasTask;      private set => Set(ref _hasTask,      value); }
    public bool   HasFocusContext => !string.IsNullOrEmpty(_focusContext);

    /// <summary>
    /// Assigned directly instead of through Set, so Refresh raises the notices for this property
    /// and HasAttachments itself.
    /// </summary>
    public IReadOnlyList<StorageItemVm> Attachments { get; private set; } = Array.Empty<StorageItemVm>();
    public bool HasAttachments => Attachments.Count > 0;

    public ICommand DoneCommand           { get; }
    public ICommand KillCommand           { get; }
    public ICommand DeferCommand          { get; }
    public ICommand OpenAttachmentCommand { get; }

    public FocusOverlayViewModel(IQueueService queue)
    {
        _queue = queue;
        // Refresh is not called here, so the properties stay empty until Refresh is called or the
        // queue raises its first state change.
        _queue.QueueStateChanged += OnQueueStateChanged;

        // The focus session is closed with a reason string and the idle detector's session result
        // before the task changes status; Kill and Defer follow the same order with their own
        // reason.
        DoneCommand = new RelayCommand(() =>
        {
            try
            {
                // CanExecute already checks _hasTask, but Execute can be called without it, so the
                // id is checked again.
                if (!_taskId.HasValue) return;
                _queue.EndCurrentFocusSession("Done", App.IdleDetector.EndSession());
                _queue.CompleteTask(_taskId.Value);
            }
            catch (Exception ex) { ex.Handling(); }
        }, () => _hasTask);

        KillCommand = new RelayCommand(() =>
        {
            try
            {
                if (!_taskId.HasValue) return;
                _queue.EndCurrentFocusSession("Killed", App.IdleDetector.EndSession());
                _queue.KillTask(_taskId.Value);
            }
            catch (Exception ex) { ex.Handling(); }
        }, () => _hasTask);

        DeferCommand = new RelayCommand(() =>
        {
            try
            {
                if (!_taskId.HasValue) return;
                _queue.EndCurrentFocusSession("Deferred", App.IdleDetector.EndSession());
                _queue.DeferTask(_taskId.Value);
            }
            catch (Exception ex) { ex.Handling(); }
        }, () => _hasTask);

        // Branches on the attachment type: "Link" is opened through the shell, "Script" runs in
        // PowerShell after a confirmation, and any other type is resolved as a file path and
        // opened through the shell only if it exists.
        OpenAttachmentCommand = new RelayCommand(param =>
        {
            try
            {
                if (param is not StorageItemVm vm) return;

                if (vm.Type == "Link")
                {
                    if (!string.IsNullOrEmpty(vm.Content))
                        Process.Start(new ProcessStartInfo(vm.Content) { UseShellExecute = true });
                }
                else if (vm.Type == "Script")
                {
                    // A script file that no longer exists at its resolved path is skipped without
                    // any message.
                    var scriptPath = AppDbContext.ResolveAttachmentPath(vm.Content);
                    if (!File.Exists(scriptPath)) return;

                    var result = TesQMessageBox.Show(
                        $"'{Path.GetFileName(scriptPath)}' 스크립트를 실행할까요?",
                        "스크립트 실행",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Question);
                    // Only OK goes on; Cancel or closing the box leaves the script unrun.
                    if (result != MessageBoxResult.OK) return;

                    // ArgumentList passes each token as its own argument, so a path with spaces
                    // reaches PowerShell whole; the working directory is the script's folder, so
                    // relative paths inside the script resolve there.
                    var psi = new ProcessStartInfo("powershell.exe")
                    {
                        ArgumentList     = { "-ExecutionPolicy", "Bypass", "-File", scriptPath },
                        WorkingDirectory = Path.GetDirectoryName(scriptPath)!,
                        UseShellExecute  = false,
                        CreateNoWindow   = true,
                    };
                    var proc = Process.Start(psi);
                    // The wait runs on a pool thread so the UI does not block while the script
                    // runs; the result box is sent back to the UI thread through the dispatcher.
                    Task.Run(() =>
                    {
                        proc!.WaitForExit();
                        // The exit code is read before Dispose; 0 gives an information box and any
                        // other code a warning box that shows the code.
                        var exitCode = proc.ExitCode;
                        var msg = exitCode == 0
                            ? "스크립트 실행 완료"
                            : $"스크립트 실행 실패 (종료 코드: {exitCode})";
                        proc.Dispose();
                        Application.Current.Dispatcher.Invoke(() =>
                            TesQMessageBox.Show(msg, "스크립트 결과", MessageBoxButton.OK,
                                exitCode == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning));
                    });
                }
                else
                {
                    var path = AppDbContext.ResolveAttachmentPath(vm.Content);
                    if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch (Exception ex) { ex.Handling(); }
        });
    }

    private void OnQueueStateChanged(object? sender, EventArgs e)
    {
        try { Refresh(); }
        catch (Exception ex) { ex.Handling(); }
    }

    /// <summary>
    /// The handler is removed from the old service before the swap, so its later state changes no
    /// longer refresh this overlay.
    /// </summary>
    public void ReplaceQueue(IQueueService newQueue)
    {
        _queue.QueueStateChanged -= OnQueueStateChanged;
        _queue = newQueue;
        _queue.QueueStateChanged += OnQueueStateChanged;
    }

    /// <summary>
    /// The context line joins both titles with "›" only when both are non-empty: ("A", "B") gives
    /// "A › B", ("A", "") gives "A", and a null L1 title gives "".
    /// </summary>
    public void Refresh()
    {
        try
        {
            var (l1Title, l2Title) = _queue.GetFocusedTitles();
            FocusContext = string.IsNullOrEmpty(l1Title) || string.IsNullOrEmpty(l2Title)
                ? l1Title ?? ""
                : $"{l1Title} › {l2Title}";

            var l3 = _queue.GetL3Queue();
            // Only the head of the L3 queue is shown; the rest of the queue is ignored here.
            if (l3.Count > 0)
            {
                var t = l3[0];
                _taskId    = t.Id;
                TaskTitle  = t.Title;
                TierText   = TierLabelHelper.GetLabel(t.Tier);
                HasTask    = true;

                var rawAttachments = _queue.GetAttachments(_taskId.Value);
                // Memos are dropped, the rest are ordered Link, Image, File, Script, then any
                // other type, with SortOrder breaking ties inside a type, and a null label becomes
                // "".
                Attachments = rawAttachments
                    .Where(a => a.Type != "Memo")
                    .OrderBy(a => a.Type switch { "Link" => 0, "Image" => 1, "File" => 2, "Script" => 3, _ => 4 })
                    .ThenBy(a => a.SortOrder)
                    .Select(a => new StorageItemVm(a.Type, a.Content, a.Label ?? ""))
                    .ToList();
            }
            else
            {
                // An empty queue clears every field, and HasTask false disables Done, Kill and
                // Defer.
                _taskId = null; TaskTitle = ""; TierText = ""; HasTask = false;
                Attachments = Array.Empty<StorageItemVm>();
            }

            OnPropertyChanged(nameof(Attachments));
            OnPropertyChanged(nameof(HasAttachments));
        }
        catch (Exception ex) { ex.Handling(); }
    }
}
