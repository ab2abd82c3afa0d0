/*
 * Domain entities stored through AppDbContext. A member holds its payments: the registration
 * payment and one per renewal, while each renewal has a single payment. Members, renewals and
 * payments share one Status that starts Pending.
 */
namespace MembershipPortal.Domain.Entities;

public enum Status
{
    /// <summary>
    /// Value zero, so new members, renewals and payments start Pending without setting Status.
    /// </summary>
    Pending,
    Approved,
    Rejected
}

public class MembershipType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public decimal Fee { get; set; }
    public int DurationInMonths { get; set; }
    public bool IsActive { get; set; }
}

public class Squad
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}

public class UserSquad
{
    public Guid UserId { get; set; }
    public Guid SquadId { get; set; }
}

public class Member
{
    public Guid Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string? PhoneNumber { get; set; }
    public string? Address { get; set; }
    public int MembershipTypeId { get; set; }
    /// <summary>
    /// Set only when a query includes it; the services read it for durations and label names.
    /// </summary>
    public MembershipType MembershipType { get; set; } = null!;
    public Guid? SquadId { get; set; }
    public Status Status { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public List<PaymentTransaction> Payments { get; set; } = new();
}

public class MembershipRenewal
{
    public Guid Id { get; set; }
    public Guid MemberId { get; set; }
    public Member Member { get; set; } = null!;
    public int MembershipTypeId { get; set; }
    public MembershipType MembershipType { get; set; } = null!;
    public Status Status { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public PaymentTransaction Payment { get; set; } = null!;
}

// The registration payment has no MembershipRenewalId.
public class PaymentTransaction
{
    public Guid Id { get; set; }
    public Guid MemberId { get; set; }
    public Guid? MembershipRenewalId { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public Status Status { get; set; }
    public string? RejectionReason { get; set; }
    public Guid? ProcessedBy { get; set; }
    public DateTime CreatedAt { get; set; }

    // Settles this Pending payment, named by the caller: Approved by a user, or Rejected with a reason.
    public void Process(Guid id, Status status, Guid? processedBy, string? rejectionReason = null)
    {
        // Both checks run before any field changes, so a wrong id or an already settled payment
        // throws and leaves the payment as it was. This is what makes a second approval fail.
        if (Id != id || Status != Status.Pending)
        {
            throw new InvalidOperationException($"Payment {id} is not pending here.");
        }

        Status = status;
        ProcessedBy = processedBy;
        RejectionReason = rejectionReason;
    }
}
