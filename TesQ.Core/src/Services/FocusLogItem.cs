/*
 * Carries one focus-log row for a daily summary, plus its task title, run state and the ids and
 * titles of its L1 and L2 ancestors, with titles defaulting to TaskDefaults tags.
 */
using System;
using TesQ.Core.Constants;
using TesQ.Core.Entities;

namespace TesQ.Core.Services;

/// <summary>하루 요약용 포커스 로그 행 — 구조적 출처 정보 포함</summary>
public class FocusLogItem
{
    public TaskFocusLog Log { get; set; }
    public Guid? L1Id { get; set; }
    public Guid? L2Id { get; set; }
    public string TaskTitle { get; set; } = "";
    public string L1Title { get; set; } = TaskDefaults.DefaultL1Tag;
    public string L2Title { get; set; } = TaskDefaults.DefaultL2Tag;
    public bool IsRunning { get; set; }
    public int? DisplayDurationSec { get; set; }
    public string? DisplayEndReason { get; set; }
}
