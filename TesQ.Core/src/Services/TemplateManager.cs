/*
 * Reads and writes checklist templates and their items in a separate SQLite database. Each method
 * opens its own connection through TemplateDb.Open and runs parameterized SQL. It converts any
 * other exception into a DataPersistenceException and passes an existing one through unchanged, so
 * SaveAsTemplate, which calls CreateTemplate and AddTemplateItem, does not wrap errors twice. Ids
 * are stored as strings, and timestamps as local-time round-trip text.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using TesQ.Core.Data;
using TesQ.Core.Entities;
using TesQ.Core.Exceptions;

namespace TesQ.Core.Services;

/// <summary>
/// 템플릿 서비스 구현 — templates DB
/// </summary>
public class TemplateManager : ITemplateService
{
    /// <summary>
    /// 카테고리별 템플릿 목록 조회
    /// </summary>
    public List<TemplateEntry> GetTemplates(string category = "Checklist")
    {
        // The default category "Checklist" is the one SaveAsTemplate writes, so a call with no
        // argument lists saved checklists.
        try
        {
            using var conn = TemplateDb.Open();

            using var cmd = conn.CreateCommand();
            // Inactive templates are filtered out, and results come back sorted by name.
            cmd.CommandText = @"
                    SELECT Id, Category, Name, Description, IsActive
                    FROM Templates
                    WHERE Category = $cat AND IsActive = 1
                    ORDER BY Name";
            cmd.Parameters.AddWithValue("$cat", category);

            var result = new List<TemplateEntry>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The Id column is text parsed with Guid.Parse, so a malformed value throws and is
                // wrapped below; a NULL description maps to null.
                result.Add(new TemplateEntry(
                    Id: Guid.Parse(reader.GetString(0)),
                    Category: reader.GetString(1),
                    Name: reader.GetString(2),
                    Description: reader.IsDBNull(3) ? null : reader.GetString(3),
                    IsActive: reader.GetInt32(4) == 1));
            }
            return result;
        }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex)
        {
            // Wrapping leaves callers one exception type to handle, and the original error stays
            // available as the inner exception.
            throw new DataPersistenceException("템플릿 목록을 불러오는 중 오류가 발생했습니다.", ex);
        }
    }

    /// <summary>
    /// 템플릿의 항목 목록 조회
    /// </summary>
    public List<TemplateItemEntry> GetTemplateItems(Guid templateId)
    {
        try
        {
            using var conn = TemplateDb.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    SELECT Id, TemplateId, ItemType, Content, SortOrder
                    FROM TemplateItems
                    WHERE TemplateId = $tid
                    ORDER BY SortOrder";
            // The Guid is bound in its string form to match how ids are written.
            cmd.Parameters.AddWithValue("$tid", templateId.ToString());

            var result = new List<TemplateItemEntry>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new TemplateItemEntry(
                    Id: Guid.Parse(reader.GetString(0)),
                    TemplateId: Guid.Parse(reader.GetString(1)),
                    ItemType: reader.GetString(2),
                    Content: reader.GetString(3),
                    SortOrder: reader.GetInt32(4)));
            }
            return result;
        }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex)
        {
            throw new DataPersistenceException("템플릿 항목을 불러오는 중 오류가 발생했습니다.", ex);
        }
    }

    /// <summary>
    /// 새 템플릿 생성
    /// </summary>
    public TemplateEntry CreateTemplate(string name, string category = "Checklist")
    {
        try
        {
            var id = Guid.NewGuid();
            // CreatedAt and UpdatedAt share this single local-time value in round-trip format.
            var now = DateTime.Now.ToString("o");

            using var conn = TemplateDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO Templates (Id, Category, Name, Description, IsActive, CreatedAt, UpdatedAt)
                    VALUES ($id, $cat, $name, NULL, 1, $now, $now)";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.Parameters.AddWithValue("$cat", category);
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();

            // The returned entry is built from the inputs rather than re-read, with no description
            // and marked active.
            return new TemplateEntry(id, category, name, null, true);
        }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex)
        {
            throw new DataPersistenceException("템플릿을 생성하는 중 오류가 발생했습니다.", ex);
        }
    }

    /// <summary>
    /// 템플릿 항목 추가
    /// </summary>
    public void AddTemplateItem(Guid templateId, string content, string itemType = "Check")
    {
        try
        {
            var now = DateTime.Now.ToString("o");

            using var conn = TemplateDb.Open();

            // 현재 항목 수 확인 (SortOrder 계산)
            using var orderCmd = conn.CreateCommand();
            // COALESCE yields -1 when the template has no items, so the first item gets SortOrder
            // 0; with existing orders 0, 1 and 4 the max is 4, the new item gets 5, and gaps left
            // by deletions stay in place.
            orderCmd.CommandText = "SELECT COALESCE(MAX(SortOrder), -1) FROM TemplateItems WHERE TemplateId = $tid";
            orderCmd.Parameters.AddWithValue("$tid", templateId.ToString());
            var maxOrder = Convert.ToInt32(orderCmd.ExecuteScalar());

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO TemplateItems (Id, TemplateId, ItemType, Content, SortOrder, CreatedAt, UpdatedAt)
                    VALUES ($id, $tid, $type, $content, $order, $now, $now)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$tid", templateId.ToString());
            cmd.Parameters.AddWithValue("$type", itemType);
            cmd.Parameters.AddWithValue("$content", content);
            cmd.Parameters.AddWithValue("$order", maxOrder + 1);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex)
        {
            throw new DataPersistenceException("템플릿 항목을 추가하는 중 오류가 발생했습니다.", ex);
        }
    }

    /// <summary>
    /// 템플릿 이름 수정
    /// </summary>
    public void UpdateTemplateName(Guid templateId, string name)
    {
        try
        {
            using var conn = TemplateDb.Open();

            using var cmd = conn.CreateCommand();
            // An unknown id matches no row, so nothing changes and no error is raised.
            cmd.CommandText = "UPDATE Templates SET Name = $name, UpdatedAt = $now WHERE Id = $id";
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("$id", templateId.ToString());
            cmd.ExecuteNonQuery();
        }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex)
        {
            throw new DataPersistenceException("템플릿 이름을 수정하는 중 오류가 발생했습니다.", ex);
        }
    }

    /// <summary>
    /// 템플릿 삭제
    /// </summary>
    public void DeleteTemplate(Guid templateId)
    {
        try
        {
            using var conn = TemplateDb.Open();

            using var cmd = conn.CreateCommand();
            // This statement removes only the Templates row; no delete is issued against
            // TemplateItems here.
            cmd.CommandText = "DELETE FROM Templates WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", templateId.ToString());
            cmd.ExecuteNonQuery();
        }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex)
        {
            throw new DataPersistenceException("템플릿을 삭제하는 중 오류가 발생했습니다.", ex);
        }
    }

    /// <summary>
    /// 템플릿 항목 삭제
    /// </summary>
    public void DeleteTemplateItem(Guid itemId)
    {
        try
        {
            using var conn = TemplateDb.Open();

            using var cmd = conn.CreateCommand();
            // Removing an item leaves the other items' SortOrder values unchanged, so gaps can
            // appear.
            cmd.CommandText = "DELETE FROM TemplateItems WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", itemId.ToString());
            cmd.ExecuteNonQuery();
        }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex)
        {
            throw new DataPersistenceException("템플릿 항목을 삭제하는 중 오류가 발생했습니다.", ex);
        }
    }

    /// <summary>
    /// 체크리스트(항목 목록)를 새 템플릿으로 저장
    /// </summary>
    public TemplateEntry SaveAsTemplate(string name, IReadOnlyList<string> items)
    {
        try
        {
            // The template is created first so its id is available for the items.
            var template = CreateTemplate(name, "Checklist");
            // Items are appended in list order, so index i ends up with SortOrder i in the new
            // template; an empty list yields a template with no items.
            for (int i = 0; i < items.Count; i++)
            {
                // Each call opens its own connection and no transaction encloses the loop, so an
                // exception partway keeps the template and the items already added.
                AddTemplateItem(template.Id, items[i], "Check");
            }
            return template;
        }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex)
        {
            throw new DataPersistenceException("템플릿을 저장하는 중 오류가 발생했습니다.", ex);
        }
    }
}
