/*
 * Turns a short Korean or abbreviated time phrase into a DateTime by trying anchored regular
 * expressions in a fixed order; the first match wins. Input that matches nothing, or whose numbers
 * make no valid moment, gives null. Relative forms count from baseTime, or from the clock when it
 * is omitted. The Resolve helpers push explicit month-day, lunar and day-of-month forms forward to
 * their next occurrence after baseTime. TryBuildDate is the single place where hour, minute and
 * calendar validity are checked.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TesQ.Core.Engines;

/// <summary>
/// 자연어 시간 파서.
/// 인지부하 원칙: 사용자가 알람 시간을 입력할 때 날짜 포맷을 암기하는 부담을 줄인다.
/// "내일 오후 7시", "30분 후", "음력 8월15일", "11/8" 등을 해석한다.
/// </summary>
public static class NaturalTimeParser
{
    /// <summary>
    /// A single shared calendar serves the supported-range checks and lunar-to-solar conversion.
    /// </summary>
    private static readonly KoreanLunisolarCalendar _lunarCal = new();

    /// <summary>
    /// 자연어 시간 문자열을 DateTime으로 변환.
    /// "내일 오후 7시" → 내일 19:00
    /// "30분 후" → 현재 + 30분
    /// "음력 8월15일" → 올해/내년 양력 해당일
    /// "11/8 15:30" → 올해 11월 8일 15:30
    /// "8시 15분" → 오늘 08:15
    /// </summary>
    public static DateTime? Parse(string input, DateTime? baseTime = null)
    {
        // Null, empty and whitespace-only input all give null.
        if (string.IsNullOrWhiteSpace(input)) return null;

        var text = input.Trim();
        // Every relative offset and roll-forward in one call uses this single value, so passing
        // baseTime makes the result repeatable.
        var now = baseTime ?? DateTime.Now;

        // 1. 명시적 날짜: yyyy-MM-dd HH:mm
        if (DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var explicitDt))
            return explicitDt;

        // 1-5. 월/일 + 시각: "11/8 15:30"
        var matchSlashDate = Regex.Match(text, @"^(\d{1,2})/(\d{1,2})\s+(\d{1,2}):(\d{2})$");
        // The year is always the base year with no roll-forward, so a month/day that already
        // passed gives a moment before baseTime.
        if (matchSlashDate.Success)
        {
            // Groups are limited to two digits, so int.Parse cannot overflow here; a month such as
            // 13 is turned into null by TryBuildDate.
            int month = int.Parse(matchSlashDate.Groups[1].Value);
            int day = int.Parse(matchSlashDate.Groups[2].Value);
            int hour = int.Parse(matchSlashDate.Groups[3].Value);
            int minute = int.Parse(matchSlashDate.Groups[4].Value);
            return TryBuildDate(now.Year, month, day, hour, minute);
        }

        // 2. 경과: "30분 후", "2시간 후", "1시간 30분 후"
        var matchDuration = Regex.Match(text, @"^(\d+)\s*시간\s*(\d+)\s*분\s*후$");
        // Example: "1시간 30분 후" adds 1 hour, then 30 minutes, to now.
        if (matchDuration.Success)
            return TryAddDuration(now, matchDuration.Groups[1].Value, matchDuration.Groups[2].Value);

        var matchHoursOnly = Regex.Match(text, @"^(\d+)\s*시간\s*후$");
        if (matchHoursOnly.Success)
            return TryAddDuration(now, matchHoursOnly.Groups[1].Value, "0");

        // Digit runs are unbounded here; an overflow is turned into null inside TryAddDuration.
        var matchMinutesOnly = Regex.Match(text, @"^(\d+)\s*분\s*후$");
        if (matchMinutesOnly.Success)
            return TryAddDuration(now, "0", matchMinutesOnly.Groups[1].Value);

        // 3. 단축 경과: "30m", "2h", "1h30m"
        var matchShortDuration = Regex.Match(text, @"^(\d+)h\s*(\d+)m$", RegexOptions.IgnoreCase);
        // The match ignores case, so "1H30M" works; whitespace is allowed only between the h and m
        // parts.
        if (matchShortDuration.Success)
            return TryAddDuration(now, matchShortDuration.Groups[1].Value, matchShortDuration.Groups[2].Value);

        var matchShortHours = Regex.Match(text, @"^(\d+)h$", RegexOptions.IgnoreCase);
        if (matchShortHours.Success)
            return TryAddDuration(now, matchShortHours.Groups[1].Value, "0");

        var matchShortMinutes = Regex.Match(text, @"^(\d+)m$", RegexOptions.IgnoreCase);
        if (matchShortMinutes.Success)
            return TryAddDuration(now, "0", matchShortMinutes.Groups[1].Value);

        // 4. 절대 + 자연어: "내일 오후 7시", "내일 7:30", "모레 오전 9시"
        var matchRelativeAmPm = Regex.Match(text, @"^(내일|모레)\s+(오전|오후)\s*(\d{1,2})시(\s*(\d{1,2})분)?$");
        // Group 4 is the optional wrapper that includes the spaces, so the minute comes from group
        // 5. The hour is not checked against 1–12: "오후 13시" becomes 25, and TryBuildDate rejects
        // it.
        if (matchRelativeAmPm.Success)
        {
            // The offset counts from midnight of the base day, so the base time of day has no
            // effect: "내일" is +1 day, anything else matched is "모레" (+2).
            int offsetDays = matchRelativeAmPm.Groups[1].Value == "내일" ? 1 : 2;
            int hour24 = To24Hour(matchRelativeAmPm.Groups[2].Value, int.Parse(matchRelativeAmPm.Groups[3].Value));
            int minute = matchRelativeAmPm.Groups[5].Success ? int.Parse(matchRelativeAmPm.Groups[5].Value) : 0;
            var targetDate = now.Date.AddDays(offsetDays);
            return TryBuildDate(targetDate.Year, targetDate.Month, targetDate.Day, hour24, minute);
        }

        // Without 오전/오후 the hour is taken as a 24-hour value, so "내일 7시" is 07:00.
        var matchRelativeHourOnly = Regex.Match(text, @"^(내일|모레)\s+(\d{1,2})시(\s*(\d{1,2})분)?$");
        if (matchRelativeHourOnly.Success)
        {
            int offsetDays = matchRelativeHourOnly.Groups[1].Value == "내일" ? 1 : 2;
            int hour = int.Parse(matchRelativeHourOnly.Groups[2].Value);
            int minute = matchRelativeHourOnly.Groups[4].Success ? int.Parse(matchRelativeHourOnly.Groups[4].Value) : 0;
            var targetDate = now.Date.AddDays(offsetDays);
            return TryBuildDate(targetDate.Year, targetDate.Month, targetDate.Day, hour, minute);
        }

        // "내일 7:30", "모레 15:00"
        var relativeMatch = Regex.Match(text, @"^(내일|모레)\s+(\d{1,2}):(\d{2})$");
        if (relativeMatch.Success)
        {
            int offsetDays = relativeMatch.Groups[1].Value == "내일" ? 1 : 2;
            int hour = int.Parse(relativeMatch.Groups[2].Value);
            int minute = int.Parse(relativeMatch.Groups[3].Value);
            var targetDate = now.Date.AddDays(offsetDays);
            return TryBuildDate(targetDate.Year, targetDate.Month, targetDate.Day, hour, minute);
        }

        // 5. 명시 음력 + 스마트 보정: "음력 8월15일 오후 7시"
        var lunarAmPmMatch = Regex.Match(text, @"^음력\s*(\d{1,2})월\s*(\d{1,2})일\s+(오전|오후)\s*(\d{1,2})시(\s*(\d{1,2})분)?$");
        // Each lunar form hands off to ResolveSmartLunar, which picks the next occurrence after
        // baseTime.
        if (lunarAmPmMatch.Success)
        {
            int lm = int.Parse(lunarAmPmMatch.Groups[1].Value);
            int ld = int.Parse(lunarAmPmMatch.Groups[2].Value);
            int hour = To24Hour(lunarAmPmMatch.Groups[3].Value, int.Parse(lunarAmPmMatch.Groups[4].Value));
            int minute = lunarAmPmMatch.Groups[6].Success ? int.Parse(lunarAmPmMatch.Groups[6].Value) : 0;
            return ResolveSmartLunar(lm, ld, hour, minute, now);
        }

        var lunarHourOnlyMatch = Regex.Match(text, @"^음력\s*(\d{1,2})월\s*(\d{1,2})일\s+(\d{1,2})시(\s*(\d{1,2})분)?$");
        if (lunarHourOnlyMatch.Success)
        {
            int lm = int.Parse(lunarHourOnlyMatch.Groups[1].Value);
            int ld = int.Parse(lunarHourOnlyMatch.Groups[2].Value);
            int hour = int.Parse(lunarHourOnlyMatch.Groups[3].Value);
            int minute = lunarHourOnlyMatch.Groups[5].Success ? int.Parse(lunarHourOnlyMatch.Groups[5].Value) : 0;
            return ResolveSmartLunar(lm, ld, hour, minute, now);
        }

        var lunarTimeMatch = Regex.Match(text, @"^음력\s*(\d{1,2})월\s*(\d{1,2})일\s+(\d{1,2}):(\d{2})$");
        if (lunarTimeMatch.Success)
        {
            int lm = int.Parse(lunarTimeMatch.Groups[1].Value);
            int ld = int.Parse(lunarTimeMatch.Groups[2].Value);
            int hour = int.Parse(lunarTimeMatch.Groups[3].Value);
            int minute = int.Parse(lunarTimeMatch.Groups[4].Value);
            return ResolveSmartLunar(lm, ld, hour, minute, now);
        }

        // 6. 명시 양력 + 스마트 보정: "11월 8일 오후 7시", "8월 15일 7:30"
        var monthDayAmPmMatch = Regex.Match(text, @"^(\d{1,2})월\s*(\d{1,2})일\s+(오전|오후)\s*(\d{1,2})시(\s*(\d{1,2})분)?$");
        // The month-day forms move to next year when this year's moment is not strictly after
        // baseTime.
        if (monthDayAmPmMatch.Success)
        {
            int m = int.Parse(monthDayAmPmMatch.Groups[1].Value);
            int d = int.Parse(monthDayAmPmMatch.Groups[2].Value);
            int hour = To24Hour(monthDayAmPmMatch.Groups[3].Value, int.Parse(monthDayAmPmMatch.Groups[4].Value));
            int minute = monthDayAmPmMatch.Groups[6].Success ? int.Parse(monthDayAmPmMatch.Groups[6].Value) : 0;
            return ResolveSmartMonthDay(m, d, hour, minute, now);
        }

        var monthDayHourOnlyMatch = Regex.Match(text, @"^(\d{1,2})월\s*(\d{1,2})일\s+(\d{1,2})시(\s*(\d{1,2})분)?$");
        if (monthDayHourOnlyMatch.Success)
        {
            int m = int.Parse(monthDayHourOnlyMatch.Groups[1].Value);
            int d = int.Parse(monthDayHourOnlyMatch.Groups[2].Value);
            int hour = int.Parse(monthDayHourOnlyMatch.Groups[3].Value);
            int minute = monthDayHourOnlyMatch.Groups[5].Success ? int.Parse(monthDayHourOnlyMatch.Groups[5].Value) : 0;
            return ResolveSmartMonthDay(m, d, hour, minute, now);
        }

        var monthDayTimeMatch = Regex.Match(text, @"^(\d{1,2})월\s*(\d{1,2})일\s+(\d{1,2}):(\d{2})$");
        if (monthDayTimeMatch.Success)
        {
            int m = int.Parse(monthDayTimeMatch.Groups[1].Value);
            int d = int.Parse(monthDayTimeMatch.Groups[2].Value);
            int hour = int.Parse(monthDayTimeMatch.Groups[3].Value);
            int minute = int.Parse(monthDayTimeMatch.Groups[4].Value);
            return ResolveSmartMonthDay(m, d, hour, minute, now);
        }

        // 6-5. 명시 일자 + 스마트 보정: "15일 오후 3시", "15일 15:30"
        var dayAmPmMatch = Regex.Match(text, @"^(\d{1,2})일\s+(오전|오후)\s*(\d{1,2})시(\s*(\d{1,2})분)?$");
        // The day-only forms search this month and then the following two months, through
        // ResolveSmartDay.
        if (dayAmPmMatch.Success)
        {
            int day = int.Parse(dayAmPmMatch.Groups[1].Value);
            int hour = To24Hour(dayAmPmMatch.Groups[2].Value, int.Parse(dayAmPmMatch.Groups[3].Value));
            int minute = dayAmPmMatch.Groups[5].Success ? int.Parse(dayAmPmMatch.Groups[5].Value) : 0;
            return ResolveSmartDay(day, hour, minute, now);
        }

        var dayHourOnlyMatch = Regex.Match(text, @"^(\d{1,2})일\s+(\d{1,2})시(\s*(\d{1,2})분)?$");
        if (dayHourOnlyMatch.Success)
        {
            int day = int.Parse(dayHourOnlyMatch.Groups[1].Value);
            int hour = int.Parse(dayHourOnlyMatch.Groups[2].Value);
            int minute = dayHourOnlyMatch.Groups[4].Success ? int.Parse(dayHourOnlyMatch.Groups[4].Value) : 0;
            return ResolveSmartDay(day, hour, minute, now);
        }

        var dayTimeMatch = Regex.Match(text, @"^(\d{1,2})일\s+(\d{1,2}):(\d{2})$");
        if (dayTimeMatch.Success)
        {
            int day = int.Parse(dayTimeMatch.Groups[1].Value);
            int hour = int.Parse(dayTimeMatch.Groups[2].Value);
            int minute = int.Parse(dayTimeMatch.Groups[3].Value);
            return ResolveSmartDay(day, hour, minute, now);
        }

        // 7. 순수 단독 시간: "오후 7시", "오후 7시 30분", "8시 15분", "7:30"
        var standaloneAmPmMatch = Regex.Match(text, @"^(오전|오후)\s*(\d{1,2})시(\s*(\d{1,2})분)?$");
        // Time-only forms always use today's date, even when that time has already passed: "오후 7시"
        // at 20:00 gives 19:00 today.
        if (standaloneAmPmMatch.Success)
        {
            int hour = To24Hour(standaloneAmPmMatch.Groups[1].Value, int.Parse(standaloneAmPmMatch.Groups[2].Value));
            int minute = standaloneAmPmMatch.Groups[4].Success ? int.Parse(standaloneAmPmMatch.Groups[4].Value) : 0;
            return TryBuildDate(now.Year, now.Month, now.Day, hour, minute);
        }

        var standaloneHourMatch = Regex.Match(text, @"^(\d{1,2})시(\s*(\d{1,2})분)?$");
        if (standaloneHourMatch.Success)
        {
            int hour = int.Parse(standaloneHourMatch.Groups[1].Value);
            int minute = standaloneHourMatch.Groups[3].Success ? int.Parse(standaloneHourMatch.Groups[3].Value) : 0;
            return TryBuildDate(now.Year, now.Month, now.Day, hour, minute);
        }

        var standaloneTimeMatch = Regex.Match(text, @"^(\d{1,2}):(\d{2})$");
        if (standaloneTimeMatch.Success)
        {
            int hour = int.Parse(standaloneTimeMatch.Groups[1].Value);
            int minute = int.Parse(standaloneTimeMatch.Groups[2].Value);
            return TryBuildDate(now.Year, now.Month, now.Day, hour, minute);
        }

        // A bare word such as "내일" without a time, or any other shape, ends here.
        return null;
    }

    // ---- 헬퍼 메서드 ----

    /// <summary>오전/오후 + 시간을 24시간 형식으로 변환</summary>
    private static int To24Hour(string ampm, int hour)
    {
        // Examples: 오전 12 becomes 0, 오후 12 stays 12, 오후 7 becomes 19. Any text other than 오전 is
        // treated as 오후, but the patterns only pass those two words.
        if (ampm == "오전")
            return hour == 12 ? 0 : hour;
        return hour == 12 ? 12 : hour + 12;
    }

    /// <summary>now + 시간 + 분. int나 DateTime 범위를 넘는 값은 null.</summary>
    private static DateTime? TryAddDuration(DateTime now, string hours, string minutes)
    {
        // int.Parse throws OverflowException on over-long digit runs, and AddHours/AddMinutes
        // throw ArgumentOutOfRangeException past the DateTime range; both become null.
        try { return now.AddHours(int.Parse(hours)).AddMinutes(int.Parse(minutes)); }
        catch (Exception e) when (e is OverflowException or ArgumentOutOfRangeException) { return null; }
    }

    private static DateTime? TryBuildDate(int year, int month, int day, int hour, int minute)
    {
        try
        {
            // This explicit range check keeps hour 24 or minute 60 from slipping through. The
            // catch below turns invalid days, such as day 30 of month 2 or month 0, into null.
            if (hour < 0 || hour > 23 || minute < 0 || minute > 59) return null;
            return new DateTime(year, month, day, hour, minute, 0);
        }
        catch { return null; }
    }

    /// <summary>명시 양력 날짜가 baseTime 이전이면 내년으로 자동 보정</summary>
    private static DateTime? ResolveSmartMonthDay(int month, int day, int hour, int minute, DateTime baseTime)
    {
        // 1단계: 올해로 시도
        var dt = TryBuildDate(baseTime.Year, month, day, hour, minute);
        // The test is strictly after, so a moment equal to baseTime moves to next year. A day like
        // the 29th of month 2 that fails this year is simply tried again next year.
        if (dt.HasValue && dt.Value > baseTime) return dt;

        // 2단계: 내년으로 시도
        return TryBuildDate(baseTime.Year + 1, month, day, hour, minute);
    }

    /// <summary>음력 날짜를 해당 연도의 양력으로 변환. 실패 시 null</summary>
    private static DateTime? LunarToSolar(int year, int lunarMonth, int lunarDay)
    {
        try
        {
            // KoreanLunisolarCalendar는 지원 범위 내에서만 동작
            if (year < _lunarCal.MinSupportedDateTime.Year || year > _lunarCal.MaxSupportedDateTime.Year)
                return null;

            // A lunar year with a leap month has 13 months, and m runs over these calendar
            // indexes, not over lunar month numbers.
            int monthsInYear = _lunarCal.GetMonthsInYear(year);
            for (int m = 1; m <= monthsInYear; m++)
            {
                // Only the regular month of each number is matched; the leap copy is never chosen.
                if (_lunarCal.IsLeapMonth(year, m)) continue; // 윤달 제외
                // GetLeapMonth gives the index of the leap copy, which follows its regular month.
                // Indexes after it shift down by one: with a leap index of 5, index 6 is lunar
                // month 5.
                int leapMonth = _lunarCal.GetLeapMonth(year);
                int actualLunarMonth;
                if (leapMonth == 0)
                    actualLunarMonth = m;
                else if (m < leapMonth)
                    actualLunarMonth = m;
                else
                    actualLunarMonth = m - 1;

                if (actualLunarMonth != lunarMonth) continue;

                // A lunar month has 29 or 30 days; an out-of-range day fails at once, without
                // trying another month.
                int maxDay = _lunarCal.GetDaysInMonth(year, m);
                if (lunarDay < 1 || lunarDay > maxDay) return null;

                // The result is at midnight; the caller adds the hour and minute.
                return _lunarCal.ToDateTime(year, m, lunarDay, 0, 0, 0, 0);
            }

            // A month number with no match, such as 0 or 13, ends here.
            return null;
        }
        catch { return null; }
    }

    /// <summary>명시 음력 날짜 + 스마트 보정 (baseTime 이전이면 내년)</summary>
    private static DateTime? ResolveSmartLunar(int lunarMonth, int lunarDay, int hour, int minute, DateTime baseTime)
    {
        // 올해 시도 — 음력 연도 기준 (설 전의 1월은 아직 전년도 음력)
        int lunarYear = baseTime < _lunarCal.MinSupportedDateTime || baseTime > _lunarCal.MaxSupportedDateTime
            ? baseTime.Year : _lunarCal.GetYear(baseTime);
        // Outside the supported range the Gregorian year is used instead, and LunarToSolar then
        // returns null for it.
        var solar = LunarToSolar(lunarYear, lunarMonth, lunarDay);
        if (solar.HasValue)
        {
            // The solar date found is rebuilt with the requested hour and minute, and TryBuildDate
            // validates them.
            var dt = TryBuildDate(solar.Value.Year, solar.Value.Month, solar.Value.Day, hour, minute);
            if (dt.HasValue && dt.Value > baseTime) return dt;
        }

        // 내년 시도
        solar = LunarToSolar(lunarYear + 1, lunarMonth, lunarDay);
        // The next-year result is returned without checking it against baseTime.
        if (solar.HasValue)
            return TryBuildDate(solar.Value.Year, solar.Value.Month, solar.Value.Day, hour, minute);

        // For example, a lunar 30th falls here when that month has only 29 days in both years.
        return null;
    }

    /// <summary>일자(day)만 명시 → 가장 가까운 미래 날짜로 보정 (이번 달→차달→차차달, 12월 초과 시 넘김)</summary>
    private static DateTime? ResolveSmartDay(int day, int hour, int minute, DateTime baseTime)
    {
        // 1단계: 이번 달
        var dt = TryBuildDate(baseTime.Year, baseTime.Month, day, hour, minute);
        // This month's date is used only if it lies strictly after baseTime.
        if (dt.HasValue && dt.Value > baseTime) return dt;

        // 2단계: 다음 달 (최대 2개월 앞)
        for (int offset = 1; offset <= 2; offset++)
        {
            // AddMonths carries over the year, so a December base goes on to January and February
            // of the next year. Only the year and month are used.
            var nextMonth = baseTime.AddMonths(offset);
            dt = TryBuildDate(nextMonth.Year, nextMonth.Month, day, hour, minute);
            // Example: base on the 31st of month 1, after the requested time, asking for day 31:
            // month 2 fails, so day 31 of month 3 is returned.
            if (dt.HasValue) return dt;
        }

        // Days above 31, or days that fit none of the three months tried, give null.
        return null;
    }
}
