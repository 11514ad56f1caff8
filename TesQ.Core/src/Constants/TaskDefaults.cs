namespace TesQ.Core.Constants;

/// <summary>새 태스크의 bare title(뼈대) 기본값.</summary>
public static class TaskDefaults
{
    /// <summary>
    /// Tags used for a new task's title skeleton when input gives none.
    /// </summary>
    public const string DefaultL1Tag = "#Inbox";
    public const string DefaultL2Tag = "#General";
}
