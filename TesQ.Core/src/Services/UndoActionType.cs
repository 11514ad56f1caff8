namespace TesQ.Core.Services;

/// <summary>Enqueue 간 주요 Action에 대한 실행 취소 명령 유형.</summary>
public enum UndoActionType
{
    /// <summary>
    /// Each value names the action whose effect is undone.
    /// </summary>
    CompleteTask,          // Done 처리 취소
    KillTask,              // Kill 처리 취소
    AddTask,               // 방금 추가된 태스크 삭제
    DeferTask,             // Defer 취소
    ClearChecklist,        // 체크리스트 비우기 취소
    ToggleChecklistItem,   // 체크리스트 항목 체크토글 취소
}
