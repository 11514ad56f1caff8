/*
 * First schema step: it creates the detail, focus log, alarm and checklist tables with their
 * indexes if they are absent, and changes the Archived task status to Killed. The whole batch runs
 * as one command on the caller's connection, which owns the transaction as ISchemaStep requires.
 */
using Microsoft.Data.Sqlite;
using TesQ.Core.Data;

namespace TesQ.Core.Data.Migrations.Steps;

public class V001_Baseline : ISchemaStep
{
    /// <summary>
    /// Per ISchemaStep, this number is what gets written to _schema_history for this step.
    /// </summary>
    public int Version     => 1;
    public string Description => "Baseline: TaskDetails, FocusLogs, TaskAlarms, ChecklistItems + Archived→Killed migration";

    public void Apply(SqliteConnection conn)
    {
        using var c = conn.CreateCommand();
        // IF NOT EXISTS lets the batch run against a database that already has some of these
        // tables or indexes. The Tasks table must exist beforehand, since the final UPDATE fails
        // without it. FocusLogs has no foreign key, so its rows are not removed with their task.
        // The other three tables cascade deletes only when SQLite foreign key enforcement is on
        // for the connection.
        c.CommandText = @"
                CREATE TABLE IF NOT EXISTS TaskDetails (
                    Id        TEXT NOT NULL PRIMARY KEY,
                    TaskId    TEXT NOT NULL,
                    Type      TEXT NOT NULL,
                    Content   TEXT NOT NULL,
                    Label     TEXT,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL,
                    FOREIGN KEY (TaskId) REFERENCES Tasks(Id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS IX_TaskDetails_TaskId ON TaskDetails(TaskId);

                CREATE TABLE IF NOT EXISTS FocusLogs (
                    Id          TEXT NOT NULL PRIMARY KEY,
                    TaskId      TEXT NOT NULL,
                    FocusStart  TEXT NOT NULL,
                    FocusEnd    TEXT,
                    DurationSec INTEGER,
                    EndReason   TEXT
                );
                CREATE INDEX IF NOT EXISTS IX_FocusLogs_TaskId     ON FocusLogs(TaskId);
                CREATE INDEX IF NOT EXISTS IX_FocusLogs_FocusStart ON FocusLogs(FocusStart);

                CREATE TABLE IF NOT EXISTS TaskAlarms (
                    Id          TEXT NOT NULL PRIMARY KEY,
                    TaskId      TEXT NOT NULL,
                    AlarmTime   TEXT NOT NULL,
                    IsTriggered INTEGER NOT NULL DEFAULT 0,
                    CreatedAt   TEXT NOT NULL,
                    UpdatedAt   TEXT NOT NULL,
                    FOREIGN KEY (TaskId) REFERENCES Tasks(Id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS IX_TaskAlarms_TaskId    ON TaskAlarms(TaskId);
                CREATE INDEX IF NOT EXISTS IX_TaskAlarms_AlarmTime ON TaskAlarms(AlarmTime);

                CREATE TABLE IF NOT EXISTS ChecklistItems (
                    Id        TEXT NOT NULL PRIMARY KEY,
                    TaskId    TEXT NOT NULL,
                    Text      TEXT NOT NULL,
                    IsChecked INTEGER NOT NULL DEFAULT 0,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL,
                    FOREIGN KEY (TaskId) REFERENCES Tasks(Id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS IX_ChecklistItems_TaskId ON ChecklistItems(TaskId);

                UPDATE Tasks SET Status = 'Killed' WHERE Status = 'Archived';
            ";
        // Microsoft.Data.Sqlite runs the statements in order; if one fails, the later ones in the
        // batch do not run.
        c.ExecuteNonQuery();
    }
}
