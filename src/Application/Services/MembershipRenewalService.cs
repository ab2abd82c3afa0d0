/*
 * Records membership renewals and settles their payments. A renewal is allowed only for an
 * Approved member and carries its own Pending payment for the chosen active type's fee. While the
 * renewal is Pending, its type, amount and reference can change. Approving the payment approves
 * the renewal, moves the member to the renewal's type and extends the expiry; rejecting leaves the
 * member untouched.
 */
using MembershipPortal.Application.DTOs;
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Domain.Common.Models;
using MembershipPortal.Domain.Entities;
using MembershipPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace MembershipPortal.Application.Services;

public class MembershipRenewalService(AppDbContext context) : IMembershipRenewalService
{
    public Task<PagedResult<MembershipRenewalDto>> GetRenewalsAsync(QueryParameters request) =>
        Renewals().Where(r => request.SearchTerm == null || r.Member.FirstName.Contains(request.SearchTerm) ||
                              r.Member.LastName.Contains(request.SearchTerm))
            .ToPagedResultAsync(request, ToDto);

    public Task<PagedResult<MembershipRenewalDto>> GetPendingRenewalsAsync(QueryParameters request) =>
        Renewals().Where(r => r.Status == Status.Pending).ToPagedResultAsync(request, ToDto);

    public async Task<MembershipRenewalDto?> GetRenewalByIdAsync(Guid id) =>
        await LoadAsync(id) is { } renewal ? ToDto(renewal) : null;

    public async Task<MembershipRenewalDto> CreateRenewalAsync(CreateMembershipRenewalDto request, Guid createdBy)
    {
        var member = await context.Members.FindAsync(request.MemberId);
        // A missing member gives null, and null != Approved is true, so unknown and unapproved
        // members fail the same way.
        if (member?.Status != Status.Approved)
        {
            throw new InvalidOperationException($"Member {request.MemberId} is unknown or not approved.");
        }

        var type = await context.MembershipTypes.ActiveAsync(request.MembershipTypeId);
        var renewal = new MembershipRenewal
        {
            Member = member,
            MembershipType = type,
            CreatedBy = createdBy,
            CreatedAt = DateTime.UtcNow,
            Payment = new PaymentTransaction { MemberId = member.Id, Amount = type.Fee, CreatedAt = DateTime.UtcNow }
        };
        context.MembershipRenewals.Add(renewal);
        await context.SaveChangesAsync();
        return ToDto(renewal);
    }

    public async Task<MembershipRenewalDto> UpdateRenewalAsync(Guid id, UpdateMembershipRenewalDto request)
    {
        var renewal = await FindAsync(id);
        // Only the renewal's own status is checked. The new type must be active, and the amount is
        // stored as given rather than reset to the type's fee.
        if (renewal.Status != Status.Pending)
        {
            throw new InvalidOperationException("Only a pending renewal can be updated.");
        }

        renewal.MembershipType = await context.MembershipTypes.ActiveAsync(request.MembershipTypeId);
        renewal.Payment.Amount = request.Amount;
        renewal.Payment.Reference = request.Reference;
        await context.SaveChangesAsync();
        return ToDto(renewal);
    }

    // The database cascades the delete to the renewal's payment.
    public async Task<bool> DeleteRenewalAsync(Guid id) =>
        await context.MembershipRenewals.Where(r => r.Id == id).ExecuteDeleteAsync() > 0;

    public async Task<MembershipRenewalDto> ApproveRenewalAsync(Guid id, Guid paymentTransactionId, Guid processedBy)
    {
        var renewal = await FindAsync(id);
        renewal.Payment.Process(paymentTransactionId, Status.Approved, processedBy);
        renewal.Status = Status.Approved;
        var member = renewal.Member;
        // Extends from the later of the current expiry and now. A member with two months left on a
        // 12-month renewal ends up fourteen months out. A null ExpiryDate compares false, so it
        // counts from now like an expired one.
        var from = member.ExpiryDate > DateTime.UtcNow ? member.ExpiryDate.Value : DateTime.UtcNow;
        member.MembershipTypeId = renewal.MembershipTypeId;
        member.ExpiryDate = from.AddMonths(renewal.MembershipType.DurationInMonths);
        await context.SaveChangesAsync();
        return ToDto(renewal);
    }

    public async Task<MembershipRenewalDto> RejectRenewalAsync(Guid id, Guid paymentTransactionId, string reason)
    {
        var renewal = await FindAsync(id);
        renewal.Payment.Process(paymentTransactionId, Status.Rejected, null, reason);
        renewal.Status = Status.Rejected;
        await context.SaveChangesAsync();
        return ToDto(renewal);
    }

    private IQueryable<MembershipRenewal> Renewals() =>
        context.MembershipRenewals.Include(r => r.Member).Include(r => r.MembershipType).Include(r => r.Payment)
            .OrderByDescending(r => r.CreatedAt);

    private Task<MembershipRenewal?> LoadAsync(Guid id) => Renewals().FirstOrDefaultAsync(r => r.Id == id);

    private async Task<MembershipRenewal> FindAsync(Guid id) =>
        await LoadAsync(id) ?? throw new ArgumentException($"Membership renewal {id} not found.");

    private static MembershipRenewalDto ToDto(MembershipRenewal r) => new(r.Id, r.MemberId,
        $"{r.Member.FirstName} {r.Member.LastName}", r.MembershipTypeId, r.Status, PaymentDto.From(r.Payment));
}
