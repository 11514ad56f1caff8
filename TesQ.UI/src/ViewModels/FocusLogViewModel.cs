/*
 * View-facing items for a focus-log screen: per-task and per-category totals, sidebar tree nodes,
 * list rows that wrap a FocusLogItem, and a date group header. The task and category items store
 * raw seconds and counts and build their display text on each read. FocusLogRowItem keeps its
 * source and reads every shown value from it, formatting the duration and the end reason as it
 * goes. Tree nodes carry nullable L1 and L2 ids alongside their selection flags.
 */
using TesQ.Core.Services;

namespace TesQ.UI.ViewModels;

// ─────────────────────────────────────────
// 태스크별 보기
// ─────────────────────────────────────────
public class FocusLogGroupedTaskItem
{
    public string TaskTitle { get; set; } = "";
    public string L1Title { get; set; } = "";
    public string L2Title { get; set; } = "";
    public int TotalSec { get; set; }
    public int SessionCount { get; set; }
    public string LastStart { get; set; } = "";
    public bool IsRunning { get; set; }
    public string TotalDuration => FormatDuration(TotalSec);
    /// <summary>
    /// Joins the count and LastStart as given, e.g. 3 and "14:20" give "3회 · 마지막 14:20".
    /// </summary>
    public string SessionLabel => $"{SessionCount}회 · 마지막 {LastStart}";
    public string RunningLabel => IsRunning ? "진행 중" : "";

    /// <summary>
    /// Integer division truncates each unit: 59 gives "59s", 125 gives "2m", and 3725 gives "1h
    /// 02m" (3725/3600 = 1 and 125/60 = 2, padded to two digits).
    /// </summary>
    private static string FormatDuration(int sec)
    {
        if (sec < 60)  return $"{sec}s";
        if (sec < 3600) return $"{sec/60}m";
        return $"{sec/3600}h {(sec%3600)/60:D2}m";
    }
}

// ─────────────────────────────────────────
// 카테고리별 집계
// ─────────────────────────────────────────
public class FocusLogGroupedCategoryItem
{
    public string L1Title { get; set; } = "";
    public string L2Title { get; set; } = "";
    public Guid? L1Id { get; set; }
    public Guid? L2Id { get; set; }
    public int TotalSec { get; set; }
    public int TaskCount { get; set; }
    public int SessionCount { get; set; }
    public string TotalDuration => FormatDuration(TotalSec);
    public string SessionLabel => $"{TaskCount}개 작업 · {SessionCount}회";

    /// <summary>
    /// Follows the same rules as the task item's formatter, so once the total reaches 60 the
    /// leftover seconds are dropped, e.g. 90 gives "1m".
    /// </summary>
    private static string FormatDuration(int sec)
    {
        if (sec < 60)  return $"{sec}s";
        if (sec < 3600) return $"{sec/60}m";
        return $"{sec/3600}h {(sec%3600)/60:D2}m";
    }
}

// ─────────────────────────────────────────
// 사이드바 트리
// ─────────────────────────────────────────
public class FocusLogTreeL1Item
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
    public Guid? L1Id { get; set; }
    public bool IsSelected { get; set; }
    public bool IsExpanded { get; set; }
}

public class FocusLogTreeL2Item
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
    public Guid? L2Id { get; set; }
    public Guid? L1Id { get; set; }
    public bool IsSelected { get; set; }
}

// ─────────────────────────────────────────
// 기록 목록 (우측)
// ─────────────────────────────────────────
public class FocusLogRowItem
{
    /// <summary>
    /// Assigned only in the constructor. The display properties below read through it, so they show
    /// the source's current values.
    /// </summary>
    public FocusLogItem Source { get; }
    public string TaskTitle => Source.TaskTitle;
    public string L1Title => Source.L1Title;
    public string L2Title => Source.L2Title;
    /// <summary>
    /// HH is the 24-hour clock, so an afternoon start shows as 14:05, not 2:05.
    /// </summary>
    public string StartTime => Source.Log.FocusStart.ToString("HH:mm");
    public string Duration => FormatDuration(Source.DisplayDurationSec);
    public string ReasonLabel => ReasonToLabel(Source.DisplayEndReason);
    /// <summary>
    /// Yields an empty string rather than null when no end reason is present.
    /// </summary>
    public string ReasonKey => Source.DisplayEndReason ?? "";

    public FocusLogRowItem(FocusLogItem src) => Source = src;

    /// <summary>
    /// Keeps the seconds below an hour (125 gives "2m 05s") but drops them above (3725 gives "1h
    /// 02m"). A missing duration shows a dash.
    /// </summary>
    private static string FormatDuration(int? sec)
    {
        if (!sec.HasValue) return "—";
        var s = sec.Value;
        if (s < 60) return $"{s}s";
        if (s < 3600) return $"{s/60}m {s%60:D2}s";
        return $"{s/3600}h {(s%3600)/60:D2}m";
    }

    /// <summary>
    /// Known reason codes map to Korean labels. Any other code is shown unchanged, and null falls
    /// through to a dash.
    /// </summary>
    private static string ReasonToLabel(string reason) => reason switch
    {
        "Running"          => "진행 중",
        "Done"             => "완료",
        "Deferred"         => "미룸",
        "Killed"           => "삭제",
        "L1Changed"        => "프로젝트 전환",
        "L2Changed"        => "카테고리 전환",
        "WorkspaceSwitched"=> "워크스페이스 전환",
        "AppClosed"        => "앱 종료",
        _                  => reason ?? "—",
    };
}

// ─────────────────────────────────────────
// 날짜 그룹 헤더
// ─────────────────────────────────────────
public record FocusLogGroupHeader(string Label);
