using System.ComponentModel.DataAnnotations;

namespace MembershipPortal.Application.DTOs;

public class MembershipTypeDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public decimal Fee { get; set; }
    public int DurationInMonths { get; set; }
    public bool IsActive { get; set; }
}

public class CreateMembershipTypeDto
{
    [Required]
    public string Name { get; set; } = "";

    public string? Description { get; set; }

    [Range(0, double.MaxValue)]
    public decimal Fee { get; set; }

    [Range(1, int.MaxValue)]
    public int DurationInMonths { get; set; }

    public bool IsActive { get; set; } = true;
}

public class UpdateMembershipTypeDto : CreateMembershipTypeDto;
