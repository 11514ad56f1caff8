using System;
using System.Collections.Generic;
using TesQ.Core.Entities;

namespace TesQ.Core.Services;

/// <summary>
/// Queue, focus, alarm, checklist and attachment operations over the task tree of L1 projects, L2
/// categories and L3 actions.
/// </summary>
public interface IQueueService
{
    /// <summary>
    /// 태스크의 Status나 부모가 바뀌어 큐 트리 구조가 변해서 UI 갱신이 필요할 때 발생.
    /// (단순 Tier 변경은 다른 이벤트 사용)
    /// </summary>
    event EventHandler QueueStateChanged;
    /// <summary>
    /// Argument is the id of the task whose checklist changed.
    /// </summary>
    event EventHandler<Guid> ChecklistChanged;

    // --- 유지보수 ---
    void NormalizeSequences();
    /// <summary>
    /// agingDays is the number of days used when aging task tiers.
    /// </summary>
    void ApplyTierAging(int agingDays);

    // --- 조회 ---
    List<TaskNode> GetActiveQueue();
    List<TaskNodeWithContext> GetActiveQueueWithContext();
    List<TaskNodeWithContext> GetAllActiveQueueWithContext();
    TaskNode GetTopTask();
    /// <summary>
    /// A null filter applies no status restriction.
    /// </summary>
    List<TaskNodeWithContext> GetHistoryQueue(string statusFilter = null);

    /// <summary>L1(프로젝트) 태스크 중 Active 상태인 항목만 반환합니다.</summary>
    List<TaskNode> GetL1List();
    /// <summary>L2(카테고리) 태스크 중 Active 상태인 항목만 반환합니다.</summary>
    List<TaskNode> GetL2List();
    /// <summary>IN-PROGRESS 대상이 될 수 있는 L3 행동 항목(L1·L2가 모두 Active)만 반환합니다.</summary>
    List<TaskNode> GetL3Queue();
    List<string> GetL1Titles();
    List<string> GetL2Titles(string l1Title);
    /// <summary>DONE 탭의 L1 제목 목록 (L1=Done이고 하위 L3가 있는 것만)</summary>
    List<string> GetDoneL1Titles();
    /// <summary>DONE 탭에서 특정 L1 하위의 L2 제목 목록 (L2·L3가 모두 Done 상태인 것만)</summary>
    List<string> GetDoneL2Titles(string l1Title);

    // --- L1 포커스 ---
    Guid? GetFocusedL1Id();
    void SetFocusedL1Id(Guid l1Id);
    /// <summary>
    /// Returns a title string for the newly focused L1.
    /// </summary>
    string AdvanceFocus();
    void EnsureFocus();

    // --- L2 포커스 (L1 컨텍스트 내) ---
    Guid? GetFocusedL2Id();
    void SetFocusedL2Id(Guid l2Id);
    /// <summary>
    /// Works only within the currently focused L1.
    /// </summary>
    string AdvanceFocusL2();
    void EnsureFocusL2();

    (string l1Title, string l2Title) GetFocusedTitles();

    // --- 추가 / 수정 ---
    void AddTask(string rawInput);
    void UpdateTaskTitle(Guid taskId, string newTitle);
    void CompleteTask(Guid taskId);
    void KillTask(Guid taskId);
    /// <summary>지정된 L2 하위 L3를 모두 Done 처리하고 L2/L1까지 순차 종결 처리합니다.</summary>
    void CompleteCurrentCategory(Guid l2Id);
    /// <summary>지정된 L1의 followgraph를 역순으로 순차 종결 처리합니다.</summary>
    void CompleteCurrentProject(Guid l1Id);
    void RestoreTask(Guid taskId);
    void DeferTask(Guid taskId);
    void SetTaskTier(Guid taskId, int tier);

    // --- 집중 로그 ---
    void StartFocusSession(Guid taskId);
    /// <summary>
    /// idleSeconds defaults to 0 when no idle time is reported.
    /// </summary>
    void EndCurrentFocusSession(string reason, int idleSeconds = 0);
    /// <summary>
    /// includeOpenSession controls whether a session without an end time is returned.
    /// </summary>
    List<FocusLogItem> GetFocusLogsWithContext(DateTime from, DateTime to, bool includeOpenSession = false);

    // --- 알림 ---
    TaskAlarm GetAlarm(Guid taskId);
    void SetAlarm(Guid taskId, DateTime alarmTime);
    void DeleteAlarm(Guid taskId);
    /// <summary>AlarmTime &lt;= now AND IsTriggered = 0 인 알림 목록.
    /// Tuple: (알림, 태스크 제목).</summary>
    List<(TaskAlarm Alarm, string Title)> GetPendingAlarms();
    /// <summary>Alarm 관리 프리셋/목록 갱신용.
    /// AlarmTime ASC 정렬 — 트리거된 항목은 Title에 "(기복됨)" suffix.
    /// Tuple: (알림, 태스크 제목).</summary>
    List<(TaskAlarm Alarm, string Title)> GetAllAlarms();
    void MarkAlarmTriggered(Guid alarmId);

    // --- 체크리스트 ---
    List<ChecklistItem> GetChecklist(Guid taskId);
    ChecklistItem AddChecklistItem(Guid taskId, string text);
    void ToggleChecklistItem(Guid itemId);
    void DeleteChecklistItem(Guid itemId);
    void UpdateChecklistItemText(Guid itemId, string text);
    /// <summary>
    /// orderedIds gives the new checklist order for the task.
    /// </summary>
    void ReorderChecklist(Guid taskId, IReadOnlyList<Guid> orderedIds);
    void ApplyChecklistTemplate(Guid taskId, Guid templateId);
    void ClearChecklist(Guid taskId);

    // --- 리소스 ---
    List<TaskDetail> GetAttachments(Guid taskId);

    /// <summary>주어진 태스크 ID 집합 중 TaskDetail(Memo/Link/Image/File) 이 하나라도 존재하는 ID만 반환.</summary>
    HashSet<Guid> GetTaskIdsWithDetails(IEnumerable<Guid> taskIds);

    /// <summary>
    /// Memo is set through upsert, while links, images, files and scripts are added.
    /// </summary>
    void UpsertMemo(Guid taskId, string content);
    void AddLink(Guid taskId, string url, string? label = null);
    /// <summary>
    /// Paths are relative; the attachments root is resolved elsewhere.
    /// </summary>
    void AddImage(Guid taskId, string relativeFilePath, string? label = null);
    void AddFile(Guid taskId, string relativeFilePath, string? label = null);
    void AddScript(Guid taskId, string relativeFilePath, string? label = null);
    void DeleteAttachment(Guid detailId);
    void UpdateAttachmentLabel(Guid detailId, string label);
    /// <summary>Content와 Label을 원자적으로 동시에 갱신한다 (PropertyObject Dock 저장용).</summary>
    void UpdateAttachment(Guid detailId, string content, string label);

    // --- L1 & L2 개별 탭 지원 ---
    /// <summary>전체 L2 태스크 목록 (Status 필터 없이). My Choice 탭 등에서 사용.</summary>
    List<TaskNode> GetAllL2List();
    /// <summary>지정 L3 태스크의 L2 형제 L3 목록 (Status 필터링 없이 전체).</summary>
    List<TaskNode> GetSiblingL3Tasks(Guid taskId);
    /// <summary>첨부파일을 다른 태스크로 이동한다 (파일 시스템 이동 + DB 갱신).</summary>
    void MoveAttachment(Guid detailId, Guid targetTaskId, string newRelativePath);
}
