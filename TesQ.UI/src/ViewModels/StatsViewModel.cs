/*
 * Immutable records carry the results of statistics calculations as flags, text and read-only
 * lists: one for the general summary, tier, project and daily rows, one for time rows, and one for
 * heatmap cells, month labels and a width.
 */
using System.Collections.Generic;
using System.Windows;
using TesQ.Core.Entities;

namespace TesQ.UI.ViewModels;

internal sealed record StatsComputeResult(
    bool HasNoData, string FooterText,
    IReadOnlyList<StatSummaryCard> SummaryCards,
    IReadOnlyList<TierDistributionRow> TierRows,
    IReadOnlyList<ProjectStatsRow> ProjectRows,
    IReadOnlyList<DailyDoneRow> DailyRows);

internal sealed record TimeStatsComputeResult(
    bool HasTimeData,
    IReadOnlyList<TimeStatsL1Row> TimeRows);

internal sealed record HeatmapComputeResult(
    IReadOnlyList<HeatmapCell> Cells,
    IReadOnlyList<HeatmapMonthLabel> Labels,
    double Width);
