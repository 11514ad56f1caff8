/*
 * An alarm time attached to one task through TaskId, with IsTriggered starting false; Id is a
 * fresh Guid and timestamps use local construction time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TesQ.Core.Entities;

public class TaskAlarm
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public DateTime AlarmTime { get; set; }
    public bool IsTriggered { get; set; } = false;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public virtual TaskNode Task { get; set; } = null!;
}
