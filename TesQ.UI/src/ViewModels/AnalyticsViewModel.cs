/*
 * Builds an analytics screen with two sections: statistics (summary cards, tier bars, per-project
 * bars, a last-7-days chart, focus time per category and a year-long heatmap) and a focus log (an
 * L1/L2 category tree plus a filterable session list). A period change cancels any in-flight load
 * through the shared `_cts`, marks both sections dirty and reloads only the visible one. Switching
 * sections reloads only a dirty section. Stats loads run queue queries and static compute methods
 * on the thread pool, then write backing fields and raise one change notification for everything.
 * Focus log loads cache all fetched logs, and tree clicks and filter setters re-filter that cache
 * without refetching. Nothing loads until `Load` is called after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;

namespace TesQ.UI.ViewModels;

public class AnalyticsViewModel : ViewModelBase
{
    /// <summary>
    /// Token shared by every load. `OnPeriodChanged` cancels it and replaces it. `Load` and
    /// `SelectSection` reuse the current one. A load started under an older period therefore sees
    /// cancellation at its check after the await and drops its results.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();

    // ── 공통 상태 ─────────────────────────────────────────────
    private bool _isLoading;
    /// <summary>
    /// Set to true when either load starts and back to false in that load's finally block.
    /// </summary>
    public bool IsLoading { get => _isLoading; private set => Set(ref _isLoading, value); }

    /// <summary>
    /// Every call on the queue runs inside `Task.Run` in the two load methods, never on the calling
    /// thread.
    /// </summary>
    private readonly IQueueService _queue;

    // ── Section 탭 ────────────────────────────────────────────
    private AnalyticsSection _selectedSection;
    /// <summary>
    /// `IsStatsSelected`, `IsFocusLogSelected` and `FooterText` are all derived from this value, so
    /// a real change re-announces all three.
    /// </summary>
    public AnalyticsSection SelectedSection
    {
        get => _selectedSection;
        private set
        {
            if (Set(ref _selectedSection, value))
            {
                OnPropertyChanged(nameof(IsStatsSelected));
                OnPropertyChanged(nameof(IsFocusLogSelected));
                OnPropertyChanged(nameof(FooterText));
            }
        }
    }

    public bool IsStatsSelected    => SelectedSection == AnalyticsSection.Stats;
    public bool IsFocusLogSelected => SelectedSection == AnalyticsSection.FocusLog;

    /// <summary>
    /// A section whose cache is still clean just shows its cached data. A dirty one reloads with
    /// the current token, so a later period change can still cancel that load.
    /// </summary>
    public void SelectSection(AnalyticsSection section)
    {
        SelectedSection = section;
        // 섹션 전환 시 해당 섹션 캐시가 dirty면 재로드
        if (section == AnalyticsSection.Stats && _statsDirty)
            _ = LoadStatsAsync(_cts.Token);
        else if (section == AnalyticsSection.FocusLog && _focusLogDirty)
            _ = LoadFocusLogAsync(_cts.Token);
    }

    // ── 기간 필터 ─────────────────────────────────────────────
    private DateTime? _fromDate = new DateTime(2000, 1, 1);
    /// <summary>
    /// Any real change goes through `OnPeriodChanged`, which cancels and reloads. `_isAllPeriod`
    /// keeps its value here, because only `SetPreset` and `UseTodayTaskSummaryDefaults` change it.
    /// </summary>
    public DateTime? FromDate
    {
        get => _fromDate;
        set { if (Set(ref _fromDate, value)) OnPeriodChanged(); }
    }

    private DateTime? _toDate = DateTime.Today;
    public DateTime? ToDate
    {
        get => _toDate;
        set { if (Set(ref _toDate, value)) OnPeriodChanged(); }
    }

    /// <summary>
    /// Decides the wording of `NoDataText` and the value passed to `ComputeStats`. It also stops
    /// `IsTodayPeriod` from being true.
    /// </summary>
    private bool _isAllPeriod = true;

    private bool _isCustomDateVisible;
    public bool IsCustomDateVisible
    {
        get => _isCustomDateVisible;
        private set => Set(ref _isCustomDateVisible, value);
    }

    public void SetPreset(string tag)
    {
        var today = DateTime.Today;
        // Fields are set directly and OnPeriodChanged runs once, so one load starts instead of one
        // per setter. "7d" spans 7 days including today, and "30d" 30. An unknown tag changes
        // nothing.
        switch (tag)
        {
            case "Today":
                _fromDate = today; _toDate = today; _isAllPeriod = false; break;
            case "7d":
                // With the exclusive end built in the loaders, a day D gives the range D-6 through
                // the start of D+1, which is seven whole days.
                _fromDate = today.AddDays(-6); _toDate = today; _isAllPeriod = false; break;
            case "30d":
                _fromDate = today.AddDays(-29); _toDate = today; _isAllPeriod = false; break;
            case "3m":
                // `AddMonths` clamps to the month's length, so the 31st of a month becomes the
                // last day of a shorter month three months back.
                _fromDate = today.AddMonths(-3); _toDate = today; _isAllPeriod = false; break;
            case "All":
                _fromDate = new DateTime(2000, 1, 1); _toDate = today; _isAllPeriod = true; break;
            default:
                return;
        }
        // The fields were written directly, bypassing the setters, so their bindings must be told
        // here. `NoDataText` depends on `_isAllPeriod`.
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));
        OnPropertyChanged(nameof(NoDataText));
        OnPeriodChanged();
    }

    // 기간 변경 시 현재 섹션 dirty 표시 후 로드
    private void OnPeriodChanged()
    {
        // The old source is cancelled before it is replaced, so any load still holding its token
        // discards its results instead of overwriting newer ones.
        _cts.Cancel();
        _cts = new CancellationTokenSource();
        // Both caches depend on the period. Only the visible section reloads now, and the other
        // reloads when `SelectSection` finds it dirty.
        _statsDirty = true;
        _focusLogDirty = true;  // 기간 바뀌면 두 섹션 모두 dirty
        if (IsStatsSelected)
            _ = LoadStatsAsync(_cts.Token);
        else
            _ = LoadFocusLogAsync(_cts.Token);
    }

    // ══ Stats 섹션 ══════════════════════════════════════════

    private bool _hasNoData = true;
    /// <summary>
    /// `LoadStatsAsync` writes these fields directly and then raises one notification for all
    /// properties, rather than raising one per setter.
    /// </summary>
    private IReadOnlyList<StatSummaryCard>      _summaryCards     = Array.Empty<StatSummaryCard>();
    private IReadOnlyList<TierDistributionRow>  _tierRows         = Array.Empty<TierDistributionRow>();
    private IReadOnlyList<ProjectStatsRow>      _projectRows      = Array.Empty<ProjectStatsRow>();
    private IReadOnlyList<DailyDoneRow>         _dailyRows        = Array.Empty<DailyDoneRow>();
    private IReadOnlyList<TimeStatsL1Row>       _timeRows         = Array.Empty<TimeStatsL1Row>();
    private bool                                _hasTimeData;
    private IReadOnlyList<HeatmapCell>          _heatmapCells     = Array.Empty<HeatmapCell>();
    private double                              _heatmapWidth;
    private IReadOnlyList<HeatmapMonthLabel>    _heatmapMonthLabels = Array.Empty<HeatmapMonthLabel>();
    /// <summary>
    /// A dash is shown until the first stats load finishes.
    /// </summary>
    private string _statsFooterText = "—";
    /// <summary>
    /// Both flags start true so the first visit to each section loads it. They are cleared only
    /// after a successful load, so a failed or cancelled load is retried on the next section
    /// switch.
    /// </summary>
    private bool _statsDirty = true;
    private bool _focusLogDirty = true;

    public IReadOnlyList<StatSummaryCard>      SummaryCards     { get => _summaryCards;      private set => Set(ref _summaryCards, value); }
    public IReadOnlyList<TierDistributionRow>  TierRows         { get => _tierRows;          private set => Set(ref _tierRows, value); }
    public IReadOnlyList<ProjectStatsRow>      ProjectRows      { get => _projectRows;       private set => Set(ref _projectRows, value); }
    public IReadOnlyList<DailyDoneRow>         DailyRows        { get => _dailyRows;         private set => Set(ref _dailyRows, value); }
    public IReadOnlyList<TimeStatsL1Row>       TimeRows         { get => _timeRows;          private set => Set(ref _timeRows, value); }
    public IReadOnlyList<HeatmapCell>          HeatmapCells     { get => _heatmapCells;      private set => Set(ref _heatmapCells, value); }
    public double                              HeatmapWidth     { get => _heatmapWidth;      private set => Set(ref _heatmapWidth, value); }
    public IReadOnlyList<HeatmapMonthLabel>    HeatmapMonthLabels { get => _heatmapMonthLabels; private set => Set(ref _heatmapMonthLabels, value); }
    /// <summary>
    /// `HasData` and `HasNoDataAndNoTime` are derived from this flag, so a real change also
    /// re-announces them.
    /// </summary>
    public bool                                HasNoData        { get => _hasNoData;         private set { if(Set(ref _hasNoData, value)) { OnPropertyChanged(nameof(HasData)); OnPropertyChanged(nameof(HasNoDataAndNoTime)); } } }
    public bool                                HasData          => !_hasNoData;

    public bool HasTimeData
    {
        get => _hasTimeData;
        private set { if (Set(ref _hasTimeData, value)) OnPropertyChanged(nameof(HasNoDataAndNoTime)); }
    }

    /// <summary>
    /// True only when the period has no finished tasks and no recorded focus time either.
    /// </summary>
    public bool HasNoDataAndNoTime => _hasNoData && !_hasTimeData;

    /// <summary>
    /// Uses the same two strings that `ComputeStats` puts in the footer.
    /// </summary>
    public string NoDataText => _isAllPeriod ? "아직 완료한 작업이 없습니다." : "해당 기간에 완료된 작업이 없습니다.";

    private async Task LoadStatsAsync(CancellationToken ct)
    {
        IsLoading = true;
        try
        {
            // Both bounds are midnight values and `to` is exclusive. A `ToDate` on day D gives
            // `to` = the start of D+1, so every moment of day D is included.
            var from     = (FromDate ?? new DateTime(2000, 1, 1)).Date;
            var to       = (ToDate   ?? DateTime.Today).Date.AddDays(1);
            // Taken before the background work starts, so the computation uses the flag as it was
            // when this load began.
            var isAll    = _isAllPeriod;

            // History is fetched with no date filter. `ComputeStats` applies the period itself,
            // and the heatmap needs the last 364 days whatever the period is. Active rows are not
            // limited to the period. Focus logs are limited to [from, to) by the query.
            var (stats, timeStats, heatmap) = await Task.Run(() =>
            {
                var allHistory = _queue.GetHistoryQueue(null); // null: 전체 날짜 필터 없이 로드
                var activeRows = _queue.GetAllActiveQueueWithContext();
                var focusLogs = _queue.GetFocusLogsWithContext(from, to); // 기간 기준 집계
                var s = ComputeStats(allHistory, activeRows, from, to, isAll);
                var t = ComputeTimeStats(focusLogs);
                var h = ComputeHeatmap(allHistory);
                return (s, t, h);
            }, ct);

            // `Task.Run` checks the token only before it starts. This check is what stops a load
            // superseded during the await from publishing results.
            ct.ThrowIfCancellationRequested();
            _hasNoData         = stats.HasNoData;
            _hasTimeData       = timeStats.HasTimeData;
            _summaryCards      = stats.SummaryCards;
            _tierRows          = stats.TierRows;
            _projectRows       = stats.ProjectRows;
            _dailyRows         = stats.DailyRows;
            _timeRows          = timeStats.TimeRows;
            _heatmapCells      = heatmap.Cells;
            _heatmapWidth      = heatmap.Width;
            _heatmapMonthLabels = heatmap.Labels;
            _statsFooterText   = stats.FooterText;

            // An empty property name tells WPF bindings that every property changed. This
            // refreshes all the fields written above, plus derived ones such as `HasData` and
            // `FooterText`.
            OnPropertyChanged("");
            // Reached only on success. A cancellation or other exception skips it and leaves the
            // section dirty.
            _statsDirty = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ex.Handling(); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// A pure function over lists that were already fetched, so it can run on the thread pool. An
    /// item's `UpdatedAt` date decides whether it falls in the period.
    /// </summary>
    private static StatsComputeResult ComputeStats(
        List<TaskNodeWithContext> allHistory,
        List<TaskNodeWithContext> activeItems,
        DateTime from,
        DateTime to,
        bool isAllPeriod)
    {
        var noDataText = isAllPeriod ? "아직 완료한 작업이 없습니다." : "해당 기간에 완료된 작업이 없습니다.";
        var allItems = allHistory.Where(i => i.Task.UpdatedAt.Date >= from && i.Task.UpdatedAt.Date < to).ToList();

        // An empty period yields empty lists and puts the no-data wording in the footer.
        if (allItems.Count == 0)
            return new StatsComputeResult(
                HasNoData: true,
                FooterText: noDataText,
                SummaryCards: Array.Empty<StatSummaryCard>(),
                TierRows: Array.Empty<TierDistributionRow>(),
                ProjectRows: Array.Empty<ProjectStatsRow>(),
                DailyRows: Array.Empty<DailyDoneRow>());

        // Only the "Done" and "Killed" statuses are counted. Items with any other status still
        // count in `allItems.Count` and in the average.
        var done   = allItems.Where(i => i.Task.Status == "Done").ToList();
        var killed = allItems.Where(i => i.Task.Status == "Killed").ToList();

        var avgDefer = allItems.Average(i => (double)i.Task.DeferCount);
        // Integer division truncates. For example, 2 done out of 3 gives 200 / 3 = 66%.
        var donePct  = allItems.Count > 0 ? (done.Count * 100 / allItems.Count) : 0;

        var cards = new List<StatSummaryCard>
        {
            new() { Label = "완료",          Value = done.Count.ToString(),           SubText = "Done" },
            new() { Label = "삭제",          Value = killed.Count.ToString(),          SubText = "Killed" },
            new() { Label = "완료율",         Value = $"{donePct}%",                   SubText = $"{done.Count} / {allItems.Count}" },
            new() { Label = "평균 미룬 횟수", Value = $"{avgDefer:F1}×",                SubText = "DeferCount 평균" },
        };

        // Tiers 2 and above share the last bucket. Only Done items are counted.
        var tierCounts = new int[3];
        foreach (var item in done)
            tierCounts[Math.Min(item.Task.Tier, 2)]++;

        // Bars are scaled to the largest tier, not to the total, and the floor of 1 avoids
        // dividing by zero. For example, counts [4, 2, 0] with 6 done give ratios 1, 0.5 and 0,
        // and texts 66%, 33% and 0%.
        var maxTierCount = Math.Max(tierCounts.Max(), 1);
        var tierRows = Enumerable.Range(0, 3).Select(t =>
        {
            var count = tierCounts[t];
            var ratio = (double)count / maxTierCount;
            var pct   = done.Count > 0 ? count * 100 / done.Count : 0;
            return new TierDistributionRow
            {
                Tier        = t,
                Label       = TierLabelHelper.GetLabel(t),
                Count       = count,
                CountText   = $"{count}  ({pct}%)",
                FilledLength = new GridLength(Math.Max(ratio * 100, 0.1), GridUnitType.Star),
                EmptyLength  = new GridLength(Math.Max((1 - ratio) * 100, 0.1), GridUnitType.Star),
            };
        }).ToList();

        // Active items are counted per L1 title across all time, not just within the period.
        var activeByL1 = activeItems
            .GroupBy(i => i.L1Title)
            .ToDictionary(g => g.Key, g => g.Count());

        // Titles from period items and from active items are merged, and groups are keyed by title
        // string. Rows are ordered by done + killed + active, largest first.
        var l1Groups = allItems.Select(i => i.L1Title).Distinct()
            .Union(activeItems.Select(i => i.L1Title))
            .Distinct()
            .Select(l1 => new
            {
                L1Title     = l1,
                DoneCount   = allItems.Count(i => i.L1Title == l1 && i.Task.Status == "Done"),
                KilledCount = allItems.Count(i => i.L1Title == l1 && i.Task.Status == "Killed"),
                ActiveCount = activeByL1.GetValueOrDefault(l1, 0),
            })
            .OrderByDescending(g => g.DoneCount + g.KilledCount + g.ActiveCount)
            .ToList();

        // Every project bar uses the same scale. With `maxTotal` 10 and a group of 3 done, 1
        // killed and 2 active, the segments are 30, 10 and 20, with 40 left empty.
        var maxTotal = Math.Max(l1Groups.Max(g => g.DoneCount + g.KilledCount + g.ActiveCount), 1);

        var projectRows = l1Groups.Select(g =>
        {
            var total      = g.DoneCount + g.KilledCount + g.ActiveCount;
            var doneRatio   = (double)g.DoneCount   / maxTotal;
            var killedRatio = (double)g.KilledCount / maxTotal;
            var activeRatio = (double)g.ActiveCount / maxTotal;
            var emptyRatio  = 1.0 - doneRatio - killedRatio - activeRatio;
            var finishedTotal = g.DoneCount + g.KilledCount;
            // Active items are left out of the rate. For example, 3 done and 1 killed gives 300 /
            // 4 = 75%. A group with nothing finished shows a dash instead.
            var rate       = finishedTotal > 0 ? g.DoneCount * 100 / finishedTotal : 0;

            return new ProjectStatsRow
            {
                L1Title     = g.L1Title,
                DoneCount   = g.DoneCount,
                KilledCount = g.KilledCount,
                ActiveCount = g.ActiveCount,
                RateText    = finishedTotal > 0 ? $"{rate}%" : "—",
                DoneLength   = new GridLength(Math.Max(doneRatio   * 100, 0.1), GridUnitType.Star),
                KilledLength = new GridLength(Math.Max(killedRatio * 100, 0.1), GridUnitType.Star),
                ActiveLength = new GridLength(Math.Max(activeRatio * 100, 0.1), GridUnitType.Star),
                EmptyLength  = new GridLength(Math.Max(emptyRatio  * 100, 0.1), GridUnitType.Star),
            };
        }).ToList();

        // 주간 막대 차트는 항상 최근 7일
        var today      = DateTime.Today;
        // Counts come from `done`, which is already limited to the period. A day in the last seven
        // that lies outside the period therefore shows zero.
        var doneCounts = done
            .Where(i => i.Task.UpdatedAt.Date >= today.AddDays(-6))
            .GroupBy(i => i.Task.UpdatedAt.Date)
            .ToDictionary(g => g.Key, g => g.Count());
        // Seven dates, oldest first, ending with today.
        var days   = Enumerable.Range(0, 7).Select(d => today.AddDays(d - 6)).ToList();
        // The busiest day's bar is 80 units tall and the others are scaled to it. The floor of 1
        // keeps an empty week at height 0.
        var maxDay = Math.Max(days.Select(d => doneCounts.GetValueOrDefault(d, 0)).Max(), 1);

        var dailyRows = days.Select(date =>
        {
            var count  = doneCounts.GetValueOrDefault(date, 0);
            var offset = (today - date).Days;
            // Today and yesterday get word labels. Other days show month/day.
            var label  = offset == 1 ? "어제" : offset == 0 ? "오늘" : $"{date.Month}/{date.Day}";
            return new DailyDoneRow
            {
                DateLabel = label,
                Count     = count,
                CountText = count > 0 ? count.ToString() : "",
                BarHeight = (double)count / maxDay * 80.0,
            };
        }).ToList();

        var footer = $"Done {done.Count}  ·  Killed {killed.Count}  ·  합계 {allItems.Count}";
        return new StatsComputeResult(
            HasNoData: false,
            FooterText: footer,
            SummaryCards: cards,
            TierRows: tierRows,
            ProjectRows: projectRows,
            DailyRows: dailyRows);
    }

    /// <summary>
    /// Sessions with a null or non-positive `DurationSec` are dropped. The rest are grouped by L1
    /// title and then by L2 title inside each L1, with both levels sorted by total seconds, largest
    /// first.
    /// </summary>
    private static TimeStatsComputeResult ComputeTimeStats(List<FocusLogItem> focusLogs)
    {
        // 기록된 시간이 있는 포커스만 집계
        var filtered = focusLogs.Where(f => f.Log.DurationSec.GetValueOrDefault() > 0).ToList();
        if (filtered.Count == 0)
            return new TimeStatsComputeResult(HasTimeData: false, TimeRows: Array.Empty<TimeStatsL1Row>());

        var l1Groups = filtered
            .GroupBy(f => f.L1Title)
            .Select(g => (
                L1Title: g.Key,
                TotalSec: g.Sum(f => f.Log.DurationSec.GetValueOrDefault()),
                L2Groups: g
                    .GroupBy(f => f.L2Title)
                    .Select(g2 => (
                        L2Title:  g2.Key,
                        TotalSec: g2.Sum(f => f.Log.DurationSec.GetValueOrDefault())
                    ))
                    .OrderByDescending(x => x.TotalSec)
                    .ToList()
            ))
            .OrderByDescending(x => x.TotalSec)
            .ToList();

        // L1 bars are scaled to the largest L1 total, and L2 bars to the largest L2 total within
        // the same L1. For example, L1 totals of 3600 and 1800 give ratios 1 and 0.5.
        var maxL1Sec = Math.Max(l1Groups.Max(g => g.TotalSec), 1);

        var rows = l1Groups.Select(g =>
        {
            var ratio     = (double)g.TotalSec / maxL1Sec;
            int maxL2Sec  = Math.Max(g.L2Groups.Any() ? g.L2Groups.Max(x => x.TotalSec) : 1, 1);
            var l2Rows    = g.L2Groups.Select(l2 => new TimeStatsL2Row
            {
                L2Title      = l2.L2Title,
                TotalSec     = l2.TotalSec,
                TimeText     = FormatStatsDuration(l2.TotalSec),
                FilledLength = new GridLength(Math.Max((double)l2.TotalSec / maxL2Sec * 100, 0.1), GridUnitType.Star),
                EmptyLength  = new GridLength(Math.Max((1 - (double)l2.TotalSec / maxL2Sec) * 100, 0.1), GridUnitType.Star),
            }).ToList();

            return new TimeStatsL1Row
            {
                L1Title      = g.L1Title,
                TotalSec     = g.TotalSec,
                TimeText     = FormatStatsDuration(g.TotalSec),
                FilledLength = new GridLength(Math.Max(ratio * 100, 0.1), GridUnitType.Star),
                EmptyLength  = new GridLength(Math.Max((1 - ratio) * 100, 0.1), GridUnitType.Star),
                L2Rows       = l2Rows,
            };
        }).ToList();

        return new TimeStatsComputeResult(HasTimeData: true, TimeRows: rows);
    }

    /// <summary>
    /// Uses the full history, not the period, and always covers the same span relative to today.
    /// </summary>
    private static HeatmapComputeResult ComputeHeatmap(List<TaskNodeWithContext> allHistory)
    {
        var today     = DateTime.Today;
        // 히트맵은 전체 히스토리 중 최근 364일 사용 (기간 필터 무관)
        var doneCounts = allHistory
            .Where(i => i.Task.Status == "Done" && i.Task.UpdatedAt.Date >= today.AddDays(-364))
            .GroupBy(i => i.Task.UpdatedAt.Date)
            .ToDictionary(g => g.Key, g => g.Count());

        // 월요일 시작 주 단위: 364일 전이 속한 주의 월요일부터 이번 주 일요일까지
        var firstDay    = today.AddDays(-364);
        // Converts `DayOfWeek` (Sunday = 0) to a Monday-based offset. A Sunday steps back 6 days
        // and a Monday steps back 0.
        var startDate   = firstDay.AddDays(-(((int)firstDay.DayOfWeek + 6) % 7));
        var todayDow    = ((int)today.DayOfWeek + 6) % 7; // 월=0, 화=1, ..., 일=6
        // A Monday (0) gives 6 and a Sunday (6) gives 0.
        var offsetToSun = (7 - todayDow - 1) % 7;         // 이번 주가 끝나는 일요일까지의 오프셋
        // `firstDay` is exactly 52 weeks before today, so the span is always 364 + 6 + 1 = 371
        // days. That makes 53 weeks and a width of 636.
        var weeks       = ((today.AddDays(offsetToSun) - startDate).Days + 1) / 7;

        var cells = new List<HeatmapCell>(weeks * 7);
        // Rows are weekdays (row 0 is Monday) and columns are weeks, placed on a 12-unit grid.
        // Days after today get level 0 and no tooltip. Days before `firstDay` in the first column
        // have no counts, so they get level 1. Other levels are 2 for 1–2 completions, 3 for 3–5
        // and 4 for 6 or more.
        for (int row = 0; row < 7; row++)
        {
            for (int col = 0; col < weeks; col++)
            {
                var rawDate = startDate.AddDays(col * 7 + row);

                var isFuture = rawDate > today;

                var count = !isFuture && doneCounts.TryGetValue(rawDate, out var c) ? c : 0;
                var level = isFuture ? 0
                          : count == 0 ? 1
                          : count <= 2 ? 2
                          : count <= 5 ? 3 : 4;

                cells.Add(new HeatmapCell
                {
                    Date    = rawDate,
                    Count   = count,
                    Level   = level,
                    Left    = col * 12.0,
                    Top     = row * 12.0,
                    Tooltip = isFuture ? null : $"{rawDate:yyyy/MM/dd}  —  완료 {count}개",
                });
            }
        }

        // A column is labelled when its Monday falls in a different month from the previous
        // column's Monday. Since `lastMonth` starts at -1, the first column is always labelled.
        var labels = new List<HeatmapMonthLabel>();
        int lastMonth = -1;
        for (int col = 0; col < weeks; col++)
        {
            var date = startDate.AddDays(col * 7);
            if (date.Month != lastMonth)
            {
                labels.Add(new HeatmapMonthLabel { MonthText = date.ToString("M월"), LeftOffset = col * 12.0 });
                lastMonth = date.Month;
            }
        }

        return new HeatmapComputeResult(cells, labels, weeks * 12.0);
    }

    /// <summary>
    /// Below a minute the result is in seconds. Otherwise any remaining seconds are dropped. For
    /// example, 3725 gives "1h 2m" and 125 gives "2m".
    /// </summary>
    private static string FormatStatsDuration(int totalSec)
    {
        if (totalSec < 60)
            return $"{totalSec}s";

        var hours   = totalSec / 3600;
        var minutes = totalSec % 3600 / 60;
        return hours > 0 ? $"{hours}h {minutes}m" : $"{minutes}m";
    }


    // ══ FocusLog 섹션 ════════════════════════════════════════

    private int _totalLogCount;
    /// <summary>
    /// Counts every fetched log before any tree, reason or search filter is applied.
    /// </summary>
    public int TotalLogCount { get => _totalLogCount; private set => Set(ref _totalLogCount, value); }

    // 트리
    private bool _isAllTreeSelected = true;
    /// <summary>
    /// Null can mean either no selection or the null-id category, so `_isAllTreeSelected` is what
    /// marks the "All" node.
    /// </summary>
    private Guid? _selectedL1Id;
    private Guid? _selectedL2Id;
    /// <summary>
    /// `Guid.Empty` stands in for a null L1 id. Entries outlive reloads, so a collapsed L1 stays
    /// collapsed, and a missing key means expanded.
    /// </summary>
    private readonly Dictionary<Guid, bool> _l1Expanded = [];

    /// <summary>
    /// A flat list of L1 and L2 nodes in display order. `RebuildFocusLogTree` replaces it as a
    /// whole.
    /// </summary>
    public IReadOnlyList<object> TreeItems { get; private set; } = [];
    public bool IsAllTreeSelected { get => _isAllTreeSelected; private set => Set(ref _isAllTreeSelected, value); }

    // 필터
    private string _searchText = "";
    /// <summary>
    /// This setter, like the reason and group-mode setters below, re-filters the cached logs
    /// without querying again.
    /// </summary>
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) ApplyFocusLogFilter(); } }

    private string _selectedReason = "";
    public string SelectedReason { get => _selectedReason; set { if (Set(ref _selectedReason, value)) ApplyFocusLogFilter(); } }

    private FocusLogGroupMode _groupMode = FocusLogGroupMode.None;
    public FocusLogGroupMode GroupMode { get => _groupMode; set { if (Set(ref _groupMode, value)) ApplyFocusLogFilter(); } }

    // 테이블
    private List<FocusLogItem> _allLogItems = [];
    /// <summary>
    /// Holds date headers, session rows or grouped rows, depending on the grouping chosen in
    /// `ApplyFocusLogFilter`.
    /// </summary>
    public List<object> LogItems { get; private set; } = [];
    public bool IsLogEmpty    => LogItems.Count == 0;
    public bool IsLogNotEmpty => !IsLogEmpty;

    private int _focusLogTotalSec;
    private int _focusLogRunningCount;

    public string FocusLogSummaryText { get; private set; } = "총 0m · 작업 0개 · 세션 0회";
    public string RunningSummaryText  { get; private set; } = "";
    /// <summary>
    /// The today wording is used only when both bounds are today and the "All" preset is not
    /// active.
    /// </summary>
    public string FocusLogEmptyText   => IsTodayPeriod ? "오늘 진행한 작업이 없습니다." : "포커스 기록이 없습니다.";
    public bool   HasRunningLog       => _focusLogRunningCount > 0;

    private bool IsTodayPeriod =>
        !_isAllPeriod
        && (FromDate ?? DateTime.Today).Date == DateTime.Today
        && (ToDate   ?? DateTime.Today).Date == DateTime.Today;

    private string _focusLogFooterText = "";
    public string FooterText => IsStatsSelected ? _statsFooterText : _focusLogFooterText;

    /// <summary>
    /// Assigns the field directly, so no notification is raised and no load starts here.
    /// </summary>
    public AnalyticsViewModel(IQueueService queue, AnalyticsSection initialSection = AnalyticsSection.Stats)
    {
        _queue = queue;
        _selectedSection = initialSection;
    }

    /// <summary>오늘 작업 요약 전용. DB 로드 전에 호출해 기간을 오늘, 그룹을 작업별로 초기화.</summary>
    public void UseTodayTaskSummaryDefaults()
    {
        var today = DateTime.Today;
        // Fields are written directly, so no period-change reload starts. The caller still has to
        // call `Load`.
        _fromDate = today;
        _toDate   = today;
        _isAllPeriod = false;
        _groupMode   = FocusLogGroupMode.ByTask;
        _selectedReason = "";
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));
        OnPropertyChanged(nameof(FocusLogEmptyText));
    }

    /// <summary>
    /// Loads only the selected section with the current token. It neither cancels nor marks the
    /// other section dirty.
    /// </summary>
    public void Load()
    {
        if (IsStatsSelected)
            _ = LoadStatsAsync(_cts.Token);
        else
            _ = LoadFocusLogAsync(_cts.Token);
    }

    private async Task LoadFocusLogAsync(CancellationToken ct)
    {
        IsLoading = true;
        try
        {
            var from = (FromDate ?? new DateTime(2000, 1, 1)).Date;
            var to   = (ToDate   ?? DateTime.Today).Date.AddDays(1);
            // Unlike the stats query, this asks for open sessions too, so sessions still running
            // appear in the list.
            var items = await Task.Run(() => _queue.GetFocusLogsWithContext(from, to, includeOpenSession: true), ct);

            ct.ThrowIfCancellationRequested();

            // Display values are filled in before the list is stored and shown. They are computed
            // once per load and are not refreshed afterwards.
            ApplyRunningDurations(items);
            _totalLogCount = items.Count;
            _allLogItems   = items;
            // `_totalLogCount` was written directly, so its property is announced here.
            OnPropertyChanged(nameof(TotalLogCount));

            // _l1Expanded 초기화 — 처음 보는 L1만 등록
            foreach (var l1Id in items.Select(i => i.L1Id).Distinct())
            {
                var key = l1Id ?? Guid.Empty;
                // Only L1s seen for the first time are added, so an expansion the user chose
                // before a reload is kept.
                if (!_l1Expanded.ContainsKey(key))
                    _l1Expanded[key] = true;  // 처음엔 펼침
            }

            // The tree comes first and the filter second. Both read `_allLogItems`, and the filter
            // also applies the current tree selection, which may match nothing in the new data.
            RebuildFocusLogTree();
            ApplyFocusLogFilter();
            _focusLogDirty = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ex.Handling(); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// A running item's duration is the time elapsed since `FocusStart` minus the idle seconds,
    /// floored at 0. For example, 600 s elapsed with 120 idle gives 480. The same idle total is
    /// subtracted from every running item.
    /// </summary>
    private static void ApplyRunningDurations(List<FocusLogItem> focusLogs)
    {
        var idleSeconds = 0;
        // The idle total is 0 when `App.IdleDetector` is null or its call throws.
        try { idleSeconds = App.IdleDetector?.PeekAccumulatedSeconds() ?? 0; }
        catch { idleSeconds = 0; }

        foreach (var item in focusLogs)
        {
            if (item.IsRunning)
            {
                item.DisplayEndReason = "Running";
                item.DisplayDurationSec = Math.Max(0, (int)(DateTime.Now - item.Log.FocusStart).TotalSeconds - idleSeconds);
            }
            else
            {
                item.DisplayEndReason = item.Log.EndReason;
                item.DisplayDurationSec = item.Log.DurationSec;
            }
        }
    }

    // TreeView 항목 선택 (작업/카테고리)
    public void SelectAllTree()
    {
        // Clearing both ids and rebuilding the tree resets each node's `IsSelected` flag.
        _isAllTreeSelected = true;
        _selectedL1Id = null;
        _selectedL2Id = null;
        IsAllTreeSelected = true;
        RebuildFocusLogTree();
        ApplyFocusLogFilter();
    }

    public void SelectL1(Guid? l1Id)
    {
        // Clicking the L1 that is already selected toggles its expansion. Choosing any other L1
        // always expands it.
        var wasSelected = !_isAllTreeSelected && _selectedL1Id == l1Id && _selectedL2Id == null;
        _isAllTreeSelected = false;
        _selectedL1Id = l1Id;
        _selectedL2Id = null;
        IsAllTreeSelected = false;

        var key = l1Id ?? Guid.Empty;
        _l1Expanded[key] = wasSelected ? !(_l1Expanded.GetValueOrDefault(key, true)) : true;

        RebuildFocusLogTree();
        ApplyFocusLogFilter();
    }

    public void SelectL2(Guid? l2Id, Guid? l1Id)
    {
        _isAllTreeSelected = false;
        _selectedL1Id = l1Id;
        _selectedL2Id = l2Id;
        IsAllTreeSelected = false;
        // Selecting an L2 forces its parent L1 open so the selected node stays visible.
        _l1Expanded[l1Id ?? Guid.Empty] = true;
        RebuildFocusLogTree();
        ApplyFocusLogFilter();
    }

    // 트리 구성
    private void RebuildFocusLogTree()
    {
        // L1 nodes follow the order in which each L1 id first appears in `_allLogItems`, and L2
        // nodes do the same within their L1. Counts cover all fetched logs and ignore the search
        // and reason filters. L2 nodes are added only under expanded L1s.
        var items = new List<object>();

        // L1 그룹
        var l1Map = new List<(Guid? L1Id, string L1Title)>();
        var seenL1 = new HashSet<Guid?>();
        foreach (var f in _allLogItems)
            if (seenL1.Add(f.L1Id)) l1Map.Add((f.L1Id, f.L1Title));

        foreach (var (l1Id, l1Title) in l1Map)
        {
            var l1Logs = _allLogItems.Where(i => i.L1Id == l1Id).ToList();
            var isExpanded = _l1Expanded.GetValueOrDefault(l1Id ?? Guid.Empty, true);
            var isSelected = !_isAllTreeSelected && _selectedL1Id == l1Id && _selectedL2Id == null;

            items.Add(new FocusLogTreeL1Item
            {
                Label      = l1Title,
                Count      = l1Logs.Count,
                L1Id       = l1Id,
                IsSelected = isSelected,
                IsExpanded = isExpanded,
            });

            if (isExpanded)
            {
                var seenL2 = new HashSet<Guid?>();
                foreach (var f in l1Logs)
                {
                    if (!seenL2.Add(f.L2Id)) continue;
                    items.Add(new FocusLogTreeL2Item
                    {
                        Label      = f.L2Title,
                        Count      = l1Logs.Count(x => x.L2Id == f.L2Id),
                        L2Id       = f.L2Id,
                        L1Id       = l1Id,
                        IsSelected = !_isAllTreeSelected && _selectedL1Id == l1Id && _selectedL2Id == f.L2Id,
                    });
                }
            }
        }

        TreeItems = items;
        OnPropertyChanged(nameof(TreeItems));
    }

    // 검색 + 이유 필터 적용
    private void ApplyFocusLogFilter()
    {
        // Applies the tree selection, then the reason, then a trimmed, case-insensitive search
        // over task, L1 and L2 titles. The reason test uses the stored `EndReason`, not
        // `DisplayEndReason`.
        IEnumerable<FocusLogItem> filtered = _allLogItems;

        if (!_isAllTreeSelected)
            filtered = _selectedL2Id != null
                ? filtered.Where(i => i.L2Id == _selectedL2Id)
                : filtered.Where(i => i.L1Id == _selectedL1Id);

        if (!string.IsNullOrWhiteSpace(_selectedReason))
            filtered = filtered.Where(i => i.Log.EndReason == _selectedReason);

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var q = _searchText.Trim();
            filtered = filtered.Where(i =>
                i.TaskTitle.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                i.L1Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                i.L2Title.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        var items = filtered.ToList();
        UpdateFocusLogSummary(items);

        // Category grouping applies only when no L2 is selected. With an L2 selected, the "by
        // category" mode groups by task instead.
        bool groupByCategory = GroupMode == FocusLogGroupMode.ByCategory && _selectedL2Id == null;
        bool groupByTask     = GroupMode == FocusLogGroupMode.ByTask
                            || (GroupMode == FocusLogGroupMode.ByCategory && _selectedL2Id != null);

        var logItems = groupByCategory ? BuildGroupedByCategory(items)
                     : groupByTask     ? BuildGroupedByTask(items)
                     : BuildSessionList(items);

        LogItems = logItems;
        OnPropertyChanged(nameof(LogItems));
        OnPropertyChanged(nameof(IsLogEmpty));
        OnPropertyChanged(nameof(IsLogNotEmpty));

        // Each mode gets its own footer: a count of categories, a count of tasks with total and
        // running figures, or a count of sessions.
        _focusLogFooterText = groupByCategory ? $"{logItems.Count}개 카테고리"
            : groupByTask ? $"{logItems.Count}개 작업 · 총 {FormatStatsDuration(_focusLogTotalSec)} · 진행 중 {_focusLogRunningCount}개"
            : items.Count == 0 ? "세션 없음"
            : $"{items.Count}개 세션";
        OnPropertyChanged(nameof(FooterText));
    }

    private void UpdateFocusLogSummary(List<FocusLogItem> items)
    {
        // Running sessions contribute the elapsed time computed at load. A null display duration
        // counts as 0. Tasks are counted by distinct `TaskId`.
        _focusLogTotalSec     = items.Sum(i => i.DisplayDurationSec ?? 0);
        _focusLogRunningCount = items.Count(i => i.IsRunning);

        int taskCount    = items.Select(i => i.Log.TaskId).Distinct().Count();
        int sessionCount = items.Count;
        FocusLogSummaryText = $"총 {FormatStatsDuration(_focusLogTotalSec)} · 작업 {taskCount}개 · 세션 {sessionCount}회";
        RunningSummaryText  = _focusLogRunningCount > 0
            ? "진행 중 " + FormatStatsDuration(items.Where(i => i.IsRunning).Sum(i => i.DisplayDurationSec ?? 0))
            : "";

        OnPropertyChanged(nameof(FocusLogSummaryText));
        OnPropertyChanged(nameof(RunningSummaryText));
        OnPropertyChanged(nameof(HasRunningLog));
        OnPropertyChanged(nameof(FocusLogEmptyText));
    }

    // ── ListView builders ──

    private static List<object> BuildSessionList(List<FocusLogItem> items)
    {
        // A date header is added whenever an item's label differs from the previous one. Items are
        // not sorted here, so out-of-order input can repeat a header.
        var result = new List<object>();
        string? lastDateLabel = null;

        foreach (var item in items)
        {
            var dateLabel = GetDateLabel(item.Log.FocusStart);
            if (dateLabel != lastDateLabel)
            {
                result.Add(new FocusLogGroupHeader(dateLabel));
                lastDateLabel = dateLabel;
            }
            result.Add(new FocusLogRowItem(item));
        }

        return result;
    }

    private static List<object> BuildGroupedByTask(List<FocusLogItem> items)
    {
        var result = new List<object>();

        // Groups by `TaskId`, sorted by total seconds, largest first. Titles come from the group's
        // first item, and `LastStart` shows only the time of the latest start.
        foreach (var g in items.GroupBy(i => i.Log.TaskId).OrderByDescending(g => g.Sum(i => i.DisplayDurationSec ?? 0)))
        {
            result.Add(new FocusLogGroupedTaskItem
            {
                TaskTitle = g.First().TaskTitle,
                L1Title   = g.First().L1Title,
                L2Title   = g.First().L2Title,
                TotalSec  = g.Sum(i => i.DisplayDurationSec ?? 0),
                SessionCount = g.Count(),
                LastStart = g.Max(i => i.Log.FocusStart).ToString("HH:mm"),
                IsRunning = g.Any(i => i.IsRunning),
            });
        }

        return result;
    }

    private static List<object> BuildGroupedByCategory(List<FocusLogItem> items)
    {
        var result = new List<object>();

        // Groups by the (L1 id, L2 id) pair, sorted by total seconds, largest first. Each row
        // counts distinct tasks and sessions.
        foreach (var g in items
            .GroupBy(i => new { i.L1Id, i.L2Id })
            .OrderByDescending(g => g.Sum(i => i.DisplayDurationSec ?? 0)))
        {
            result.Add(new FocusLogGroupedCategoryItem
            {
                L1Id      = g.Key.L1Id,
                L2Id      = g.Key.L2Id,
                L1Title   = g.First().L1Title,
                L2Title   = g.First().L2Title,
                TotalSec  = g.Sum(i => i.DisplayDurationSec ?? 0),
                TaskCount = g.Select(i => i.Log.TaskId).Distinct().Count(),
                SessionCount = g.Count(),
            });
        }

        return result;
    }

    // ── 유틸 ──

    private static string GetDateLabel(DateTime dt)
    {
        // Compares calendar days only. Zero and one get word labels, and everything else, future
        // dates included, uses the month/day/weekday format in the current culture.
        var diff = (DateTime.Today - dt.Date).Days;
        return diff == 0 ? "오늘"
             : diff == 1 ? "어제"
             : dt.ToString("M월 d일 (ddd)");
    }
}
