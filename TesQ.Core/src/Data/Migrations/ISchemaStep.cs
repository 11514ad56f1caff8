using Microsoft.Data.Sqlite;

namespace TesQ.Core.Data.Migrations;

/// <summary>
/// 원자적 단일 스키마 변경 단위.
/// 각 구현체는 하나의 ALTER / CREATE / 데이터 이전에만 집중한다.
/// </summary>
public interface ISchemaStep
{
    /// <summary>적용 후 _schema_history.Version에 기록되는 정수 버전 번호.</summary>
    int Version { get; }

    /// <summary>관리자 가독성을 위한 변경 설명.</summary>
    string Description { get; }

    /// <summary>
    /// 스텝 로직을 실행한다.
    /// 호출자(SchemaMigrator)가 이미 트랜잭션·커넥션을 소유하고 있으므로
    /// Apply 내부에서는 transaction.Commit() / Dispose()를 호출하지 않는다.
    /// SQLite DDL(CREATE TABLE, ALTER TABLE, DROP TABLE)은 실행 즉시 커밋되므로
    /// 롤백 신뢰성이 없다. 고도의 보안이 필요할 경우 백업 파일 전체 교체 전략 우선.
    /// </summary>
    void Apply(SqliteConnection conn);
}
