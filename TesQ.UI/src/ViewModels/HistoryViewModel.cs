/*
 * Lists finished and killed tasks as one flat list of date-group headers and task rows, filtered
 * by status, L1 title, L2 title and title search. LoadHistory fetches the full history once,
 * rebuilds the L1 and L2 choice lists, which resets both title filters, and then calls
 * ApplyFilter, which rebuilds the visible list, the empty message and the footer from that
 * snapshot. The _isPopulating flag lets the choice lists be refilled and their selections reset to
 * "전체" without setting off the change handlers. QueueViewModelHelpers turns update times into the
 * group labels and the short dates.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TesQ.Core.Entities;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;
using TesQ.UI;

namespace TesQ.UI.ViewModels;

/// <summary>
/// Header row placed in FilteredItems before the first task of each date group.
/// </summary>
public class HistoryGroupHeader
{
    public string Label { get; set; } = "";
}

/// <summary>
/// Task row carrying the task with its L1/L2 context; HasAttachments comes from the ids the queue
/// reported as having details.
/// </summary>
public class HistoryTaskItem
{
    public TaskNode Task    { get; set; } = null!;
    public string   L1Title { get; set; } = "";
    public string   L2Title { get; set; } = "";
    public string   FriendlyDate  { get; set; } = "";   // 오늘/어제/월/일
    public Guid?    L1Id          { get; set; }
    public Guid?    L2Id          { get; set; }
    public bool     HasAttachments { get; set; }
}

public class HistoryViewModel : ViewModelBase
{
    private readonly IQueueService _queue;
    /// <summary>
    /// Full history snapshot from the last LoadHistory; the filters only read it, and every view is
    /// derived from it again.
    /// </summary>
    private List<TaskNodeWithContext> _allItems       = new();
    private HashSet<Guid>             _attachmentTaskIds = new();
    private string?      _statusFilter;
    private string       _searchText   = "";
    /// <summary>
    /// While true, the SelectedL1/SelectedL2 setters store the value but skip the change handlers.
    /// </summary>
    private bool         _isPopulating = false;

    // L1/L2 필터
    public ObservableCollection<string> L1FilterItems { get; } = new();
    public ObservableCollection<string> L2FilterItems { get; } = new();

    private string  _selectedL1 = "전체";
    /// <summary>
    /// Null means no filter; choosing "전체" maps to null.
    /// </summary>
    private string? _l1Filter;
    private string? _l2Filter;
    private string  _selectedL2 = "전체";
    /// <summary>
    /// The handler runs only when Set reports a change and no repopulation is under way.
    /// </summary>
    public string SelectedL1 { get => _selectedL1; set { if (Set(ref _selectedL1, value) && !_isPopulating) OnL1FilterChanged(value); } }
    public string SelectedL2 { get => _selectedL2; set { if (Set(ref _selectedL2, value) && !_isPopulating) OnL2FilterChanged(value); } }

    private IReadOnlyList<object> _filteredItems = Array.Empty<object>();
    private string  _emptyMessage = "";
    private string  _footerText   = "—";

    public IReadOnlyList<object> FilteredItems { get => _filteredItems; private set => Set(ref _filteredItems, value); }
    public string EmptyMessage { get => _emptyMessage; private set => Set(ref _emptyMessage, value); }
    public string FooterText   { get => _footerText;   private set => Set(ref _footerText,   value); }

    private bool _isEmpty;
    public bool IsEmpty    { get => _isEmpty; private set { if (Set(ref _isEmpty, value)) OnPropertyChanged(nameof(IsNotEmpty)); } }
    public bool IsNotEmpty => !_isEmpty;

    public ICommand RestoreTaskCommand { get; }

    public HistoryViewModel(IQueueService queue)
    {
        _queue = queue;
        // The parameter must be a boxed Guid, or nothing happens; after a restore the whole
        // history is fetched again.
        RestoreTaskCommand = new RelayCommand(id =>
        {
            try { if (id is Guid taskId) { _queue.RestoreTask(taskId); LoadHistory(); } }
            catch (Exception ex) { ex.Handling(); }
        });
    }

    /// <summary>
    /// Status filter and search text are kept across reloads; only the L1 and L2 filters are reset
    /// by PopulateL1Filter.
    /// </summary>
    public void LoadHistory()
    {
        try
        {
            _allItems = _queue.GetHistoryQueue();
            _attachmentTaskIds = _queue.GetTaskIdsWithDetails(_allItems.Select(i => i.Task.Id));
            PopulateL1Filter();
            ApplyFilter();
        }
        catch (Exception ex) { ex.Handling(); }
    }

    public void SetStatusFilter(string? filter)
    {
        _statusFilter = filter;
        ApplyFilter();
    }

    public void SetSearchText(string text)
    {
        // Trimmed, so text of only spaces turns search off.
        _searchText = text.Trim();
        ApplyFilter();
    }

    private void PopulateL1Filter()
    {
        _isPopulating = true;
        try
        {
            L1FilterItems.Clear();
            L1FilterItems.Add("전체");
            foreach (var t in _allItems.Select(i => i.L1Title).Distinct().OrderBy(x => x))
                L1FilterItems.Add(t);
            // The filters follow the selections, which go back to "전체" here.
            _l1Filter = _l2Filter = null;
            SelectedL1 = "전체";
            PopulateL2Filter(null);
        }
        finally { _isPopulating = false; }
    }

    private void PopulateL2Filter(string? l1Filter)
    {
        // Saves and restores the flag rather than setting it false, because PopulateL1Filter calls
        // this while the flag is already set and clearing it here would end that guard early.
        var prev = _isPopulating; _isPopulating = true;
        try
        {
            // With an L1 filter, the L2 choices come only from tasks under that L1 title.
            var source = l1Filter is null
                ? _allItems
                : _allItems.Where(i => i.L1Title == l1Filter).ToList();

            L2FilterItems.Clear();
            L2FilterItems.Add("전체");
            foreach (var t in source.Select(i => i.L2Title).Distinct().OrderBy(x => x))
                L2FilterItems.Add(t);
            SelectedL2 = "전체";
        }
        finally { _isPopulating = prev; }
    }

    private void OnL1FilterChanged(string selected)
    {
        // A new L1 choice drops the L2 filter and refills the L2 list for that L1.
        _l1Filter = selected == "전체" ? null : selected;
        _l2Filter = null;
        PopulateL2Filter(_l1Filter);
        ApplyFilter();
    }

    private void OnL2FilterChanged(string selected)
    {
        _l2Filter = selected == "전체" ? null : selected;
        ApplyFilter();
    }

    /// <summary>
    /// All active filters must match; the search is a case-insensitive substring match on the task
    /// title.
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<TaskNodeWithContext> query = _allItems;

        if (_statusFilter != null)
            query = query.Where(i => i.Task.Status == _statusFilter);
        if (_l1Filter != null)
            query = query.Where(i => i.L1Title == _l1Filter);
        if (_l2Filter != null)
            query = query.Where(i => i.L2Title == _l2Filter);
        if (!string.IsNullOrEmpty(_searchText))
            query = query.Where(i => i.Task.Title.Contains(_searchText, StringComparison.OrdinalIgnoreCase));

        var items = query.ToList();

        IsEmpty = items.Count == 0;
        if (IsEmpty)
        {
            FilteredItems = Array.Empty<object>();
            // Status "Done" and "Killed" get their own message; otherwise the message depends on
            // whether a search is active.
            EmptyMessage  = _statusFilter switch
            {
                "Done"   => "완료한 작업이 없습니다.",
                "Killed" => "삭제한 작업이 없습니다.",
                _        => string.IsNullOrEmpty(_searchText) ? "완료된 작업이 없습니다." : "검색 결과가 없습니다.",
            };
        }
        else
        {
            FilteredItems = BuildGroupedList(items);
            EmptyMessage  = "";
        }

        // With no status filter and no search, the footer counts the whole snapshot even if L1/L2
        // filters are active: 3 done and 2 killed give "Done 3  ·  Killed 2  ·  합계 5"; otherwise
        // it shows the filtered count.
        if (_statusFilter == null && string.IsNullOrEmpty(_searchText))
        {
            int done   = _allItems.Count(i => i.Task.Status == "Done");
            int killed = _allItems.Count(i => i.Task.Status == "Killed");
            FooterText = $"Done {done}  ·  Killed {killed}  ·  합계 {_allItems.Count}";
        }
        else
        {
            FooterText = $"{items.Count}개 항목";
        }
    }

    /// <summary>
    /// A header is added each time the label differs from the previous item's, so items that are
    /// not in date order get repeated headers.
    /// </summary>
    private List<object> BuildGroupedList(List<TaskNodeWithContext> items)
    {
        var result   = new List<object>();
        string? last = null;

        foreach (var item in items)
        {
            var group = QueueViewModelHelpers.GetGroupLabel(item.Task.UpdatedAt);
            if (group != last)
            {
                result.Add(new HistoryGroupHeader { Label = group });
                last = group;
            }
            result.Add(new HistoryTaskItem
            {
                Task           = item.Task,
                L1Id           = item.L1Id,
                L2Id           = item.L2Id,
                L1Title        = item.L1Title,
                L2Title        = item.L2Title,
                FriendlyDate   = QueueViewModelHelpers.FormatFriendlyDate(item.Task.UpdatedAt),
                HasAttachments = _attachmentTaskIds.Contains(item.Task.Id),
            });
        }
        return result;
    }
}

internal static class QueueViewModelHelpers
{
    /// <summary>
    /// Compares calendar days only. A difference of 0 or 1 gets its own label, 2 to 6 days the week
    /// label (a future date also lands here), then the same month, then "M월" within the year, and
    /// for older years the two-digit year, so March of a year ending in 09 gives "09년 3월".
    /// </summary>
    internal static string GetGroupLabel(DateTime dt)
    {
        var today = DateTime.Today;
        var diff  = (today - dt.Date).Days;
        if (diff == 0) return "오늘";
        if (diff == 1) return "어제";
        if (diff < 7)  return "이번 주";
        if (dt.Year == today.Year && dt.Month == today.Month) return "이번 달";
        if (dt.Year == today.Year) return $"{dt.Month}월";
        return $"{dt.Year % 100:D2}년 {dt.Month}월";
    }

    /// <summary>
    /// Same-year dates use unpadded month/day, so March 5 gives "3/5"; other years use a padded
    /// yy.MM.dd form.
    /// </summary>
    internal static string FormatFriendlyDate(DateTime dt)
    {
        var today = DateTime.Today;
        var diff  = (today - dt.Date).Days;
        if (diff == 0) return "오늘";
        if (diff == 1) return "어제";
        if (dt.Year == today.Year) return $"{dt.Month}/{dt.Day}";
        return $"{dt.Year % 100:D2}.{dt.Month:D2}.{dt.Day:D2}";
    }
}
