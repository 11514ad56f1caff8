/*
 * Entity row for a lookup table: each row is keyed by the required CodeDiv and CodeKey1 strings
 * and carries up to three optional values of at most 500 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TesQ.Core.Entities;

public class AppCode
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(50)]
    public string CodeDiv { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string CodeKey1 { get; set; } = string.Empty;

    [MaxLength(500)]
    public string? CodeVal1 { get; set; }

    [MaxLength(500)]
    public string? CodeVal2 { get; set; }

    [MaxLength(500)]
    public string? CodeVal3 { get; set; }
}
