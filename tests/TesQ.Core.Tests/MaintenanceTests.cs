using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TesQ.Core.Data;
using TesQ.Core.Data.Migrations;
using TesQ.Core.Entities;
using TesQ.Core.Settings;

namespace TesQ.Core.Tests;

public class MaintenanceTests : CoreTestBase
{
    /// <summary>
    /// This folder is deleted by the base constructor, so each test starts with no settings file.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(ConfigHome, "TesQ", "settings.json");

    private int SchemaVersion()
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        conn.Open();
        return SchemaMigrator.GetSchemaVersion(conn);
    }

    private void Sql(string sql)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void Startup_FreshWorkspace_HasCurrentSchemaAndDefaultSettings()
    {
        Assert.Equal(1, SchemaMigrator.CurrentVersion);
        Assert.Equal(SchemaMigrator.CurrentVersion, SchemaVersion());
        var s = SettingsService.Load();
        Assert.Equal((true, 7, "Dark", "local-zip"), (s.BlockDoneIfChecklist, s.TierAgingDays, s.Theme, s.BackupProviderKey));
        // Loading defaults must not write a settings file.
        Assert.False(File.Exists(SettingsPath));
    }

    [Fact]
    public void Settings_SaveThenLoad_RoundTripsWithoutTempFile()
    {
        // The nested initializer sets members of the existing hotkey object, so Modifiers keeps
        // its default and reads back as 6.
        SettingsService.Save(new AppSettings { BlockDoneIfChecklist = false, TierAgingDays = 3, Theme = "White", DashboardHotKey = { VirtualKey = 0x51, IsEnabled = false } });

        var s = SettingsService.Load();
        Assert.Equal((false, 3, "White", 0x51, false, 6), (s.BlockDoneIfChecklist, s.TierAgingDays, s.Theme, s.DashboardHotKey.VirtualKey, s.DashboardHotKey.IsEnabled, s.DashboardHotKey.Modifiers));
        // Save must leave no .tmp file beside settings.json.
        Assert.False(File.Exists(SettingsPath + ".tmp"));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void Settings_UnreadableFile_LoadsDefaults(string content)
    {
        // Both malformed JSON and the literal null must fall back to defaults (7 aging days).
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, content);
        Assert.Equal(7, SettingsService.Load().TierAgingDays);
    }

    [Theory]
    [InlineData("DELETE FROM AppCodes WHERE CodeDiv = 'SCHEMA'")]
    [InlineData("UPDATE AppCodes SET CodeVal1 = 'x' WHERE CodeDiv = 'SCHEMA'")]
    public void Migrate_OlderDatabase_RerunsBaselineAndStampsVersionOnce(string downgrade)
    {
        Queue.AddTask("#P old");
        // Archived status, a dropped ChecklistItems table and a removed or altered SCHEMA row make
        // the file read as version 0. Reopening reruns the baseline, which turns Archived into
        // Killed and recreates the table.
        Sql("UPDATE Tasks SET Status = 'Archived' WHERE Title = 'old'; DROP TABLE ChecklistItems; " + downgrade);
        Assert.Equal(0, SchemaVersion());

        OpenWorkspace(DbPath);

        Assert.Equal(1, SchemaVersion());
        Assert.Equal("Killed", TestDb.Node("old").Status);
        Assert.Empty(Queue.GetChecklist(TestDb.Node("old").Id));
        using var db = new AppDbContext();
        // Stamping the version must leave exactly one SCHEMA row, even when a stale row existed.
        Assert.Single(db.AppCodes.Where(c => c.CodeDiv == "SCHEMA").ToList());
    }

    [Fact]
    public void Migrate_CurrentDatabase_SkipsAppliedStepsAndAppCodeKeysAreUnique()
    {
        Queue.AddTask("#P old");
        Sql("UPDATE Tasks SET Status = 'Archived' WHERE Title = 'old'");
        // At the current version the baseline is not rerun, so Archived survives the reopen.
        OpenWorkspace(DbPath);
        Assert.Equal("Archived", TestDb.Node("old").Status);

        using var db = new AppDbContext();
        // SCHEMA/VERSION already exists, so a second row with the same keys must be rejected by
        // the database.
        db.AppCodes.Add(new AppCode { CodeDiv = "SCHEMA", CodeKey1 = "VERSION", CodeVal1 = "9" });
        Assert.Throws<DbUpdateException>(() => db.SaveChanges());
    }

    [Fact]
    public void NormalizeSequences_RespacesActiveTasksOfActiveCategoriesOnly()
    {
        foreach (var t in new[] { "#P #C a", "#P #C b @now", "#P #C c @now", "#P #C d @next", "#P #C done", "#P #K k1", "#P #K k2 @now" })
            Queue.AddTask(t);
        Queue.CompleteTask(TestDb.Node("done").Id);
        Queue.CompleteCurrentCategory(TestDb.Node("#K").Id);

        // #C's active tasks are currently ordered c, d, b, a (two @now adds at the front, @next
        // after the head).
        Queue.NormalizeSequences();

        using var db = new AppDbContext();
        var seq = db.Tasks.Where(t => t.Depth == 2).ToDictionary(t => t.Title, t => t.Sequence);
        // Respaced in 50000 steps in that order. The done task keeps its 100000 and done category
        // #K keeps 50000 and 25000.
        Assert.Equal(new[] { 50000L, 100000, 150000, 200000 }, new[] { "c", "d", "b", "a" }.Select(t => seq[t]));
        Assert.Equal((100000L, 50000L, 25000L), (seq["done"], seq["k1"], seq["k2"]));
    }

    [Fact]
    public void ApplyTierAging_LowersStaleActiveTasksOneStepPerCall()
    {
        foreach (var t in new[] { "stale2 !2", "stale0", "fresh2 !2", "done2 !2" })
            Queue.AddTask("#P " + t);
        Queue.CompleteTask(TestDb.Node("done2").Id);
        // Everything except fresh2 is backdated 8 days, past the 7-day limit.
        TestDb.Edit(db => { foreach (var t in db.Tasks.Where(t => t.Title != "fresh2").ToList()) t.UpdatedAt = DateTime.Now.AddDays(-8); });

        // Two calls still lower stale2 only once, from 2 to 1. stale0 stays at 0, and fresh2 and
        // the done task keep 2.
        Queue.ApplyTierAging(7);
        Queue.ApplyTierAging(7);

        using var db = new AppDbContext();
        var tiers = db.Tasks.Where(t => t.Depth == 2).ToDictionary(t => t.Title, t => t.Tier);
        Assert.Equal((1, 0, 2, 2), (tiers["stale2"], tiers["stale0"], tiers["fresh2"], tiers["done2"]));
    }

    [Fact]
    public void Startup_AppliesTierAgingDaysFromSettings()
    {
        Queue.AddTask("#P t !2");
        TestDb.Edit(db => db.Tasks.Single(t => t.Title == "t").UpdatedAt = DateTime.Now.AddDays(-10));
        // The task is 10 days old: a 30-day setting leaves tier 2, and a 9-day setting lowers it
        // to 1 on the next open.
        SettingsService.Save(new AppSettings { TierAgingDays = 30 });
        OpenWorkspace(DbPath);
        Assert.Equal(2, TestDb.Node("t").Tier);

        SettingsService.Save(new AppSettings { TierAgingDays = 9 });
        OpenWorkspace(DbPath);
        Assert.Equal(1, TestDb.Node("t").Tier);
    }
}
