/*
 * Data shapes that carry members, their payments, renewals, import results and mailing labels
 * between the services and callers. Members reach MemberDto and MemberDetailDto through CopyTo,
 * which matches properties by name and exact type, so these names and types must stay in step with
 * Member. Payments, renewals and labels are built through their constructors instead. The Excel
 * import also checks the validation attributes on CreateMemberDto before it creates each row.
 */
using System.ComponentModel.DataAnnotations;
using MembershipPortal.Domain.Entities;

namespace MembershipPortal.Application.DTOs;

public class MemberDto
{
    public Guid Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string? PhoneNumber { get; set; }
    public string? Address { get; set; }
    public int MembershipTypeId { get; set; }
    public Guid? SquadId { get; set; }
    public Status Status { get; set; }
    public DateTime? ExpiryDate { get; set; }
}

/// <summary>
/// The audit fields are copied from Member by name. Payments is not, because its element type
/// differs from Member.Payments, so ToDetail fills it separately.
/// </summary>
public class MemberDetailDto : MemberDto
{
    public Guid CreatedBy { get; set; }
    public Guid? UpdatedBy { get; set; }
    public List<PaymentDto> Payments { get; set; } = new();
}

public record PaymentDto(Guid Id, decimal Amount, Status Status, string? Reference, string? RejectionReason)
{
    public static PaymentDto From(PaymentTransaction p) => new(p.Id, p.Amount, p.Status, p.Reference, p.RejectionReason);
}

public class CreateMemberDto
{
    [Required]
    public string FirstName { get; set; } = "";

    [Required]
    public string LastName { get; set; } = "";

    [Required, EmailAddress]
    public string Email { get; set; } = "";

    public string? PhoneNumber { get; set; }
    public string? Address { get; set; }
    public int MembershipTypeId { get; set; }
    public Guid? SquadId { get; set; }
}

/// <summary>
/// Takes every field and validation attribute of CreateMemberDto, so an update resends the whole
/// member and passes the same type, squad and email checks as a create.
/// </summary>
public class UpdateMemberDto : CreateMemberDto;

public class ImportResultDto
{
    public int TotalRows { get; set; }
    public int ImportedCount { get; set; }
    public List<string> Errors { get; set; } = new();
}

public record MemberLabelPrintingDto(
    string FirstName, string LastName, string? Address, string MembershipTypeName, DateTime? ExpiryDate);

public record MembershipRenewalDto(
    Guid Id, Guid MemberId, string MemberName, int MembershipTypeId, Status Status, PaymentDto Payment);

public class CreateMembershipRenewalDto
{
    public Guid MemberId { get; set; }
    public int MembershipTypeId { get; set; }
}

public class UpdateMembershipRenewalDto
{
    public int MembershipTypeId { get; set; }

    /// <summary>
    /// Rejects negative amounts. The value replaces the renewal payment's amount as given and is
    /// not compared with the type's fee.
    /// </summary>
    [Range(0, double.MaxValue)]
    public decimal Amount { get; set; }

    public string? Reference { get; set; }
}
