using System.ComponentModel.DataAnnotations;
using MembershipPortal.Domain.Entities;

namespace MembershipPortal.Application.DTOs;

public class MembershipRenewalDto
{
    public Guid Id { get; set; }
    public Guid MemberId { get; set; }
    public string MemberName { get; set; } = "";
    public int MembershipTypeId { get; set; }
    public Status Status { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public PaymentDto Payment { get; set; } = new();
}

public class CreateMembershipRenewalDto
{
    [Required]
    public Guid MemberId { get; set; }

    public int MembershipTypeId { get; set; }
}

public class UpdateMembershipRenewalDto
{
    public int MembershipTypeId { get; set; }

    [Range(0, double.MaxValue)]
    public decimal Amount { get; set; }

    public string? Reference { get; set; }
}
