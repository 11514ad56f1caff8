using System;
using TesQ.Core.Constants;
using TesQ.Core.Entities;

namespace TesQ.Core.Services;

/// <summary>날짜별 작업 조회 결과 — 구조적 출처 정보 포함</summary>
public class TaskNodeWithContext
{
    /// <summary>
    /// Non-nullable but never initialised, so it is null until it is assigned.
    /// </summary>
    public TaskNode Task { get; set; }
    public Guid? L1Id { get; set; }
    public Guid? L2Id { get; set; }
    /// <summary>
    /// Placeholder titles used when no source project or category is set.
    /// </summary>
    public string L1Title { get; set; } = TaskDefaults.DefaultL1Tag;
    public string L2Title { get; set; } = TaskDefaults.DefaultL2Tag;
}
