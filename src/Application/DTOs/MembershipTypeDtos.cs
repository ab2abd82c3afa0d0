/*
 * Shapes for reading and writing membership types; the create and update inputs share validation
 * that keeps fees non-negative and durations at least one month.
 */
using System.ComponentModel.DataAnnotations;

namespace MembershipPortal.Application.DTOs;

public record MembershipTypeDto(int Id, string Name, string? Description, decimal Fee, int DurationInMonths, bool IsActive);

public class CreateMembershipTypeDto
{
    [Required]
    public string Name { get; set; } = "";

    public string? Description { get; set; }

    [Range(0, double.MaxValue)]
    public decimal Fee { get; set; }

    [Range(1, int.MaxValue)]
    public int DurationInMonths { get; set; }

    /// <summary>
    /// Starts at true, so a request that never sets it leaves the type active, on create and on
    /// update alike.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public class UpdateMembershipTypeDto : CreateMembershipTypeDto;
