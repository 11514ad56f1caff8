/*
 * Backs the all-sessions window, which has a sidebar tree of L1 groups with their L2 subgroups and
 * a right-hand list of active tasks narrowed by the sidebar selection and a title search.
 * LoadTasks fetches every active task with its L1/L2 context, plus the ids of tasks that have
 * details, then calls RebuildTree and ApplyFilter. The Select methods change the selection state
 * and call the same pair, while SetSearchText calls only ApplyFilter. The tree always counts all
 * loaded tasks, but the right list and the footer follow the filter. Expansion of each L1 survives
 * reloads in _l1Expanded, keyed by Guid.Empty for tasks without an L1.
 */
using System.Collections.ObjectModel;
using TesQ.Core.Entities;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;

namespace TesQ.UI.ViewModels;

/// <summary>L1 헤더 바인딩용 객체 — TreeViewItem 헤더에서 말줄임 방지를 위해 Count를 별도 프로퍼티로 제공</summary>
public class AllTasksL1Header
{
    public int Count { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>L2 헤더 바인딩용 객체</summary>
public class AllTasksL2Header
{
    public int Count { get; set; }
    /// <summary>
    /// Carries the group ids next to the label, so a header identifies its L2 and its parent L1.
    /// </summary>
    public Guid? L2Id { get; set; }
    public Guid? L1Id { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>TreeView 그룹 L1 항목 (바인딩용)</summary>
public class AllTasksTreeL1Item
{
    public int Count { get; set; }
    public Guid? L1Id { get; set; }
    public string Label { get; set; } = "";
    public bool IsSelected { get; set; } = false;
    /// <summary>
    /// This is a plain property with no change notification, so a new value reaches the view only
    /// through RebuildTree creating fresh items.
    /// </summary>
    public bool IsExpanded { get; set; }
}

/// <summary>TreeView 그룹 L2 항목 (바인딩용)</summary>
public class AllTasksTreeL2Item
{
    public int Count { get; set; }
    public Guid? L2Id { get; set; }
    public Guid? L1Id { get; set; }
    public string Label { get; set; } = "";
    public bool IsSelected { get; set; } = false;
}

/// <summary>전체 세션 목록 창의 TreeView 행 항목</summary>
public class AllTasksRowItem
{
    /// <summary>
    /// Set by MakeRow; the null! default means a row is meaningful only after Task has been
    /// assigned.
    /// </summary>
    public TaskNode Task { get; set; } = null!;
    public string L1Title { get; set; } = "";
    public string L2Title { get; set; } = "";
    public bool HasAttachments { get; set; }
    /// <summary>Tier 한국어 이름</summary>
    public string TierLabel => TierLabelHelper.GetLabel(Task?.Tier ?? 0);
    public Guid? L1Id { get; set; }
    public Guid? L2Id { get; set; }
}

public class AllTasksViewModel : ViewModelBase
{
    private readonly IQueueService _queue;

    /// <summary>
    /// Snapshot from the last LoadTasks; the tree and the filter work only from this list until the
    /// next load.
    /// </summary>
    private List<TaskNodeWithContext> _allItems = new();
    /// <summary>
    /// Ids returned by GetTaskIdsWithDetails; MakeRow uses them to set HasAttachments.
    /// </summary>
    private HashSet<Guid> _attachmentTaskIds = new();

    /// <summary>
    /// _isAllSelected drives the filter logic, and _isAllSelectedProp backs the bindable
    /// IsAllSelected; every Select method sets both to the same value.
    /// </summary>
    private bool _isAllSelected = true;
    private bool _isAllSelectedProp = true;
    private string _searchText = "";
    private Guid? _selectedL1Id;
    private Guid? _selectedL2Id;
    private int _totalCount;

    // L1 노드별 확장 상태 저장 (처음 발견 시 펼침)
    private readonly Dictionary<Guid, bool> _l1Expanded = new();

    public bool IsAllSelected
    {
        get => _isAllSelectedProp;
        private set => Set(ref _isAllSelectedProp, value);
    }
    public int TotalCount
    {
        get => _totalCount;
        private set => Set(ref _totalCount, value);
    }

    // 사이드바 트리 (L1/L2 계층)
    public ObservableCollection<object> TreeItems { get; } = [];

    // 우측 리스트 — 선택 레벨에 따라 그룹 헤더 + 플랫 아이템 혼합
    private IReadOnlyList<object> _rightItems = Array.Empty<object>();
    public IReadOnlyList<object> RightItems
    {
        get => _rightItems;
        private set => Set(ref _rightItems, value);
    }

    private bool _isEmpty = true;
    /// <summary>
    /// IsNotEmpty is derived, so it is raised only when Set reports that IsEmpty actually changed.
    /// </summary>
    public bool IsEmpty { get => _isEmpty; private set { if (Set(ref _isEmpty, value)) OnPropertyChanged(nameof(IsNotEmpty)); } }
    public bool IsNotEmpty => !_isEmpty;

    private string _footerText = "—";
    public string FooterText { get => _footerText; private set => Set(ref _footerText, value); }

    public AllTasksViewModel(IQueueService queue) => _queue = queue;

    public void LoadTasks()
    {
        try
        {
            _allItems = _queue.GetAllActiveQueueWithContext();
            _attachmentTaskIds = _queue.GetTaskIdsWithDetails(_allItems.Select(i => i.Task.Id));
            // TotalCount counts every loaded task, whatever the selection or search.
            TotalCount = _allItems.Count;

            // 새 L1을 처음 발견하면 기본 펼침
            foreach (var l1Id in _allItems.Select(i => i.L1Id).Distinct())
            {
                // Tasks without an L1 share the Guid.Empty key, so they expand and collapse as one
                // group.
                var key = l1Id ?? Guid.Empty;
                // Only L1s not seen before get the default; a group the user collapsed stays
                // collapsed after a reload.
                if (!_l1Expanded.ContainsKey(key))
                    _l1Expanded[key] = true;
            }

            // The tree is built first and the filtered list second, and both read the freshly
            // loaded _allItems.
            RebuildTree();
            ApplyFilter();
        }
        catch (Exception ex) { ex.Handling(); }
    }

    public void SetSearchText(string text)
    {
        // Trimmed, so a search made only of spaces counts as no search; text must not be null.
        _searchText = text.Trim();
        ApplyFilter();
    }

    public void SelectAll()
    {
        _isAllSelected   = true;
        _selectedL1Id    = null;
        _selectedL2Id    = null;
        IsAllSelected    = true;
        RebuildTree();
        ApplyFilter();
    }

    public void SelectL1(Guid? l1Id)
    {
        // True only when this same L1 was already selected at its own level (not All, and not an
        // L2 under it) and is expanded; the default of true matches RebuildTree.
        bool wasExpanded = !_isAllSelected
            && _selectedL1Id == l1Id && !_selectedL2Id.HasValue
            && _l1Expanded.GetValueOrDefault(l1Id ?? Guid.Empty, true);

        _isAllSelected = false;
        _selectedL1Id  = l1Id;
        _selectedL2Id  = null;
        IsAllSelected  = false;

        // 같은 L1 재클릭 시 접기/펼치기 토글
        var key = l1Id ?? Guid.Empty;
        // Example: a first click on an L1 expands it, a second click on the same selected and
        // expanded L1 collapses it, and a third click expands it again.
        _l1Expanded[key] = wasExpanded ? false : true;

        RebuildTree();
        ApplyFilter();
    }

    public void SelectL2(Guid? l2Id, Guid? l1Id)
    {
        _isAllSelected = false;
        _selectedL1Id  = l1Id;
        _selectedL2Id  = l2Id;
        IsAllSelected  = false;

        // L2 선택 시 해당 L1은 항상 펼치기
        _l1Expanded[l1Id ?? Guid.Empty] = true;

        RebuildTree();
        ApplyFilter();
    }

    // ─────────────────────────────────────────
    // TreeItems 재구성 (_allItems 기준, 필터 미적용)
    // ─────────────────────────────────────────
    private void RebuildTree()
    {
        TreeItems.Clear();
        // HashSet<Guid?> treats null as a single key, so all tasks without an L1 form one root.
        var seen = new HashSet<Guid?>();
        var l1Roots = new List<(Guid? L1Id, string Title)>();

        // Roots keep the order in which each L1 first appears in _allItems, and take their title
        // from that first task.
        foreach (var i in _allItems)
            if (seen.Add(i.L1Id)) l1Roots.Add((i.L1Id, i.L1Title));

        foreach (var (l1Id, l1Title) in l1Roots)
        {
            var l1Items    = _allItems.Where(i => i.L1Id == l1Id).ToList();
            // An L1 missing from the dictionary counts as expanded.
            var isExpanded = _l1Expanded.GetValueOrDefault(l1Id ?? Guid.Empty, true);
            // An L1 row is highlighted only when it is selected itself, not when one of its L2s is
            // selected.
            var isL1Selected = !_isAllSelected && _selectedL1Id == l1Id && !_selectedL2Id.HasValue;

            TreeItems.Add(new AllTasksTreeL1Item
            {
                Label      = l1Title,
                Count      = l1Items.Count,
                L1Id       = l1Id,
                IsSelected = isL1Selected,
                IsExpanded = isExpanded,
            });

            // TreeItems is flat, and the L2 rows follow their L1 row; a collapsed L1 adds no L2
            // rows.
            if (isExpanded)
            {
                var seenL2 = new HashSet<Guid?>();
                foreach (var item in l1Items)
                {
                    if (!seenL2.Add(item.L2Id)) continue;
                    TreeItems.Add(new AllTasksTreeL2Item
                    {
                        Label      = item.L2Title,
                        Count      = l1Items.Count(x => x.L2Id == item.L2Id),
                        L2Id       = item.L2Id,
                        L1Id       = l1Id,
                        IsSelected = !_isAllSelected && _selectedL1Id == l1Id && _selectedL2Id == item.L2Id,
                    });
                }
            }
        }
    }

    private void ApplyFilter()
    {
        IEnumerable<TaskNodeWithContext> filtered = _allItems;
        if (!_isAllSelected)
        {
            // An L2 selection filters on L2Id alone; otherwise the filter uses the selected L1 id,
            // which may be null to pick the tasks without an L1.
            filtered = _selectedL2Id.HasValue
                ? filtered.Where(i => i.L2Id == _selectedL2Id)
                : filtered.Where(i => i.L1Id == _selectedL1Id);
        }

        if (!string.IsNullOrEmpty(_searchText))
            filtered = filtered.Where(i => i.Task.Title.Contains(_searchText, StringComparison.OrdinalIgnoreCase));

        var filteredList = filtered.ToList();
        IsEmpty     = filteredList.Count == 0;
        // An empty result skips BuildRightItems and publishes an empty list.
        RightItems  = IsEmpty ? [] : BuildRightItems(filteredList);
        // Example: with 12 tasks loaded and a search matching 3, the footer shows "3개"; with All
        // selected and no search, it shows "12개 작업".
        bool isFiltered = !_isAllSelected || !string.IsNullOrEmpty(_searchText);
        FooterText     = isFiltered
            ? $"{filteredList.Count}개"
            : $"{_allItems.Count}개 작업";
    }

    /// 우측 리스트를 선택 레벨에 맞게 혼합 리스트로 구성
    /// - L2 선택: 플랫 (항목 바로)
    /// - L1 선택: L2 헤더 + 항목
    /// - 전체: L1 보조 헤더 + L2 헤더 + 항목
    private List<object> BuildRightItems(List<TaskNodeWithContext> items)
    {
        var result = new List<object>();

        // With an L2 selected, every item already belongs to that L2, so the rows are listed
        // without headers.
        if (_selectedL2Id.HasValue)
        {
            foreach (var i in items) result.Add(MakeRow(i));
            return result;
        }

        // L1 headers appear only in the All view; an L1 selection shows just its L2 headers.
        bool showL1 = _isAllSelected;
        var l1Groups = new List<(Guid? L1Id, string L1Title)>();
        var seenL1   = new HashSet<Guid?>();
        foreach (var i in items) if (seenL1.Add(i.L1Id)) l1Groups.Add((i.L1Id, i.L1Title));

        foreach (var (l1Id, l1Title) in l1Groups)
        {
            var l1Items = items.Where(i => i.L1Id == l1Id).ToList();

            if (showL1)
                result.Add(new AllTasksL1Header { Label = l1Title, Count = l1Items.Count });

            var seenL2 = new HashSet<Guid?>();
            foreach (var i in l1Items)
            {
                if (!seenL2.Add(i.L2Id)) continue;
                // Each L2 header is followed directly by all of its tasks, so tasks are regrouped
                // even when they were interleaved in the input order.
                var sub = l1Items.Where(x => x.L2Id == i.L2Id).ToList();
                result.Add(new AllTasksL2Header
                {
                    Label   = i.L2Title,
                    Count   = sub.Count,
                    L2Id    = i.L2Id,
                    L1Id    = l1Id,
                });
                foreach (var s in sub) result.Add(MakeRow(s));
            }
        }

        return result;
    }

    /// <summary>
    /// Builds one row for the right list; HasAttachments is looked up in the id set filled by
    /// LoadTasks.
    /// </summary>
    private AllTasksRowItem MakeRow(TaskNodeWithContext i) => new()
    {
        Task           = i.Task,
        L1Id           = i.L1Id,
        L2Id           = i.L2Id,
        L1Title        = i.L1Title,
        L2Title        = i.L2Title,
        HasAttachments = _attachmentTaskIds.Contains(i.Task.Id),
    };
}
