namespace TesQ.UI;

/// <summary>
/// Undo alone carries an undo link and is handled by Escape.
/// </summary>
public enum FlashType
{
    Info,
    Success,
    Warning,
    Error,
    /// <summary>되돌리기 가능한 완료. 「되돌리기」 링크 버튼과 함께 표시하며 Escape 처리 대상</summary>
    Undo
}
