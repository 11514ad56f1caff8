/*
 * One checklist line tied to a task through TaskId, with IsChecked holding its tick state and
 * SortOrder its position.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TesQ.Core.Entities;

public class ChecklistItem
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
    [Required] public Guid TaskId { get; set; }
    [Required] public string Text { get; set; } = "";
    public bool IsChecked { get; set; } = false;
    public int SortOrder { get; set; } = 0;
    /// <summary>
    /// Both timestamps take local time from DateTime.Now when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    [ForeignKey("TaskId")] public virtual TaskNode Task { get; set; } = null!;
}
