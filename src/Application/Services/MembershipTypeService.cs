/*
 * Lists, reads, creates and updates membership types, copying inputs onto entities by property
 * name. A type switched off through IsActive is then refused by ActiveAsync for new members,
 * member updates and renewals.
 */
using MembershipPortal.Application.DTOs;
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Domain.Common.Models;
using MembershipPortal.Domain.Entities;
using MembershipPortal.Infrastructure.Data;

namespace MembershipPortal.Application.Services;

public class MembershipTypeService(AppDbContext context) : IMembershipTypeService
{
    public Task<PagedResult<MembershipTypeDto>> GetAllMembershipTypesAsync(QueryParameters request) =>
        context.MembershipTypes
            .Where(t => request.SearchTerm == null || t.Name.Contains(request.SearchTerm))
            .OrderBy(t => t.Id)
            .ToPagedResultAsync(request, ToDto);

    public async Task<MembershipTypeDto?> GetMembershipTypeByIdAsync(int id) =>
        await context.MembershipTypes.FindAsync(id) is { } type ? ToDto(type) : null;

    public async Task<MembershipTypeDto> CreateMembershipTypeAsync(CreateMembershipTypeDto request)
    {
        // Id is not on the DTO, so it stays 0 and the int key is assigned when saved.
        var type = request.CopyTo(new MembershipType());
        context.MembershipTypes.Add(type);
        await context.SaveChangesAsync();
        return ToDto(type);
    }

    public async Task<MembershipTypeDto> UpdateMembershipTypeAsync(int id, UpdateMembershipTypeDto request)
    {
        var type = await context.MembershipTypes.FindAsync(id)
                   ?? throw new ArgumentException($"Membership type {id} not found.");
        // Copies every DTO property, so an update replaces name, description, fee, duration and
        // active flag together while Id is kept.
        request.CopyTo(type);
        await context.SaveChangesAsync();
        return ToDto(type);
    }

    private static MembershipTypeDto ToDto(MembershipType t) =>
        new(t.Id, t.Name, t.Description, t.Fee, t.DurationInMonths, t.IsActive);
}
