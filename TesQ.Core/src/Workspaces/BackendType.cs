/*
 * Storage backend kinds for a workspace; Sqlite is currently the only member.
 */
namespace TesQ.Core.Workspaces;

public enum BackendType
{
    Sqlite
}
