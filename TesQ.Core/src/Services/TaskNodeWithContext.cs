using System;
using TesQ.Core.Entities;

namespace TesQ.Core.Services;

/// <summary>날짜별 작업 조회 결과 — 구조적 출처 정보 포함</summary>
public class TaskNodeWithContext
{
    /// <summary>
    /// Non-nullable but never initialised, so it is null until it is assigned.
    /// </summary>
    public TaskNode Task { get; set; }
    public System.Guid? L1Id { get; set; }
    public System.Guid? L2Id { get; set; }
    /// <summary>
    /// Placeholder titles used when no source project or category is set.
    /// </summary>
    public string L1Title { get; set; } = "#Inbox";
    public string L2Title { get; set; } = "#General";
}
