/*
 * Plain display models for a completion-statistics view, covering summary cards, tier and project
 * breakdowns, daily counts, time totals by L1 and nested L2, and heatmap cells with month labels.
 * Each one holds text, counts, WPF GridLength values or coordinates that are already worked out,
 * so a view can bind to them directly. ProjectStatsRow.Total is the only value derived inside
 * these classes.
 */
using System.Windows;

namespace TesQ.UI.ViewModels;

// ═══════════════════════════════════════════
// 디스플레이 모델
// ═══════════════════════════════════════════

public class StatSummaryCard
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string SubText { get; set; } = "";
}

public class TierDistributionRow
{
    public int Tier { get; set; }
    public int Count { get; set; }
    public string Label { get; set; } = "";
    public string CountText { get; set; } = "";
    /// <summary>
    /// Paired with EmptyLength below. As WPF GridLength values, the two can size a filled grid
    /// column and an empty grid column without a converter.
    /// </summary>
    public GridLength FilledLength { get; set; }
    public GridLength EmptyLength { get; set; }
}

public class ProjectStatsRow
{
    public string L1Title { get; set; } = "";
    public int DoneCount { get; set; }
    public int KilledCount { get; set; }
    public int ActiveCount { get; set; }
    /// <summary>
    /// Recomputed on every read from the three counts, so it always matches them. RateText and the
    /// four lengths are assigned separately and are not recalculated here.
    /// </summary>
    public int Total => DoneCount + KilledCount + ActiveCount;
    public string RateText { get; set; } = "";
    public GridLength DoneLength { get; set; }
    public GridLength KilledLength { get; set; }
    public GridLength ActiveLength { get; set; }
    public GridLength EmptyLength { get; set; }
}

public class DailyDoneRow
{
    public string DateLabel { get; set; } = "";
    public string CountText { get; set; } = "";
    public int Count { get; set; }
    public double BarHeight { get; set; }
}

public class TimeStatsL2Row
{
    public string L2Title { get; set; } = "";
    public string TimeText { get; set; } = "";
    public int TotalSec { get; set; }
    public GridLength FilledLength { get; set; }
    public GridLength EmptyLength { get; set; }
}

public class TimeStatsL1Row
{
    public string L1Title { get; set; } = "";
    public string TimeText { get; set; } = "";
    public int TotalSec { get; set; }
    public GridLength FilledLength { get; set; }
    public GridLength EmptyLength { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a row with no L2 children still binds to a non-null list.
    /// </summary>
    public IReadOnlyList<TimeStatsL2Row> L2Rows { get; set; } = Array.Empty<TimeStatsL2Row>();
}

public class HeatmapCell
{
    public DateTime Date { get; set; }
    public int Count { get; set; }
    public int Level { get; set; }
    public double Left { get; set; }
    public double Top { get; set; }
    /// <summary>
    /// Unlike the other text properties it has no initializer, so it stays null until it is
    /// assigned.
    /// </summary>
    public string Tooltip { get; set; }
}

public class HeatmapMonthLabel
{
    public double LeftOffset { get; set; }
    public string MonthText { get; set; } = "";
}
