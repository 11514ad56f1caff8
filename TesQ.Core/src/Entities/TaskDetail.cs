/*
 * A piece of content attached to a task, with an optional Label and a SortOrder for placement
 * among that task's other details.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TesQ.Core.Entities;

public class TaskDetail
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required]
    public Guid TaskId { get; set; }

    /// <summary>
    /// Defaults to "Memo" and is limited to 10 characters.
    /// </summary>
    [Required]
    [MaxLength(10)]
    public string Type { get; set; } = "Memo";

    [Required]
    public string Content { get; set; } = string.Empty;

    public string? Label { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public int SortOrder { get; set; } = 0;

    [ForeignKey("TaskId")]
    public virtual TaskNode Task { get; set; } = null!;
}
