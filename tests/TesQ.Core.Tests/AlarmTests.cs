using TesQ.Core.Engines;
using TesQ.Core.Entities;

namespace TesQ.Core.Tests;

public class AlarmTests : CoreTestBase
{
    /// <summary>
    /// Rows without their own now are measured from this base, 22:00.
    /// </summary>
    private static readonly DateTime Base = new(2024, 3, 10, 22, 0, 0);

    [Fact]
    public void ParsedInput_SetGetDelete_RoundTrips()
    {
        var task = Add("call");
        var when = NaturalTimeParser.Parse("내일 오후 7시 30분", Base)!.Value;
        Queue.SetAlarm(task.Id, when);

        var alarm = Queue.GetAlarm(task.Id)!;
        Assert.Equal(new DateTime(2024, 3, 11, 19, 30, 0), alarm.AlarmTime);
        Assert.False(alarm.IsTriggered);

        Queue.DeleteAlarm(task.Id);
        Assert.Null(Queue.GetAlarm(task.Id));
    }

    /// <summary>
    /// Offsets add exactly to the base: "1h30m" gives 2024-03-10 23:30. Unit letters may be upper
    /// case.
    /// </summary>
    [Theory]
    [InlineData("1시간 30분 후", 90)]
    [InlineData("2시간 후", 120)]
    [InlineData("30분 후", 30)]
    [InlineData("1h30m", 90)]
    [InlineData("2H", 120)]
    [InlineData("45m", 45)]
    public void Relative_AddsToBaseTime(string input, int minutes)
    {
        Assert.Equal(Base.AddMinutes(minutes), NaturalTimeParser.Parse(input, Base));
    }

    /// <summary>
    /// 12 AM maps to hour 0 (00:05), 12 PM to noon, and a bare hour is taken as written (7 gives
    /// 07:00).
    /// </summary>
    [Theory]
    [InlineData("내일 오후 7시", "2024-03-11 19:00")]
    [InlineData("모레 오전 12시 5분", "2024-03-12 00:05")]
    [InlineData("내일 오후 12시", "2024-03-11 12:00")]
    [InlineData("내일 7시", "2024-03-11 07:00")]
    [InlineData("모레 15:00", "2024-03-12 15:00")]
    public void TomorrowAndDayAfter_UseCalendarDayAndClock(string input, string expected)
    {
        Assert.Equal(DateTime.Parse(expected), NaturalTimeParser.Parse(input, Base));
    }

    /// <summary>
    /// A lunar date already past in this solar year moves to the next year: 8/15 seen on 2024-10-01
    /// gives 2025-10-06. In 2023 lunar 2/1 and 3/1 are 59 days apart, so the leap month between
    /// them is skipped.
    /// </summary>
    [Theory]
    [InlineData("음력 8월15일 오후 7시", "2024-03-01 00:00", "2024-09-17 19:00")]
    [InlineData("음력 8월 15일 19:00", "2024-10-01 00:00", "2025-10-06 19:00")]
    [InlineData("음력 2월 1일 9시", "2023-01-01 00:00", "2023-02-20 09:00")]
    [InlineData("음력 3월 1일 9시", "2023-01-01 00:00", "2023-04-20 09:00")]
    [InlineData("음력 12월 20일 9시", "2025-01-10 00:00", "2025-01-19 09:00")]
    public void Lunar_ConvertsToSolarAndRollsToNextYear(string input, string now, string expected)
    {
        Assert.Equal(DateTime.Parse(expected), NaturalTimeParser.Parse(input, DateTime.Parse(now)));
    }

    /// <summary>
    /// The Korean month-day form rolls to next year when the date is not after now, even when it
    /// equals now. 2/29 rolls to the next year that has it. The slash and ISO forms stay put even
    /// when past.
    /// </summary>
    [Theory]
    [InlineData("11월 8일 오후 7시", "2024-03-10 09:00", "2024-11-08 19:00")]
    [InlineData("3월 10일 9시", "2024-03-10 09:00", "2025-03-10 09:00")]
    [InlineData("2월 29일 10:00", "2023-03-01 00:00", "2024-02-29 10:00")]
    [InlineData("11/8 15:30", "2024-12-01 00:00", "2024-11-08 15:30")]
    [InlineData("2024-05-06 07:08", "2030-01-01 00:00", "2024-05-06 07:08")]
    public void MonthDay_RollsForwardOnlyInKoreanForm(string input, string now, string expected)
    {
        Assert.Equal(DateTime.Parse(expected), NaturalTimeParser.Parse(input, DateTime.Parse(now)));
    }

