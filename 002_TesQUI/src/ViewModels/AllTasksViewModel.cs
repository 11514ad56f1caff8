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
    public Guid? L2Id { get; set; }
    public Guid? L1Id { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>TreeView 그룹 L1 항목 (바인딩용)</summary>
public class AllTasksTreeL1Item
{
    /// <summary>
    /// These are plain properties with no change notification. Set values before the item is bound,
    /// because later changes don't reach the TreeView.
    /// </summary>
    public int Count { get; set; }
    public Guid? L1Id { get; set; }
    public string Label { get; set; } = "";
    public bool IsSelected { get; set; } = false;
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
    public TaskNode Task { get; set; } = null!;
    public string L1Title { get; set; } = "";
    public string L2Title { get; set; } = "";
    public bool HasAttachments { get; set; }
    /// <summary>Tier 한국어 이름</summary>
    public string TierLabel => TierLabelHelper.GetLabel(Task?.Tier ?? 0);
    public Guid? L1Id { get; set; }
    public Guid? L2Id { get; set; }
}
