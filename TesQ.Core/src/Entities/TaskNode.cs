/*
 * A task in a self-referencing tree where ParentId links to Parent; UndoService reads and restores
 * Status, Depth, Tier, DeferCount and Sequence.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TesQ.Core.Entities;

public class TaskNode
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required]
    [MaxLength(200)]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Free-form string; the undo code here sets "Active" and "Killed".
    /// </summary>
    public string Status { get; set; } = "Active";

    public Guid? ParentId { get; set; }

    public int Depth { get; set; }

    public int Tier { get; set; }

    public int DeferCount { get; set; }

    public long Sequence { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    [ForeignKey("ParentId")]
    public virtual TaskNode? Parent { get; set; }
}