    /// <summary>
    /// Day 31 seen on 2024-01-31 12:00 skips February, which has no 31st, and gives March 31.
    /// </summary>
    [Theory]
    [InlineData("15일 오후 3시", "2024-03-10 09:00", "2024-03-15 15:00")]
    [InlineData("15일 9시", "2024-12-20 09:00", "2025-01-15 09:00")]
    [InlineData("31일 10:00", "2024-01-31 12:00", "2024-03-31 10:00")]
    public void DayOnly_TakesNearestFutureMonthHavingThatDay(string input, string now, string expected)
    {
        Assert.Equal(DateTime.Parse(expected), NaturalTimeParser.Parse(input, DateTime.Parse(now)));
    }

    /// <summary>
    /// 07:30 at a 22:00 base stays today instead of moving to tomorrow.
    /// </summary>
    [Theory]
    [InlineData("오후 7시 30분", 19, 30)]
    [InlineData("8시 15분", 8, 15)]
    [InlineData("7:30", 7, 30)]
    public void Standalone_IsTodayEvenWhenPast(string input, int hour, int minute)
    {
        Assert.Equal(Base.Date.AddHours(hour).AddMinutes(minute), NaturalTimeParser.Parse(input, Base));
    }

    /// <summary>
    /// Impossible values (PM with hour 13, February 30, day 32, lunar month 13) give null rather
    /// than being clamped or carried over.
    /// </summary>
    [Theory]
    [InlineData("   ")]
    [InlineData("다음주 화요일")]
    [InlineData("오후 13시")]
    [InlineData("2월 30일 9시")]
    [InlineData("32일 9시")]
    [InlineData("음력 13월 1일 9시")]
    public void BlankUnknownOrImpossible_IsNull(string input)
    {
        Assert.Null(NaturalTimeParser.Parse(input, Base));
    }

    [Fact]
    public void SetAlarm_OnFiredAlarm_ReplacesTimeAndRearms()
    {
        // SetAlarm on a fired alarm updates that alarm. One row remains, with the new time and
        // IsTriggered cleared.
        var task = Add("t");
        Queue.SetAlarm(task.Id, DateTime.Now.AddMinutes(-1));
        Queue.MarkAlarmTriggered(Queue.GetAlarm(task.Id)!.Id);
        Assert.True(Queue.GetAlarm(task.Id)!.IsTriggered);

        var later = DateTime.Now.AddHours(1);
        Queue.SetAlarm(task.Id, later);

        var all = Queue.GetAllAlarms();
        Assert.Single(all);
        Assert.Equal(later, all[0].Alarm.AlarmTime);
        Assert.False(all[0].Alarm.IsTriggered);
    }

    [Fact]
    public void PendingAndAllAlarms_FilterAndOrder()
    {
        // Pending means not fired and due by now, earliest first. The full list puts fired alarms
        // last, even when their time is the earliest.
        var now = DateTime.Now;
        var late = Add("late"); var early = Add("early"); var future = Add("future"); var fired = Add("fired");
        Queue.SetAlarm(late.Id, now.AddMinutes(-5));
        Queue.SetAlarm(early.Id, now.AddMinutes(-30));
        Queue.SetAlarm(future.Id, now.AddHours(1));
        Queue.SetAlarm(fired.Id, now.AddHours(-2));
        Queue.MarkAlarmTriggered(Queue.GetAlarm(fired.Id)!.Id);

        Assert.Equal(new[] { "early", "late" }, Queue.GetPendingAlarms().Select(p => p.Title));
        Assert.Equal(new[] { "early", "late", "future", "fired" }, Queue.GetAllAlarms().Select(p => p.Title));

        Queue.MarkAlarmTriggered(Queue.GetAlarm(early.Id)!.Id);
        Assert.Equal(new[] { "late" }, Queue.GetPendingAlarms().Select(p => p.Title));
    }
}
