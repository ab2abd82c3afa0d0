/*
 * Creates, reads, updates, deletes and settles member registrations against the database context.
 * A new member starts Pending with one Pending registration payment equal to its type's fee.
 * Approving or rejecting that payment gives the member the same status, and approval also sets the
 * expiry from the type's duration. Single loads include payments and the type, and all lists build
 * on one filtered, ordered query.
 */
using MembershipPortal.Application.DTOs;
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Domain.Common.Models;
using MembershipPortal.Domain.Entities;
using MembershipPortal.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace MembershipPortal.Application.Services;

public class MemberService(AppDbContext context) : IMemberService
{
    public Task<PagedResult<MemberDto>> GetAllMembersAsync(QueryParameters request, Guid? squadId) =>
        Search(request, squadId).ToPagedResultAsync(request, m => m.CopyTo(new MemberDto()));

    public async Task<MemberDetailDto?> GetMemberByIdAsync(Guid id) =>
        await LoadAsync(id) is { } member ? ToDetail(member) : null;

    public async Task<MemberDetailDto> CreateMemberAsync(CreateMemberDto request, Guid createdBy)
    {
        // Returns the active type whose fee becomes the registration amount. Every failed check
        // throws before the member is added.
        var type = await CheckAsync(request, null);
        var member = request.CopyTo(new Member { CreatedBy = createdBy, CreatedAt = DateTime.UtcNow });
        // Having no renewal id makes this the payment that RegistrationPayment finds. EF fills its
        // MemberId through the Payments collection, and its status starts at Pending.
        member.Payments.Add(new PaymentTransaction { Amount = type.Fee, CreatedAt = DateTime.UtcNow });
        context.Members.Add(member);
        await context.SaveChangesAsync();
        return ToDetail(member);
    }

    public async Task<MemberDetailDto> UpdateMemberAsync(Guid id, UpdateMemberDto request, Guid updatedBy)
    {
        var member = await FindAsync(id);
        // Finding the member first makes an unknown id fail as not found before any rule is
        // checked. Passing id lets the member keep its own email.
        await CheckAsync(request, id);
        // Overwrites only the DTO's properties, including nulls for omitted optional fields. Id,
        // status, expiry and creation fields stay as they were.
        request.CopyTo(member);
        member.UpdatedBy = updatedBy;
        member.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();
        return ToDetail(member);
    }

    // The database cascades the delete to the member's payments and renewals.
    public async Task<bool> DeleteMemberByIdAsync(Guid id) =>
        await context.Members.Where(m => m.Id == id).ExecuteDeleteAsync() > 0;

    public async Task<MemberDetailDto> ApproveRegistrationAsync(Guid id, Guid paymentTransactionId, Guid processedBy)
    {
        var member = await FindAsync(id);
        RegistrationPayment(member).Process(paymentTransactionId, Status.Approved, processedBy);
        member.Status = Status.Approved;
        // Counts from now, not from any earlier expiry; a 12-month type approved today expires
        // twelve months from today. MembershipType is loaded by FindAsync.
        member.ExpiryDate = DateTime.UtcNow.AddMonths(member.MembershipType.DurationInMonths);
        await context.SaveChangesAsync();
        return ToDetail(member);
    }

    public async Task<MemberDetailDto> RejectRegistrationAsync(Guid id, Guid paymentTransactionId, string reason)
    {
        var member = await FindAsync(id);
        RegistrationPayment(member).Process(paymentTransactionId, Status.Rejected, null, reason);
        member.Status = Status.Rejected;
        await context.SaveChangesAsync();
        return ToDetail(member);
    }

    public Task<PagedResult<MemberLabelPrintingDto>> GetMembersForLabelPrintingAsync(QueryParameters request, Guid? squadId) =>
        Search(request, squadId).Include(m => m.MembershipType).Where(m => m.Status == Status.Approved)
            .ToPagedResultAsync(request,
                m => new MemberLabelPrintingDto(m.FirstName, m.LastName, m.Address, m.MembershipType.Name, m.ExpiryDate));

    private IQueryable<Member> Search(QueryParameters request, Guid? squadId) =>
        context.Members.Where(m => squadId == null || m.SquadId == squadId)
            .Where(m => request.SearchTerm == null || m.FirstName.Contains(request.SearchTerm) ||
                        m.LastName.Contains(request.SearchTerm) || m.Email.Contains(request.SearchTerm))
            .OrderBy(m => m.LastName).ThenBy(m => m.FirstName);

    private Task<Member?> LoadAsync(Guid id) =>
        context.Members.Include(m => m.Payments).Include(m => m.MembershipType).FirstOrDefaultAsync(m => m.Id == id);

    private async Task<Member> FindAsync(Guid id) =>
        await LoadAsync(id) ?? throw new ArgumentException($"Member {id} not found.");

    private async Task<MembershipType> CheckAsync(CreateMemberDto request, Guid? id)
    {
        var type = await context.MembershipTypes.ActiveAsync(request.MembershipTypeId);
        if (request.SquadId != null && await context.Squads.FindAsync(request.SquadId) == null)
        {
            throw new InvalidOperationException($"Squad {request.SquadId} not found.");
        }

        // With a null id, m.Id != id holds for every row, so on create any holder of the email
        // conflicts; on update the member itself is excluded.
        if (await context.Members.AnyAsync(m => m.Email == request.Email && m.Id != id))
        {
            throw new InvalidOperationException($"Email {request.Email} is already taken.");
        }

        return type;
    }

    private static PaymentTransaction RegistrationPayment(Member member) =>
        member.Payments.Single(p => p.MembershipRenewalId == null);

    private static MemberDetailDto ToDetail(Member member) =>
        member.CopyTo(new MemberDetailDto { Payments = member.Payments.Select(PaymentDto.From).ToList() });
}
