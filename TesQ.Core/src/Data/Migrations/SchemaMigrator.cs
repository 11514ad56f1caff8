/*
 * Brings a SQLite file up to the newest schema by running ordered steps, and records the applied
 * version in AppCodes under SCHEMA/VERSION. Migrate reads the stored version once, then runs each
 * newer step in its own transaction. Each step writes its version in that same transaction, so a
 * failed step leaves both its schema changes and the version unchanged. AppCodes must already
 * exist with a unique (CodeDiv, CodeKey1) index, which AppDbContext.InitializeSchema sets up
 * through EnsureCreated before calling Migrate.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using TesQ.Core.Entities;
using TesQ.Core.Data.Migrations.Steps;

namespace TesQ.Core.Data.Migrations;

public static class SchemaMigrator
{
    /// <summary>
    /// Keep these in ascending Version order: CurrentVersion takes the last entry, and Migrate
    /// applies the steps in array order.
    /// </summary>
    private static readonly ISchemaStep[] Steps = new ISchemaStep[]
    {
        new V001_Baseline()
    };

    public static int CurrentVersion => Steps[^1].Version;

    public static void Migrate(string dbFilePath)
    {
        using var conn = new SqliteConnection($"Data Source={dbFilePath}");
        conn.Open();

        // A missing row reads as 0, so on a fresh file every step with a positive Version runs.
        int currentDbVersion = GetSchemaVersion(conn);

        foreach (var step in Steps)
        {
            if (step.Version > currentDbVersion)
            {
                using var transaction = conn.BeginTransaction();
                try
                {
                    step.Apply(conn);
                    SetSchemaVersion(conn, step.Version);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }
    }

    public static int GetSchemaVersion(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                SELECT CodeVal1 FROM AppCodes
                WHERE CodeDiv = 'SCHEMA' AND CodeKey1 = 'VERSION'";
        // ExecuteScalar gives null when no row matches, and the as-cast also gives null for a
        // non-text value, so both cases fall back to 0.
        var val = cmd.ExecuteScalar() as string;
        return val != null && int.TryParse(val, out var v) ? v : 0;
    }

    private static void SetSchemaVersion(SqliteConnection conn, int version)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                INSERT INTO AppCodes (CodeDiv, CodeKey1, CodeVal1)
                VALUES ('SCHEMA', 'VERSION', @ver)
                ON CONFLICT(CodeDiv, CodeKey1) DO UPDATE SET CodeVal1 = @ver";
        // The version is stored as text so that GetSchemaVersion's string cast can read it back.
        cmd.Parameters.AddWithValue("@ver", version.ToString());
        cmd.ExecuteNonQuery();
    }
}
