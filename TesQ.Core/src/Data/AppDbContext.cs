using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TesQ.Core.Entities;
using TesQ.Core.Data.Migrations;

namespace TesQ.Core.Data;

public class AppDbContext : DbContext
{
    /// <summary>
    /// 커넥션 풀을 비운다.
    /// </summary>
    public static void ClearConnectionPool()
        => SqliteConnection.ClearAllPools();

    /// <summary>
    /// dbFilePath의 WAL 체크포인트(wal_checkpoint(TRUNCATE))를 수행하고 커넥션 풀을 비운다.
    /// 경로가 없으면 CurrentDbPath를 사용하고, 둘 다 비어 있으면 아무 것도 하지 않는다.
    /// </summary>
    public static void CheckpointWal(string? dbFilePath = null)
    {
        // An explicit path overrides CurrentDbPath; empty means no-op.
        var path = dbFilePath ?? CurrentDbPath;
        if (string.IsNullOrEmpty(path))
            return;

        // Pooled connections are released first so the TRUNCATE checkpoint can shrink the WAL
        // file; the checkpoint's own connection is unpooled, so it closes the file on dispose.
        SqliteConnection.ClearAllPools();
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        cmd.ExecuteNonQuery();
    }


    public DbSet<TaskNode> Tasks { get; set; } = default!;
    public DbSet<AppCode> AppCodes { get; set; } = default!;
    public DbSet<TaskDetail> TaskDetails { get; set; } = default!;
    public DbSet<TaskFocusLog> FocusLogs { get; set; } = default!;
    public DbSet<TaskAlarm> TaskAlarms { get; set; } = default!;
    public DbSet<ChecklistItem> ChecklistItems { get; set; } = default!;

    /// <summary>
    /// 현재 세션의 active DB 파일이 위치한 디렉터리의 절대경로.
    /// Settings.RelativeAttachmentPath는 이 디렉터리 기준 상대경로이므로 resolve 시 이 값을 기준으로 결합해야 한다.
    /// </summary>
    public static string CurrentDbDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// app-relative 첨부경로(Settings.RelativeAttachmentPath)를 현재 세션의 DB 디렉터리 기준으로 절대경로 resolve.
    /// 호출자는 이중 결합을 방지하기 위해 이 메서드만 사용하고 앱 실행경로를 직접 결합하지 않는다.
    /// </summary>
    public static string ResolveAttachmentPath(string relativePath)
        => Path.GetFullPath(Path.Combine(CurrentDbDirectory, relativePath));

    /// <summary>
    /// 새로 열린 DB 파일의 경로. 미설정이면 기본 BaseDirectory의 TesQ.db로 폴백.
    /// </summary>
    public static string CurrentDbPath { get; set; } = "";

    public AppDbContext() { }

    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured)
        {
            // An empty CurrentDbPath falls back to TesQ.db in the app base directory; options from
            // the other constructor take precedence.
            string dbPath = string.IsNullOrEmpty(CurrentDbPath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TesQ.db")
                : CurrentDbPath;
            optionsBuilder.UseSqlite($"Data Source={dbPath}");
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TaskNode>()
            .HasIndex(t => new { t.ParentId, t.Sequence });

        // (CodeDiv, CodeKey1) must be unique; SchemaMigrator's ON CONFLICT upsert of the schema
        // version depends on this index.
        modelBuilder.Entity<AppCode>()
            .HasIndex(t => new { t.CodeDiv, t.CodeKey1 })
            .IsUnique();

        // TaskDetail: 부모 task 삭제 시 동반 삭제
        modelBuilder.Entity<TaskDetail>()
            .HasIndex(d => d.TaskId);
        // Details, alarms and checklist items cascade-delete with their task.
        modelBuilder.Entity<TaskDetail>()
            .HasOne<TaskNode>(d => d.Task)
            .WithMany()
            .HasForeignKey(d => d.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        // Focus Pomodoro 포커스 로그
        modelBuilder.Entity<TaskFocusLog>()
            .HasIndex(f => f.TaskId);
        modelBuilder.Entity<TaskFocusLog>()
            .HasIndex(f => f.FocusStart);

        // 알람
        modelBuilder.Entity<TaskAlarm>()
            .HasIndex(a => a.TaskId);
        modelBuilder.Entity<TaskAlarm>()
            .HasIndex(a => a.AlarmTime);
        modelBuilder.Entity<TaskAlarm>()
            .HasOne<TaskNode>(a => a.Task)
            .WithMany()
            .HasForeignKey(a => a.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        // 체크리스트
        modelBuilder.Entity<ChecklistItem>()
            .HasIndex(c => c.TaskId);
        modelBuilder.Entity<ChecklistItem>()
            .HasOne<TaskNode>(c => c.Task)
            .WithMany()
            .HasForeignKey(c => c.TaskId)
            .OnDelete(DeleteBehavior.Cascade);
    }

    /// <summary>
    /// EnsureCreated()로 스키마를 생성한 뒤 SchemaMigrator로 버전 마이그레이션을 적용한다.
    /// </summary>
    public static void InitializeSchema(string dbFilePath)
    {
        using (var context = new AppDbContext())
        {
            // EnsureCreated builds the current model only when no database exists, so versioned
            // steps then bring older files up to date.
            context.Database.EnsureCreated();
        }
        // Migrate opens dbFilePath while EnsureCreated used CurrentDbPath or the default, so
        // callers should pass the same file.
        SchemaMigrator.Migrate(dbFilePath);
    }
}
