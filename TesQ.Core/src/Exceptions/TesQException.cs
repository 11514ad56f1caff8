/*
 * Exception hierarchy whose base keeps the user-facing message in UserMessage; subclasses cover
 * persistence failures and incomplete checklists.
 */
namespace TesQ.Core.Exceptions;

/// <summary>
/// TesQ Frontend 전용 예외 계층.
/// </summary>
public abstract class TesQException : Exception
{
    public string UserMessage { get; }
    protected TesQException(string userMessage, Exception? inner = null) : base(userMessage, inner)
        => UserMessage = userMessage;
}

public class DataPersistenceException : TesQException
{
    public DataPersistenceException(string userMessage, Exception? inner = null)
        : base(userMessage, inner) { }
}

public class ChecklistIncompleteException : TesQException
{
    public int UncheckedCount { get; }
    /// <summary>
    /// The count is embedded in the message, e.g. 3 gives "체크리스트 3개가 미완료입니다".
    /// </summary>
    public ChecklistIncompleteException(int uncheckedCount)
        : base($"체크리스트 {uncheckedCount}개가 미완료입니다")
        => UncheckedCount = uncheckedCount;
}
