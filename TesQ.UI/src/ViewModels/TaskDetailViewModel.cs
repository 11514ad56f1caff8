/*
 * Backs a detail panel for one task, identified by the task id, covering its memo, attachments,
 * checklist and alarm. All reads and writes go through IQueueService. Load pulls everything and
 * rebuilds the bound state, and attachment-changing commands call Reload afterwards, while
 * checklist commands patch ChecklistItems in place. Memo edits are debounced by a one-second
 * DispatcherTimer and written by FlushMemoIfDirty. Clearing the checklist, picking a template and
 * adding or running a script only raise events, so a subscriber decides and then calls back
 * methods such as ClearChecklist or ApplyTemplate.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using TesQ.Core.Data;
using TesQ.Core.Engines;
using TesQ.Core.Entities;
using TesQ.Core.Services;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TesQ.UI.Infrastructure;
namespace TesQ.UI.ViewModels;

public class TaskDetailViewModel : ViewModelBase
{
    private readonly IQueueService _queue;
    private readonly Guid          _taskId;

    public string TaskTitle { get; }
    public Guid   TaskId    => _taskId;

    private string _memoText = "";
    public string MemoText
    {
        get => _memoText;
        set
        {
            // Set returns false when the text is unchanged, so re-assigning the same memo neither
            // marks it dirty nor schedules a save.
            if (!Set(ref _memoText, value)) return;
            _memoEdited = true;
            // Stopping before starting restarts the one-second wait on every keystroke, so the
            // save happens one second after the last change. For example, edits at 0.0 s, 0.5 s
            // and 0.9 s produce a single save at about 1.9 s.
            _memoDebounce.Stop();
            _memoDebounce.Start();
        }
    }

    /// <summary>
    /// Dirty flag read by FlushMemoIfDirty; only the MemoText setter sets it and Load clears it
    /// after reading the stored memo.
    /// </summary>
    private bool _memoEdited;


    private readonly DispatcherTimer _memoDebounce;


    /// <summary>
    /// Holds every non-memo attachment in display order, replaced as a whole list by Load rather
    /// than mutated.
    /// </summary>
    private IReadOnlyList<AttachmentItemVm> _attachments = Array.Empty<AttachmentItemVm>();
    public IReadOnlyList<AttachmentItemVm> Attachments
    {
        get => _attachments;
        private set
        {
            Set(ref _attachments, value);
            // HasNoAttachments and AttachmentCountText are computed from the list, so they must be
            // re-raised by hand whenever the list is replaced.
            OnPropertyChanged(nameof(HasNoAttachments));
            OnPropertyChanged(nameof(AttachmentCountText));
        }
    }

    public bool HasNoAttachments => _attachments.Count == 0;
    public string AttachmentCountText => $"{_attachments.Count}개";

    private bool _isLinkInputVisible;
    public bool IsLinkInputVisible
    {
        get => _isLinkInputVisible;
        set => Set(ref _isLinkInputVisible, value);
    }

    private string _newLinkUrl = "";
    public string NewLinkUrl
    {
        get => _newLinkUrl;
        // AddLinkCommand's CanExecute reads this field, so WPF is asked to re-query commands
        // whenever the URL changes; the other setters that call InvalidateRequerySuggested do the
        // same for their commands.
        set { Set(ref _newLinkUrl, value); CommandManager.InvalidateRequerySuggested(); }
    }
    private string _newLinkLabel = "";
    public string NewLinkLabel { get => _newLinkLabel; set => Set(ref _newLinkLabel, value); }

    private bool _isScriptInputVisible;
    public bool IsScriptInputVisible
    {
        get => _isScriptInputVisible;
        set => Set(ref _isScriptInputVisible, value);
    }

    private string _newScriptFileName = "";
    public string NewScriptFileName
    {
        get => _newScriptFileName;
        set { Set(ref _newScriptFileName, value); CommandManager.InvalidateRequerySuggested(); }
    }

    private string _newScriptContent = "";
    public string NewScriptContent
    {
        get => _newScriptContent;
        set => Set(ref _newScriptContent, value);
    }

    public ObservableCollection<ChecklistItemEditorVm> ChecklistItems { get; } = new();

    public bool HasChecklist   => ChecklistItems.Count > 0;
    public bool HasNoChecklist => ChecklistItems.Count == 0;
    /// <summary>
    /// Counts checked items against the total, for example 2 of 5 checked gives "2 / 5"; an empty
    /// list shows "0 / 0".
    /// </summary>
    public string ChecklistProgressText
        => ChecklistItems.Count == 0 ? "0 / 0"
           : $"{ChecklistItems.Count(x => x.IsChecked)} / {ChecklistItems.Count}";

    private string _newCheckItemText = "";
    public string NewCheckItemText
    {
        get => _newCheckItemText;
        set { Set(ref _newCheckItemText, value); CommandManager.InvalidateRequerySuggested(); }
    }

    private bool _isSaveAsTemplateVisible;
    public bool IsSaveAsTemplateVisible
    {
        get => _isSaveAsTemplateVisible;
        set => Set(ref _isSaveAsTemplateVisible, value);
    }


    private string _templateNameText = "";
    public string TemplateNameText
    {
        get => _templateNameText;
        set => Set(ref _templateNameText, value);
    }

    public string AlarmInput
    {
        get => _alarmInput;
        set
        {
            if (Set(ref _alarmInput, value))
            {
                // Every change is parsed immediately so the preview text and HasValidAlarmInput
                // track what the user is typing; unparseable input clears the preview.
                var p = NaturalTimeParser.Parse(value?.Trim() ?? "");
                AlarmParsedPreview = p.HasValue ? p.Value.ToString("yyyy-MM-dd (ddd) HH:mm") : "";
                HasValidAlarmInput = p.HasValue;
            }
        }
    }

    public string AlarmParsedPreview { get => _alarmParsedPreview; private set => Set(ref _alarmParsedPreview, value); }
    public bool   HasValidAlarmInput { get => _hasValidAlarmInput; private set => Set(ref _hasValidAlarmInput, value); }

    public ICommand SetAlarmCommand { get; }
    public ICommand DeleteAlarmCommand { get; }

    /// <summary>
    /// HasNoAlarm has no field of its own, so its change is raised only when HasAlarm actually
    /// changes.
    /// </summary>
    public bool HasAlarm { get => _hasAlarm; private set { if (Set(ref _hasAlarm, value)) OnPropertyChanged(nameof(HasNoAlarm)); } }
    public bool HasNoAlarm => !_hasAlarm;

    public string AlarmTimeDisplay { get => _alarmTimeDisplay; private set => Set(ref _alarmTimeDisplay, value); }

    private string _alarmInput = "";
    private string _alarmParsedPreview = "";
    private bool   _hasValidAlarmInput;
    private bool   _hasAlarm;
    private string _alarmTimeDisplay = "알람 없음";


    /// <summary>
    /// Optional callback for short status text after alarm changes; when nothing is assigned the
    /// messages are simply skipped.
    /// </summary>
    public Action<string>? ShowStatusMessage { get; set; }

    public TaskDetailViewModel(IQueueService queue, string taskTitle, Guid taskId)
    {
        _queue     = queue;
        _taskId    = taskId;
        TaskTitle  = taskTitle;

        SetAlarmCommand = new RelayCommand(() =>
        {
            try
            {
                // The input is parsed again at execution time instead of reusing the preview, so
                // the stored alarm matches the text as it is when the command runs.
                var parsed = NaturalTimeParser.Parse(_alarmInput?.Trim() ?? "");
                if (parsed is null) return;
                _queue.SetAlarm(_taskId, parsed.Value);
                // RefreshAlarm re-reads the stored alarm, so the display shows what the queue
                // saved, and it also clears the input box.
                RefreshAlarm();
                ShowStatusMessage?.Invoke($"알람 설정: {parsed.Value:yyyy-MM-dd HH:mm}");
            }
            catch (Exception ex) { ex.Handling(); }
        }, () =>
        {
            // Enabled only while the current input parses to a time.
            var parsed = NaturalTimeParser.Parse(_alarmInput?.Trim() ?? "");
            return parsed != null;
        });

        DeleteAlarmCommand = new RelayCommand(() =>
        {
            try
            {
                _queue.DeleteAlarm(_taskId);
                // Clearing AlarmInput through its setter also resets the preview and
                // HasValidAlarmInput.
                AlarmInput = "";
                HasAlarm = false;
                AlarmTimeDisplay = "알람 없음";
                ShowStatusMessage?.Invoke("알람 삭제됨");
            }
            catch (Exception ex) { ex.Handling(); }
        });

        _memoDebounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The timer is stopped inside its own tick so it fires once per burst of edits rather than
        // every second.
        _memoDebounce.Tick += (_, _) =>
        {
            _memoDebounce.Stop();
            FlushMemoIfDirty();
        };

        ToggleLinkInputCommand = new RelayCommand(() =>
        {
            IsLinkInputVisible = !IsLinkInputVisible;

            // Closing the link input discards any half-typed URL and label so the next open starts
            // empty.
            if (!IsLinkInputVisible)
            {
                NewLinkUrl   = "";
                NewLinkLabel = "";
            }
        });

        AddLinkCommand = new RelayCommand(() =>
        {
            try
            {
                string  url   = _newLinkUrl.Trim();
                // A blank label is stored as null rather than as whitespace.
                string? label = string.IsNullOrWhiteSpace(_newLinkLabel) ? null : _newLinkLabel.Trim();

                _queue.AddLink(_taskId, url, label);

                NewLinkUrl          = "";
                NewLinkLabel        = "";
                IsLinkInputVisible  = false;

                // A full Reload is used so the new link appears in its sorted position with the id
                // the store assigned.
                Reload();
            }
            catch (Exception ex) { ex.Handling(); }
        }, () => !string.IsNullOrWhiteSpace(_newLinkUrl));

        DeleteAttachmentCommand = new RelayCommand(param =>
        {
            try
            {
                if (param is AttachmentItemVm item)
                {
                    // The owned file path is worked out before the record is deleted; if
                    // DeleteAttachment throws, control jumps to the catch and the file on disk is
                    // left in place.
                    var filePath = TryGetOwnedAttachmentPath(item);
                    _queue.DeleteAttachment(item.Id);

                    // File removal is best effort: locked or inaccessible files are left behind
                    // without an error.
                    TryDeleteAttachmentFile(filePath);

                    Reload();
                }
            }
            catch (Exception ex) { ex.Handling(); }
        });

        OpenAttachmentCommand = new RelayCommand(param =>
        {
            try
            {
                if (param is not AttachmentItemVm item) return;
                // Script attachments are not opened from here; running them goes through
                // RequestRunScript and the ScriptRunRequested event.
                if (item.Type == "Script") return;

                // Links are handed to the shell with UseShellExecute so the system default handler
                // opens them.
                if (item.Type == "Link")
                {
                    if (!string.IsNullOrEmpty(item.Content))
                        Process.Start(new ProcessStartInfo(item.Content) { UseShellExecute = true });
                }
                else
                {
                    // Image, file and any other stored types resolve their stored content to a
                    // full path and are opened only if the file exists.
                    var absPath = AppDbContext.ResolveAttachmentPath(item.Content);
                    if (File.Exists(absPath))
                        Process.Start(new ProcessStartInfo(absPath) { UseShellExecute = true });
                }
            }
            catch (Exception ex) { ex.Handling(); }
        });

        ToggleScriptInputCommand = new RelayCommand(() =>
        {
            IsScriptInputVisible = !IsScriptInputVisible;
            if (!IsScriptInputVisible) { NewScriptFileName = ""; NewScriptContent = ""; }
        });

        ConfirmAddScriptCommand = new RelayCommand(() =>
        {
            // The view model stores nothing itself here: it passes the trimmed file name, the raw
            // content and a null label to subscribers of ScriptAddConfirmed.
            ScriptAddConfirmed?.Invoke(this,
                (NewScriptFileName.Trim(), NewScriptContent, null as string));
        }, () => !string.IsNullOrWhiteSpace(_newScriptFileName));

        CopyLinkCommand = new RelayCommand(param =>
        {
            try
            {
                // Clipboard failures are ignored, so a failed copy leaves the clipboard unchanged
                // without a message.
                if (param is AttachmentItemVm item && item.Type == "Link")
                    Clipboard.SetText(item.Content);
            }
            catch (Exception ex) { ex.Ignore(); }
        });

        StartEditCommand = new RelayCommand(param =>
        {
            if (param is not AttachmentItemVm item) return;
            // Only one attachment is in edit mode at a time; starting an edit cancels any other
            // open edit first.
            foreach (var other in _attachments.Where(a => a.IsEditing && a.Id != item.Id))
                other.CancelEdit();
            item.StartEdit();
        });

        CancelEditCommand = new RelayCommand(param =>
        {
            if (param is AttachmentItemVm item) item.CancelEdit();
        });

        SaveEditCommand = new RelayCommand(param =>
        {
            if (param is not AttachmentItemVm item) return;
            try
            {
                // Only a link's content can be edited; a blank edit keeps the old URL, and other
                // types always keep their stored content.
                string  newContent = item.Type == "Link"
                    ? (string.IsNullOrWhiteSpace(item.EditContent) ? item.Content : item.EditContent.Trim())
                    : item.Content;
                string? newLabel   = string.IsNullOrWhiteSpace(item.EditLabel) ? null : item.EditLabel.Trim();

                _queue.UpdateAttachment(item.Id, newContent, newLabel);
                // The store receives null for a blank label, while the item shows an empty string.
                item.ApplyEdit(newContent, newLabel ?? "");
            }
            catch (Exception ex) { ex.Handling(); }
        });

        AddChecklistItemCommand = new RelayCommand(() =>
        {
            try
            {
                string text = _newCheckItemText.Trim();
                if (string.IsNullOrEmpty(text)) return;

                // The new row is built from the entity the queue returns, so its id and sort order
                // come from the store without a full reload.
                var entity = _queue.AddChecklistItem(_taskId, text);
                ChecklistItems.Add(new ChecklistItemEditorVm
                {
                    Id         = entity.Id,
                    Text       = entity.Text,
                    IsChecked  = entity.IsChecked,
                    SortOrder  = entity.SortOrder
                });
                NewCheckItemText = "";
                NotifyChecklistProps();
            }
            catch (Exception ex) { ex.Handling(); }
        }, () => !string.IsNullOrWhiteSpace(_newCheckItemText));

        ToggleChecklistItemCommand = new RelayCommand(param =>
        {
            if (param is not ChecklistItemEditorVm item) return;
            try
            {
                // The check mark is flipped locally before the store call; if the call throws, the
                // catch flips it back so the UI matches the store again.
                item.IsChecked = !item.IsChecked;
                    _queue.ToggleChecklistItem(item.Id);

                NotifyChecklistProps();
            }
            catch (Exception ex)
            {
                item.IsChecked = !item.IsChecked;
                ex.Handling();
            }
        });

        DeleteChecklistItemCommand = new RelayCommand(param =>
        {
            if (param is not ChecklistItemEditorVm item) return;
            try
            {
                _queue.DeleteChecklistItem(item.Id);
                ChecklistItems.Remove(item);
                NotifyChecklistProps();
            }
            catch (Exception ex) { ex.Handling(); }
        });

        StartEditCheckItemCommand = new RelayCommand(param =>
        {
            if (param is not ChecklistItemEditorVm item) return;
            // As with attachments, only one checklist item is in edit mode at a time.
            foreach (var other in ChecklistItems.Where(c => c.IsEditing && c.Id != item.Id))
                other.CancelEdit();
            item.StartEdit();
        });

        SaveEditCheckItemCommand = new RelayCommand(param =>
        {
            if (param is not ChecklistItemEditorVm item) return;
            try
            {
                string newText = item.EditText.Trim();
                // Saving empty or whitespace-only text is treated as a cancel, so an item can't be
                // blanked out this way.
                if (string.IsNullOrEmpty(newText))
                {
                    item.CancelEdit();
                    return;
                }
                _queue.UpdateChecklistItemText(item.Id, newText);
                item.Text = newText;
                // CancelEdit is used here only to leave edit mode, after Text already holds the
                // saved value.
                item.CancelEdit();
            }
            catch (Exception ex) { ex.Handling(); }
        });

        CancelEditCheckItemCommand = new RelayCommand(param =>
        {
            if (param is ChecklistItemEditorVm item) item.CancelEdit();
        });

        // Template choice is left to the event subscriber, which is expected to call ApplyTemplate
        // with the chosen id.
        ApplyTemplateCommand = new RelayCommand(() =>
            TemplateApplyRequested?.Invoke(this, EventArgs.Empty));

        SaveAsTemplateCommand = new RelayCommand(() =>
        {
            TemplateNameText           = "";
            IsSaveAsTemplateVisible    = true;
        }, () => ChecklistItems.Count > 0);

        ConfirmSaveAsTemplateCommand = new RelayCommand(() =>
        {
            try
            {
                string name = _templateNameText.Trim();
                if (string.IsNullOrEmpty(name)) return;
                // Item texts are taken in the current on-screen order, so that order is what the
                // template keeps.
                var texts = ChecklistItems.Select(c => c.Text).ToList();
        Core.Services.ServiceLocator.Template.SaveAsTemplate(name, texts);
                IsSaveAsTemplateVisible = false;
                TemplateNameText        = "";
            }
            catch (Exception ex) { ex.Handling(); }
        }, () => !string.IsNullOrWhiteSpace(_templateNameText));

        CancelSaveAsTemplateCommand = new RelayCommand(() =>
        {
            IsSaveAsTemplateVisible = false;
            TemplateNameText        = "";
        });

        // Raises an event instead of clearing, so a subscriber can confirm first and then call
        // ClearChecklist.
        ClearChecklistCommand = new RelayCommand(() =>
            ClearChecklistRequested?.Invoke(this, EventArgs.Empty),
            () => ChecklistItems.Count > 0);
    }

    public ICommand ClearChecklistCommand { get; }
    public ICommand ApplyTemplateCommand { get; }
    public ICommand SaveAsTemplateCommand { get; }
    public ICommand ConfirmSaveAsTemplateCommand { get; }
    public ICommand CancelSaveAsTemplateCommand { get; }
    public ICommand AddChecklistItemCommand { get; }
    public ICommand ToggleChecklistItemCommand { get; }
    public ICommand DeleteChecklistItemCommand { get; }
    public ICommand StartEditCheckItemCommand { get; }
    public ICommand SaveEditCheckItemCommand { get; }
    public ICommand CancelEditCheckItemCommand { get; }
    public ICommand ToggleScriptInputCommand { get; }
    public ICommand ConfirmAddScriptCommand { get; }
    public ICommand ToggleLinkInputCommand { get; }
    public ICommand AddLinkCommand { get; }
    public ICommand DeleteAttachmentCommand { get; }
    public ICommand OpenAttachmentCommand { get; }
    public ICommand CopyLinkCommand { get; }
    public ICommand StartEditCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand SaveEditCommand { get; }


    public event EventHandler? ClearChecklistRequested;


    public event EventHandler? TemplateApplyRequested;

    /// <summary>
    /// Carries the file name, content and label of a script the user confirmed in the inline script
    /// input.
    /// </summary>
    public event EventHandler<(string fileName, string content, string? label)>? ScriptAddConfirmed;

    public event EventHandler<string>? ScriptRunRequested;



    public void Load()
    {
        try
        {
            // A memo edit still waiting for the debounce is saved first, so loading doesn't drop it.
            FlushMemoIfDirty();
            // One query returns memo and attachment records together; the first Memo entry
            // supplies the memo text.
            var all = _queue.GetAttachments(_taskId);

            var memoDetail = all.FirstOrDefault(d => d.Type == "Memo");
            // The field is written directly, bypassing the MemoText setter, so loading neither
            // marks the memo dirty nor starts a save; the change is raised by hand instead.
            _memoText = memoDetail?.Content ?? "";
            _memoEdited = false;
            OnPropertyChanged(nameof(MemoText));

                // Attachments are grouped Link, Image, File, Script, then any other type, and
                // ordered by SortOrder within each group. For example, a script with SortOrder 0
                // still appears after a link with SortOrder 5.
                var attachments = all
                .Where(d => d.Type != "Memo")
                .OrderBy(d => d.Type switch { "Link" => 0, "Image" => 1, "File" => 2, "Script" => 3, _ => 4 })
                .ThenBy(d => d.SortOrder)
                .Select(d => new AttachmentItemVm
                {
                    Id              = d.Id,
                    Type            = d.Type,
                    Content         = d.Content,
                    Label           = d.Label ?? ""
                })
                .ToList();

            Attachments = attachments;

            ChecklistItems.Clear();
            foreach (var c in _queue.GetChecklist(_taskId))
            {
                ChecklistItems.Add(new ChecklistItemEditorVm
                {
                    Id        = c.Id,
                    Text      = c.Text,
                    IsChecked = c.IsChecked,
                    SortOrder = c.SortOrder
                });
            }
            NotifyChecklistProps();

            // RefreshAlarm swallows its own errors, so an alarm lookup failure doesn't undo the
            // rest of the load.
            RefreshAlarm();
        }
        catch (Exception ex) { ex.Handling(); }
    }

    public void ClearChecklist()
    {
        // Commands are re-queried afterwards because the enabled state of SaveAsTemplateCommand
        // and ClearChecklistCommand depends on the item count, which raises no change for
        // CommandManager.
        try { _queue.ClearChecklist(_taskId); ChecklistItems.Clear(); NotifyChecklistProps(); CommandManager.InvalidateRequerySuggested(); }
        catch (Exception ex) { ex.Handling(); }
    }

    public void ReloadChecklist()
    {
        try
        {
            // Rebuilds the list from the store, for use after the checklist changed outside this
            // view model.
            ChecklistItems.Clear();
            foreach (var c in _queue.GetChecklist(_taskId))
                ChecklistItems.Add(new ChecklistItemEditorVm {
                    Id = c.Id, Text = c.Text, IsChecked = c.IsChecked, SortOrder = c.SortOrder });
            NotifyChecklistProps();
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex) { ex.Handling(); }
    }

    /// <summary>
    /// These three properties are computed from ChecklistItems and raise nothing themselves, so
    /// every method that changes the collection calls this afterwards.
    /// </summary>
    private void NotifyChecklistProps()
    {
        OnPropertyChanged(nameof(HasChecklist));
        OnPropertyChanged(nameof(HasNoChecklist));
        OnPropertyChanged(nameof(ChecklistProgressText));
    }

    private void RefreshAlarm()
    {
        try
        {
            var alarm = _queue.GetAlarm(_taskId);
            // An alarm that has already triggered is shown as no alarm.
            if (alarm is not null && !alarm.IsTriggered)
            {
                HasAlarm = true;
                AlarmTimeDisplay = alarm.AlarmTime.ToString("yyyy-MM-dd HH:mm");
                AlarmInput = "";
            }
            else
            {
                HasAlarm = false;
                AlarmTimeDisplay = "알람 없음";
                AlarmInput = "";
            }
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    /// <summary>
    /// Kept as a separate name for callers; it runs the full Load, including the pending memo save.
    /// </summary>
    public void Reload() => Load();

    public void ApplyTemplate(Guid templateId)
    {
        try
        {
            // The store applies the template first, and then the list is reloaded from it so the
            // new items carry store ids and sort orders.
            _queue.ApplyChecklistTemplate(_taskId, templateId);
            ChecklistItems.Clear();
            foreach (var c in _queue.GetChecklist(_taskId))
                ChecklistItems.Add(new ChecklistItemEditorVm {
                    Id = c.Id, Text = c.Text, IsChecked = c.IsChecked, SortOrder = c.SortOrder });
            NotifyChecklistProps();
        }
        catch (Exception ex) { ex.Handling(); }
    }

    public void SaveChecklistOrder()
    {
        try
        {
            // Ids are sent in the current collection order, so any reordering done in the UI must
            // already be reflected in ChecklistItems.
            var ids = ChecklistItems.Select(c => c.Id).ToList();
            _queue.ReorderChecklist(_taskId, ids);
        }
        catch (Exception ex) { ex.Handling(); }
    }



    public void FlushMemoIfDirty()
    {
        // Does nothing unless the memo was edited since the last Load; save errors are swallowed
        // so a timer tick or load never shows an error for it.
        if (!_memoEdited) return;
        try   { _queue.UpsertMemo(_taskId, _memoText); }
        catch (Exception ex) { ex.Ignore(); }
    }

    /// <summary>
    /// The methods below persist one attachment each and then reload, so the list is re-sorted with
    /// the new entry.
    /// </summary>
    public void AddLink(string url, string? label = null)
    {
        try { _queue.AddLink(_taskId, url, label); Reload(); }
        catch (Exception ex) { ex.Handling(); }
    }

    public void AddImage(string relativeFilePath, string? label = null)
    {
        try { _queue.AddImage(_taskId, relativeFilePath, label); Reload(); }
        catch (Exception ex) { ex.Handling(); }
    }

    public void AddFile(string relativeFilePath, string? label = null)
    {
        try { _queue.AddFile(_taskId, relativeFilePath, label); Reload(); }
        catch (Exception ex) { ex.Handling(); }
    }

    public void AddScript(string relativeFilePath, string? label = null)
    {
        try { _queue.AddScript(_taskId, relativeFilePath, label); Reload(); }
        catch (Exception ex) { ex.Handling(); }
    }

    private static string? TryGetOwnedAttachmentPath(AttachmentItemVm item)
    {
        // Links and memos never own a file, so only File, Image and Script entries can yield a
        // path to delete.
        if (item.Type is not ("File" or "Image" or "Script")) return null;
        if (string.IsNullOrWhiteSpace(item.Content)) return null;

        try
        {
            var absolutePath = AppDbContext.ResolveAttachmentPath(item.Content);
            var attachmentsDir = Path.GetFullPath(
                Path.Combine(AppDbContext.CurrentDbDirectory, "attachments"));
            // Full paths are compared so that relative segments such as ".." can't make an outside
            // file look like it is inside the attachments folder.
            var normalizedPath = Path.GetFullPath(absolutePath);

            // attachments 폴더 안에 있는 파일만 자동 삭제 대상으로 간주.
            return normalizedPath.StartsWith(
                       attachmentsDir + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase)
                ? normalizedPath
                : null;
        }
        catch
        {
            // Any failure resolving the path is treated as not owned, so no file is deleted.
            return null;
        }
    }

    private static void TryDeleteAttachmentFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;

        // Only lock and permission errors are swallowed here; any other exception reaches the
        // caller's catch.
        try { if (File.Exists(filePath)) File.Delete(filePath); }
        catch (IOException)          { /* 잠금, ignore */ }
        catch (UnauthorizedAccessException) { /* 권한 없음, ignore */ }
    }

    /// <summary>
    /// Called by the view to hand a script's full path to whoever subscribes to ScriptRunRequested.
    /// </summary>
    public void RequestRunScript(string absolutePath) =>
        ScriptRunRequested?.Invoke(this, absolutePath);
}
