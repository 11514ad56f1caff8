/*
 * Builds the dashboard's bindable state from an IQueueService: the L1 and L2 card lists, the
 * current L3 task with the queue behind it, per-level storage sections, and footer and empty-state
 * texts. Queue events drive the updates. QueueStateChanged runs RefreshAll, which rebuilds L1,
 * then L2, then L3, then storage, and ChecklistChanged rebuilds only storage. The commands end the
 * running focus session through App.IdleDetector before they act on the focused task. Results come
 * back only through the queue's events, and user-facing messages go out through the StatusFlash
 * and UndoFlash events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TesQ.Core.Data;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;

namespace TesQ.UI.ViewModels
{
    public class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// The only source of data for this view model. It is not readonly, because ReplaceQueue
        /// swaps it and moves both event subscriptions to the new instance.
        /// </summary>
        private IQueueService _queue;

        // ── L1 Card List ──
        private IReadOnlyList<L1CardItem> _l1Items = Array.Empty<L1CardItem>();
        /// <summary>
        /// Assigned only by RefreshL1. When Set reports a change, it also raises the three
        /// properties computed from the L1 count, so bindings on them stay in step.
        /// </summary>
        public IReadOnlyList<L1CardItem> L1Items
        {
            get => _l1Items;
            private set { if (Set(ref _l1Items, value)) { OnPropertyChanged(nameof(IsNewUser)); OnPropertyChanged(nameof(EmptyStateMessage)); OnPropertyChanged(nameof(ShowProjectCompleteButton)); } }
        }

        // ── L2 Card List ──
        private IReadOnlyList<L2CardItem> _l2Items = Array.Empty<L2CardItem>();
        /// <summary>
        /// Assigned only by RefreshL2. A change also re-raises IsL2Empty, EmptyStateMessage and
        /// both complete-button flags, since each of them reads _l2Items.
        /// </summary>
        public IReadOnlyList<L2CardItem> L2Items
        {
            get => _l2Items;
            private set { if (Set(ref _l2Items, value)) { OnPropertyChanged(nameof(IsL2Empty)); OnPropertyChanged(nameof(EmptyStateMessage)); OnPropertyChanged(nameof(ShowCategoryCompleteButton)); OnPropertyChanged(nameof(ShowProjectCompleteButton)); } }
        }

        // ── L3 Card ──
        private string _currentTaskTitle = "—";
        private string _currentTaskTierText = "";
        private string _currentTaskDefersText = "";
        private IReadOnlyList<L3QueueItem> _l3QueueItems = Array.Empty<L3QueueItem>();

        /// <summary>
        /// Holds the tasks after the head in reverse queue order, so the task nearest the head is
        /// the last element.
        /// </summary>
        public IReadOnlyList<L3QueueItem> L3QueueItems
        {
            get => _l3QueueItems;
            private set => Set(ref _l3QueueItems, value);
        }
        public string CurrentTaskTitle
        {
            get => _currentTaskTitle;
            private set => Set(ref _currentTaskTitle, value);
        }
        public int CurrentTaskTier
        {
            get => _currentTaskTier;
            private set => Set(ref _currentTaskTier, value);
        }
        private int _currentTaskTier;
        public string CurrentTaskTierText
        {
            get => _currentTaskTierText;
            private set => Set(ref _currentTaskTierText, value);
        }
        public string CurrentTaskDefersText
        {
            get => _currentTaskDefersText;
            private set => Set(ref _currentTaskDefersText, value);
        }
        // ── Storage (메모/링크/이미지/파일/체크리스트) ──
        private string _currentTaskMemoHint = "";
        /// <summary>
        /// Changing the memo hint also raises HasMemoHint. Each of the three attachment texts below
        /// raises its own Has flag and HasAttachments.
        /// </summary>
        public string CurrentTaskMemoHint { get => _currentTaskMemoHint; private set { if (Set(ref _currentTaskMemoHint, value)) OnPropertyChanged(nameof(HasMemoHint)); } }
        private string _currentTaskLinkText = "";
        public string CurrentTaskLinkText { get => _currentTaskLinkText; private set { if (Set(ref _currentTaskLinkText, value)) { OnPropertyChanged(nameof(HasLinks)); OnPropertyChanged(nameof(HasAttachments)); } } }
        private string _currentTaskImageText = "";
        public string CurrentTaskImageText { get => _currentTaskImageText; private set { if (Set(ref _currentTaskImageText, value)) { OnPropertyChanged(nameof(HasImages)); OnPropertyChanged(nameof(HasAttachments)); } } }
        private string _currentTaskFileText = "";
        public string CurrentTaskFileText { get => _currentTaskFileText; private set { if (Set(ref _currentTaskFileText, value)) { OnPropertyChanged(nameof(HasFiles)); OnPropertyChanged(nameof(HasAttachments)); } } }
        private bool _hasCurrentTask;
        /// <summary>
        /// Id of the head task currently shown. It is null when the L3 queue is empty, and the
        /// commands check it before they call the queue.
        /// </summary>
        private Guid? _currentTaskId;
        public Guid? CurrentTaskId => _currentTaskId;

        /// <summary>
        /// True when the head task has a memo line or any link, image or file. It is set by
        /// LoadDetailHint and cleared when there is no task.
        /// </summary>
        public bool HasDetailHint { get => _hasDetailHint; private set => Set(ref _hasDetailHint, value); }
        /// <summary>
        /// For both flags, the focused node counts as having details when GetTaskIdsWithDetails
        /// returns any id for it.
        /// </summary>
        public bool FocusedL1HasDetails { get => _focusedL1HasDetails; private set => Set(ref _focusedL1HasDetails, value); }
        public bool FocusedL2HasDetails { get => _focusedL2HasDetails; private set => Set(ref _focusedL2HasDetails, value); }
        private bool _hasDetailHint;
        private bool _focusedL1HasDetails;
        private bool _focusedL2HasDetails;
        public string CurrentL2Title
        {
            get => _currentL2Title;
            private set => Set(ref _currentL2Title, value);
        }
        private string _currentL2Title = "";

        public IReadOnlyList<StorageSectionVm> StorageSections
        {
            get => _storageSections;
            private set => Set(ref _storageSections, value);
        }
        private IReadOnlyList<StorageSectionVm> _storageSections = Array.Empty<StorageSectionVm>();

        public bool HasMemoHint => !string.IsNullOrEmpty(_currentTaskMemoHint);
        public bool HasLinks => !string.IsNullOrEmpty(_currentTaskLinkText);
        public bool HasImages => !string.IsNullOrEmpty(_currentTaskImageText);
        public bool HasFiles => !string.IsNullOrEmpty(_currentTaskFileText);
        /// <summary>
        /// Derived from the three count texts, so it is true as soon as any one of them is
        /// non-empty.
        /// </summary>
        public bool HasAttachments => HasLinks || HasImages || HasFiles;


        // ── Footer ──
        private string _footerText = "—";
        public string FooterText
        {
            get => _footerText;
            set => Set(ref _footerText, value);
        }

        private string _tierSummaryText = "";
        public string TierSummaryText
        {
            get => _tierSummaryText;
            private set => Set(ref _tierSummaryText, value);
        }

        private string _currentWorkspaceName = "";
        public string CurrentWorkspaceName
        {
            get => _currentWorkspaceName;
            set => Set(ref _currentWorkspaceName, value);
        }

        public bool HasCurrentTask
        {
            get => _hasCurrentTask;
            // A change re-raises IsL3Empty, EmptyStateMessage and ShowCategoryCompleteButton,
            // which all read _hasCurrentTask.
            private set { if (Set(ref _hasCurrentTask, value)) { OnPropertyChanged(nameof(IsL3Empty)); OnPropertyChanged(nameof(EmptyStateMessage)); OnPropertyChanged(nameof(ShowCategoryCompleteButton)); } }
        }

        // ── Empty State ──
        public bool IsL3Empty => !_hasCurrentTask;
        public bool IsL2Empty => _l2Items.Count == 0;
        public bool IsNewUser => _l1Items.Count == 0;
        /// <summary>
        /// Cases are checked in order: no L1 items wins first, then no L2 items, and otherwise the
        /// L3 queue is the one that ran out. For example, L1 with items and L2 empty gives the
        /// second message.
        /// </summary>
        public string EmptyStateMessage
        {
            get
            {
                if (IsNewUser) return "시작해볼까요?";
                if (IsL2Empty) return "모든 카테고리를 처리했습니다";
                return "할 일을 모두 처리했습니다";
            }
        }
        /// <summary>
        /// Shown when the focused category has no task left but L2 still lists categories.
        /// </summary>
        public bool ShowCategoryCompleteButton => IsL3Empty && !IsL2Empty;
        /// <summary>
        /// Shown when L2 is empty while at least one L1 item exists, so a brand-new user with no L1
        /// items never sees it.
        /// </summary>
        public bool ShowProjectCompleteButton => IsL2Empty && _l1Items.Count > 0;

        // ── Commands ──
        public ICommand SelectL1Command { get; }
        public ICommand SelectL2Command { get; }
        public ICommand DeferCommand { get; }
        public ICommand DoneCommand { get; }
        public ICommand KillCommand { get; }
        public ICommand UpdateTitleCommand { get; }
        public ICommand CompleteCurrentCategoryCommand { get; }
        public ICommand CompleteCurrentProjectCommand { get; }
        public ICommand OpenStorageItemCommand { get; }
        public ICommand ToggleStorageCheckItemCommand { get; }

        // ── Status Flash Event ──
        public event Action<string>? StatusFlash;
        public event Action<string>? UndoFlash;

        /// <summary>
        /// Subscribes to the queue first, so any refresh the queue triggers later reaches this
        /// instance. Each command catches its own exceptions so that a failure never escapes the
        /// command handler.
        /// </summary>
        public DashboardViewModel(IQueueService queue)
        {
            _queue = queue;
            _queue.QueueStateChanged += OnQueueStateChanged;
            _queue.ChecklistChanged += OnChecklistChanged;

            // The focus session is ended with a reason before the focus moves. The parameter must
            // be a Guid, and any other value throws into the handler.
            SelectL1Command = new RelayCommand(id =>
            {
                try
                {
                    _queue.EndCurrentFocusSession("L1Changed", App.IdleDetector.EndSession());
                    _queue.SetFocusedL1Id((Guid)id);
                }
                catch (Exception ex) { ex.Handling(); }
            });

            SelectL2Command = new RelayCommand(id =>
            {
                try
                {
                    _queue.EndCurrentFocusSession("L2Changed", App.IdleDetector.EndSession());
                    _queue.SetFocusedL2Id((Guid)id);
                }
                catch (Exception ex) { ex.Handling(); }
            });

            // Enabled only while a task is shown. The title is read before the queue call, so the
            // toast names the deferred task even if the call raises QueueStateChanged and a
            // refresh replaces _currentTaskTitle with the next head.
            DeferCommand = new RelayCommand(() =>
            {
                try
                {
                    if (_currentTaskId.HasValue)
                    {
                        var taskName = _currentTaskTitle;
                        _queue.EndCurrentFocusSession("Deferred", App.IdleDetector.EndSession());
                        _queue.DeferTask(_currentTaskId.Value);
                        UndoFlash?.Invoke($"→ \"{TruncateForToast(taskName)}\" 미룸");
                    }
                }
                catch (Exception ex) { ex.Handling(); }
            }, () => _hasCurrentTask);

            // Completion follows the same order as defer: capture the title, end the session with
            // the "Done" reason, then act. A checklist that is not finished shows its message
            // through StatusFlash instead of the general handler, and no undo toast is sent.
            DoneCommand = new RelayCommand(() =>
            {
                try
                {
                    if (_currentTaskId.HasValue)
                    {
                        var taskName = _currentTaskTitle;
                        _queue.EndCurrentFocusSession("Done", App.IdleDetector.EndSession());
                        _queue.CompleteTask(_currentTaskId.Value);
                        UndoFlash?.Invoke($"✓ \"{TruncateForToast(taskName)}\" 완료");
                    }
                }
                catch (Core.Exceptions.ChecklistIncompleteException ex)
                {
                    StatusFlash?.Invoke(ex.UserMessage);
                }
                catch (Exception ex) { ex.Handling(); }
            }, () => _hasCurrentTask);

            // Kill follows the same capture-end-act order, with the "Killed" reason and a removal
            // toast.
            KillCommand = new RelayCommand(() =>
            {
                try
                {
                    if (_currentTaskId.HasValue)
                    {
                        var taskName = _currentTaskTitle;
                        _queue.EndCurrentFocusSession("Killed", App.IdleDetector.EndSession());
                        _queue.KillTask(_currentTaskId.Value);
                        UndoFlash?.Invoke($"✕ \"{TruncateForToast(taskName)}\" 삭제");
                    }
                }
                catch (Exception ex) { ex.Handling(); }
            }, () => _hasCurrentTask);

            // The title is ignored unless a task is shown and the parameter is a non-blank string.
            // The display picks up the new title through the queue's state event, not by setting
            // CurrentTaskTitle here.
            UpdateTitleCommand = new RelayCommand(param =>
            {
                try
                {
                    if (_currentTaskId.HasValue && param is string newTitle && !string.IsNullOrWhiteSpace(newTitle))
                    {
                        _queue.UpdateTaskTitle(_currentTaskId.Value, newTitle);
                    }
                }
                catch (Exception ex) { ex.Handling(); }
            });

            // The target category is read from the queue's focused L2 id at execution time, not
            // from the card list. The command is enabled only while ShowCategoryCompleteButton is
            // true.
            CompleteCurrentCategoryCommand = new RelayCommand(() =>
            {
                try
                {
                    var l2Id = _queue.GetFocusedL2Id();
                    if (l2Id.HasValue)
                        _queue.CompleteCurrentCategory(l2Id.Value);
                }
                catch (Core.Exceptions.ChecklistIncompleteException ex)
                {
                    StatusFlash?.Invoke(ex.UserMessage);
                }
                catch (Exception ex) { ex.Handling(); }
            }, () => ShowCategoryCompleteButton);

            // Mirrors the category command one level up: it uses the focused L1 id and is enabled
            // by ShowProjectCompleteButton.
            CompleteCurrentProjectCommand = new RelayCommand(() =>
            {
                try
                {
                    var l1Id = _queue.GetFocusedL1Id();
                    if (l1Id.HasValue)
                        _queue.CompleteCurrentProject(l1Id.Value);
                }
                catch (Core.Exceptions.ChecklistIncompleteException ex)
                {
                    StatusFlash?.Invoke(ex.UserMessage);
                }
                catch (Exception ex) { ex.Handling(); }
            }, () => ShowProjectCompleteButton);

            // The action depends on the item's Type. Links are opened with the shell, scripts are
            // run through PowerShell after a confirmation, and every other type is opened as a
            // resolved attachment path with its default program.
            OpenStorageItemCommand = new RelayCommand(param =>
            {
                try
                {
                    if (param is not StorageItemVm item) return;

                    if (item.Type == "Link")
                    {
                        if (!string.IsNullOrEmpty(item.Content))
                            Process.Start(new ProcessStartInfo(item.Content) { UseShellExecute = true });
                    }
                    else if (item.Type == "Script")
                    {
                        // Attachment contents are stored paths that must be resolved first. A
                        // missing file ends the command silently.
                        var resolved = AppDbContext.ResolveAttachmentPath(item.Content);
                        if (!File.Exists(resolved)) return;
                        var result = TesQ.UI.TesQMessageBox.Show($"'{Path.GetFileName(resolved)}' 스크립트를 실행할까요?", "스크립트 실행",
                            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question);
                        if (result != System.Windows.MessageBoxResult.OK) return;

                        // PowerShell runs with no window, with the script's own folder as its
                        // working directory, and with the execution policy set for this process
                        // only through the argument.
                        var psi = new ProcessStartInfo("powershell.exe")
                        {
                            Arguments = $"-ExecutionPolicy Bypass -File \"{resolved}\"",
                            WorkingDirectory = Path.GetDirectoryName(resolved)!,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        var proc = Process.Start(psi);
                        StatusFlash?.Invoke("스크립트 실행 중...");
                        // Waiting for the process happens off the UI thread so the dashboard stays
                        // responsive. Exit code 0 gives the completion message, and any other code
                        // is put into the failure message, for example "… (종료 코드: 1)".
                        Task.Run(() =>
                        {
                            proc!.WaitForExit();
                            var msg = proc.ExitCode == 0 ? "스크립트 실행 완료" : $"스크립트 실행 실패 (종료 코드: {proc.ExitCode})";
                            proc.Dispose();
                            // The result is raised back on the application dispatcher, because
                            // StatusFlash handlers are otherwise called on the UI thread.
                            global::System.Windows.Application.Current.Dispatcher.Invoke(() => StatusFlash?.Invoke(msg));
                        });
                    }
                    else
                    {
                        var resolved = AppDbContext.ResolveAttachmentPath(item.Content);
                        if (File.Exists(resolved))
                            Process.Start(new ProcessStartInfo(resolved) { UseShellExecute = true });
                    }
                }
                catch (Exception ex) { ex.Handling(); }
            });

            ToggleStorageCheckItemCommand = new RelayCommand(param =>
            {
                try
                {
                    if (param is not StorageCheckItemVm sci) return;
                    // The check box flips at once, before the queue call. If the queue throws, the
                    // catch flips it back so the box again matches the stored state.
                    sci.IsChecked = !sci.IsChecked;
                    _queue.ToggleChecklistItem(sci.Id);
                }
                catch (Exception ex)
                {
                    if (param is StorageCheckItemVm sci) sci.IsChecked = !sci.IsChecked;
                    ex.Handling();
                }
            });
        }

        /// <summary>
        /// Any queue state change rebuilds the whole dashboard, and errors go to the shared
        /// handler.
        /// </summary>
        private void OnQueueStateChanged(object? sender, EventArgs e)
        {
            try { RefreshAll(); }
            catch (Exception ex) { ex.Handling(); }
        }

        /// <summary>
        /// The event carries the id of the node whose checklist changed. Only storage is rebuilt,
        /// and only when that id is the current task or the focused L1 or L2, because those are the
        /// three sections on screen.
        /// </summary>
        private void OnChecklistChanged(object? sender, Guid taskId)
        {
            var l1Id = _queue.GetFocusedL1Id();
            var l2Id = _queue.GetFocusedL2Id();
            if (taskId == _currentTaskId || taskId == l1Id || taskId == l2Id)
            {
                try { RefreshStorage(); } catch (Exception ex) { ex.Handling(); }
            }
        }

        /// <summary>
        /// Unsubscribing from the old queue first stops its events from reaching this instance
        /// after the swap. No refresh happens here, so the bound state still shows the old queue's
        /// data until RefreshAll runs.
        /// </summary>
        public void ReplaceQueue(IQueueService newQueue)
        {
            _queue.QueueStateChanged -= OnQueueStateChanged;
            _queue.ChecklistChanged -= OnChecklistChanged;
            _queue = newQueue;
            _queue.QueueStateChanged += OnQueueStateChanged;
            _queue.ChecklistChanged += OnChecklistChanged;
        }

        // ── Refresh ──
        public void RefreshAll()
        {
            // The order matters. RefreshStorage reads the focused flags and titles in L1Items and
            // L2Items and the _currentTaskId set by RefreshL3, so it has to run last.
            try
            {
                RefreshL1();
                RefreshL2();
                RefreshL3();
                RefreshStorage();
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void RefreshL1()
        {
            // Each card is marked focused by comparing its id with the queue's focused L1 id. No
            // card is marked when that id is null.
            var l1List = _queue.GetL1List();
            var focusedId = _queue.GetFocusedL1Id();

            L1Items = l1List.Select(t => new L1CardItem(t.Id, t.Title, t.Id == focusedId)).ToList();
            FocusedL1HasDetails = focusedId.HasValue && _queue.GetTaskIdsWithDetails([focusedId.Value]).Count > 0;
        }

        /// <summary>
        /// Builds the L2 cards and the focused category title the same way as the L1 cards.
        /// </summary>
        private void RefreshL2()
        {
            // Called before the list and the focused id are read, so both reflect whatever focus
            // this call establishes.
            _queue.EnsureFocusL2();
            var l2List = _queue.GetL2List();
            var focusedId = _queue.GetFocusedL2Id();

            L2Items = l2List.Select(t => new L2CardItem(t.Id, t.Title, t.Id == focusedId)).ToList();
            FocusedL2HasDetails = focusedId.HasValue && _queue.GetTaskIdsWithDetails([focusedId.Value]).Count > 0;

            // The title comes from the card marked focused. It is empty when no card matches.
            var focused = L2Items.FirstOrDefault(x => x.IsFocused);
            CurrentL2Title = focused?.Title ?? "";
        }

        /// <summary>
        /// The head of GetL3Queue becomes the current task, and the rest become the stacked cards
        /// behind it.
        /// </summary>
        private void RefreshL3()
        {
            var l3List = _queue.GetL3Queue();
            if (l3List.Count > 0)
            {
                var head = l3List[0];
                // A focus session starts only when the head differs from the task already shown,
                // so repeated refreshes on the same head do not restart it. A failure to start is
                // ignored, and the card still updates.
                if (head.Id != _currentTaskId)
                {
                    try
                    {
                        _queue.StartFocusSession(head.Id);
                        App.IdleDetector.StartSession();
                        App.ForegroundWatcher.ResetSession();
                    }
                    catch (Exception) { }
                }

                // The id is stored before the properties below are set, so anything that reads
                // CurrentTaskId after those notifications sees the new head.
                _currentTaskId = head.Id;
                CurrentTaskTitle = head.Title;
                CurrentTaskTier = head.Tier;
                CurrentTaskTierText = TesQ.UI.Infrastructure.TierLabelHelper.GetLabel(head.Tier);
                CurrentTaskDefersText = $"{head.DeferCount}× deferred";
                HasCurrentTask = true;
                LoadDetailHint(head.Id);

                // Counts tasks per tier across the whole queue, head included, in ascending tier
                // order. For example, tiers [1, 1, 2] give "label(1): 2  ·  label(2): 1".
                var tierGroups = l3List.GroupBy(t => t.Tier)
                    .OrderBy(g => g.Key)
                    .Select(g => $"{TesQ.UI.Infrastructure.TierLabelHelper.GetLabel(g.Key)}: {g.Count()}");
                TierSummaryText = string.Join("  ·  ", tierGroups);

                // The tasks after the head. For a queue of 5 there are 4, and that count is also
                // used for the footer.
                var rest = l3List.Skip(1).ToList();
                int restCount = rest.Count;

                // Build reversed list so nearest is at end, drawn on top
                var reversedRest = rest.AsEnumerable().Reverse().ToList();
                // Each item is sized by its distance from the head. Reversed index i maps back to
                // position restCount - 1 - i. With 4 tasks, i = 3 gives 0, the largest size
                // (155×92), 1 gives 125×78, and anything farther gives 100×65.
                L3QueueItems = reversedRest.Select((t, i) =>
                {
                    var (w, h) = GetL3Size(restCount - 1 - i);
                    // Marks the first item of a new tier by comparing it with the previous item in
                    // reversed order. The first item is never marked.
                    bool isNewTierGroup = i > 0 && reversedRest[i - 1].Tier != t.Tier;
                    return new L3QueueItem(t.Id, t.Title, t.Tier, t.DeferCount, w, h, isNewTierGroup);
                }).ToList();

                // Counts only the tasks behind the head. For example, 5 tasks in the queue give "4
                // tasks remaining".
                FooterText = $"{l3List.Count - 1} tasks remaining";
            }
            else
            {
                // With no task left, the id, hints, stacked cards and summary are all cleared. The
                // storage rebuild that follows then skips the L3 section.
                _currentTaskId = null;
                HasCurrentTask = false;
                CurrentTaskMemoHint = "";
                CurrentTaskLinkText = "";
                CurrentTaskImageText = "";
                CurrentTaskFileText = "";
                HasDetailHint = false;
                L3QueueItems = Array.Empty<L3QueueItem>();
                FooterText = "0 tasks remaining";
                TierSummaryText = "";
            }
        }

        /// <summary>
        /// Builds the compact hint for the head task from its attachments. Any failure clears every
        /// hint, so values from a previous task never stay on screen.
        /// </summary>
        private void LoadDetailHint(Guid taskId)
        {
            try
            {
                var attachments = _queue.GetAttachments(taskId);
                var memo = attachments.FirstOrDefault(a => a.Type == "Memo");
                // Only the first line of the first memo is used, trimmed. For example, "Call
                // back\r\nnotes" becomes "Call back". A blank memo gives no hint.
                CurrentTaskMemoHint = memo != null && !string.IsNullOrWhiteSpace(memo.Content)
                    ? memo.Content.Split('\n')[0].Trim()
                    : "";
                // Each count becomes a label only when it is above zero. An empty string is what
                // turns the matching Has flag off.
                int linkCount = attachments.Count(a => a.Type == "Link");
                int imageCount = attachments.Count(a => a.Type == "Image");
                int fileCount = attachments.Count(a => a.Type == "File");
                CurrentTaskLinkText = linkCount > 0 ? $"링크 {linkCount}" : "";
                CurrentTaskImageText = imageCount > 0 ? $"이미지 {imageCount}" : "";
                CurrentTaskFileText = fileCount > 0 ? $"파일 {fileCount}" : "";
                // Read after the four setters above, so the derived flags already reflect the new
                // texts.
                HasDetailHint = HasMemoHint || HasAttachments;
            }
            catch
            {
                CurrentTaskMemoHint = "";
                CurrentTaskLinkText = "";
                CurrentTaskImageText = "";
                CurrentTaskFileText = "";
                HasDetailHint = false;
            }
        }

        /// <summary>
        /// Builds up to three sections, in the order L1, L2, L3, each with its memo, its ordered
        /// attachments and its checklist. The list replaces StorageSections in one assignment.
        /// </summary>
        private void RefreshStorage()
        {
            try
            {
                var sections = new List<StorageSectionVm>();

                // A level with no id is skipped, so sections only appear for nodes that exist.
                void BuildSection(string level, Guid? nodeId, string? nodeTitle)
                {
                    if (nodeId == null) return;

                    var attachments = _queue.GetAttachments(nodeId.Value);
                    var memo = attachments.FirstOrDefault(a => a.Type == "Memo");
                    // The memo is kept apart from the item list. The other attachments sort by
                    // type (Link, Image, File, then any other type), and by SortOrder within each
                    // type. A null label becomes an empty string.
                    var items = attachments
                        .Where(a => a.Type != "Memo")
                        .OrderBy(a => a.Type switch { "Link" => 0, "Image" => 1, "File" => 2, _ => 3 })
                        .ThenBy(a => a.SortOrder)
                        .Select(a => new StorageItemVm(a.Type, a.Content, a.Label ?? ""))
                        .ToList();

                    var checklist = _queue.GetChecklist(nodeId.Value)
                        .Select(c => new StorageCheckItemVm { Id = c.Id, Text = c.Text, IsChecked = c.IsChecked })
                        .ToList();

                    sections.Add(new StorageSectionVm
                    {
                        Level = level,
                        NodeTitle = (nodeTitle ?? "").TrimStart('#'),
                        MemoText = memo?.Content ?? "",
                        Attachments = items,
                        ChecklistItems = checklist
                    });
                }

                // The titles come from the current card lists, while the ids come from the queue.
                // When this runs from OnChecklistChanged, the titles are the ones from the last
                // full refresh.
                var l1Focused = L1Items.FirstOrDefault(x => x.IsFocused);
                BuildSection("L1", _queue.GetFocusedL1Id(), l1Focused?.Title);

                var l2Focused = L2Items.FirstOrDefault(x => x.IsFocused);
                BuildSection("L2", _queue.GetFocusedL2Id(), l2Focused?.Title);

                // The L3 section uses the shown head's id and title, and is left out when the
                // queue is empty.
                if (_currentTaskId != null)
                    BuildSection("L3", _currentTaskId, _currentTaskTitle);

                StorageSections = sections;
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private static string TruncateForToast(string s)
        {
            // Titles longer than 20 characters are cut to their first 20 and followed by an
            // ellipsis. A 25-character title becomes 20 characters plus "…", while a title of
            // exactly 20 stays unchanged.
            return s.Length > 20 ? s[..20] + "…" : s;
        }

        // Size mapping: distance from head → (width, height)
        private static (double width, double height) GetL3Size(int dist) => dist switch
        {
            0 => (155, 92),
            1 => (125, 78),
            _ => (100, 65)
        };
    }
}
