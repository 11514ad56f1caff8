/*
 * String values for task Status; the V001 migration maps Archived to Killed.
 */
namespace TesQ.Core.Entities;

public static class TaskStatus
{
    public const string Active = "Active";
    public const string Done = "Done";
    public const string Killed = "Killed";
}
