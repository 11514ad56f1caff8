namespace TesQ.UI.ViewModels;

public enum FocusLogGroupMode
{
    /// <summary>그룹 없음 — 기간 내 집중 기록을 시작 시각 순으로 평면 나열</summary>
    None,
    /// <summary>
    /// Group focus records by task or category instead of one flat list.
    /// </summary>
    ByTask,
    ByCategory
}
