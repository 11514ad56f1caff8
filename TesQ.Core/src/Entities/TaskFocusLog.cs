/*
 * One focus session on a task: FocusStart defaults to construction time, while FocusEnd,
 * DurationSec and EndReason stay null until set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TesQ.Core.Entities;

public class TaskFocusLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public DateTime FocusStart { get; set; } = DateTime.Now;
    public DateTime? FocusEnd { get; set; }
    public int? DurationSec { get; set; }
    public string? EndReason { get; set; }
}
