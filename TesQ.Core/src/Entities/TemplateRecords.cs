/*
 * Immutable records for a template and its ordered items, linked by TemplateId.
 */
namespace TesQ.Core.Entities;

public record TemplateEntry(Guid Id, string Category, string Name, string? Description, bool IsActive);

public record TemplateItemEntry(Guid Id, Guid TemplateId, string ItemType, string? Content, int SortOrder);
