using System;
using System.Collections.Generic;
using TesQ.Core.Entities;

namespace TesQ.Core.Services;

/// <summary>
/// Category defaults to "Checklist"; "Misc" holds templates saved from checklists.
/// </summary>
public interface ITemplateService
{
    /// <summary>카테고리별 템플릿 목록을 반환한다 (기본값: "Checklist").</summary>
    List<TemplateEntry> GetTemplates(string category = "Checklist");

    /// <summary>지정된 템플릿의 항목 목록을 반환한다.</summary>
    List<TemplateItemEntry> GetTemplateItems(Guid templateId);

    /// <summary>카테고리별 이름으로 템플릿을 생성한다 (기존 CreateChecklistTemplate 대체).</summary>
    TemplateEntry CreateTemplate(string name, string category = "Checklist");

    /// <summary>템플릿에 항목을 추가한다. itemType: "Check" | "Pass".</summary>
    void AddTemplateItem(Guid templateId, string content, string itemType = "Check");

    /// <summary>템플릿 이름을 변경한다.</summary>
    void UpdateTemplateName(Guid templateId, string name);

    /// <summary>템플릿과 하위 항목을 함께 삭제한다.</summary>
    void DeleteTemplate(Guid templateId);

    /// <summary>단일 템플릿 항목을 삭제한다.</summary>
    void DeleteTemplateItem(Guid itemId);

    /// <summary>Pass 속성 항목을 담아 "Misc" 카테고리에 새 템플릿을 저장한다 (기존 SaveChecklistAsTemplate 대체).</summary>
    TemplateEntry SaveAsTemplate(string name, IReadOnlyList<string> items);
}
