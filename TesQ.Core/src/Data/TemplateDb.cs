/*
 * Keeps checklist templates and their items in a separate SQLite file under the user's roaming
 * application-data folder, apart from the task database. EnsureCreated creates the folder, both
 * tables and their indexes, and can run repeatedly because every statement uses IF NOT EXISTS.
 * Open returns an already opened connection, and the caller must dispose it.
 */
using Microsoft.Data.Sqlite;

namespace TesQ.Core.Data;

public static class TemplateDb
{
    public static readonly string DbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TesQ", "templates.db");

    public static SqliteConnection Open()
    {
        var conn = new SqliteConnection($"Data Source={DbPath}");
        conn.Open();
        return conn;
    }

    public static void EnsureCreated()
    {
        // CreateDirectory does nothing if the folder already exists, and the database file is
        // created on first open.
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The unique index allows a template name only once per Category, while the same name may
        // appear in different categories.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS Templates (
                Id          TEXT NOT NULL PRIMARY KEY,
                Category    TEXT NOT NULL DEFAULT 'Checklist',
                Name        TEXT NOT NULL,
                Description TEXT,
                IsActive    INTEGER NOT NULL DEFAULT 1,
                CreatedAt   TEXT NOT NULL,
                UpdatedAt   TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Templates_Category_Name ON Templates(Category, Name);

            CREATE TABLE IF NOT EXISTS TemplateItems (
                Id         TEXT NOT NULL PRIMARY KEY,
                TemplateId TEXT NOT NULL,
                ItemType   TEXT NOT NULL DEFAULT 'Check',
                Content    TEXT NOT NULL,
                SortOrder  INTEGER NOT NULL DEFAULT 0,
                CreatedAt  TEXT NOT NULL,
                UpdatedAt  TEXT NOT NULL,
                FOREIGN KEY (TemplateId) REFERENCES Templates(Id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_TemplateItems_TemplateId ON TemplateItems(TemplateId);
            """;
        // All statements in the text run from this single command.
        cmd.ExecuteNonQuery();
    }
}
