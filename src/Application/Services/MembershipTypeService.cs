using MembershipPortal.Application.DTOs;
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Domain.Common.Models;
using MembershipPortal.Domain.Entities;
using MembershipPortal.Infrastructure.Data;

namespace MembershipPortal.Application.Services;

public class MembershipTypeService : IMembershipTypeService
{
    private readonly AppDbContext _context;

    public MembershipTypeService(AppDbContext context)
    {
        _context = context;
    }

    public Task<PagedResult<MembershipTypeDto>> GetAllMembershipTypesAsync(QueryParameters request) =>
        _context.MembershipTypes
            .Where(t => request.SearchTerm == null || t.Name.Contains(request.SearchTerm))
            .OrderBy(t => t.Id)
            .ToPagedResultAsync(request, ToDto);

    public async Task<MembershipTypeDto?> GetMembershipTypeByIdAsync(int id)
    {
        var type = await _context.MembershipTypes.FindAsync(id);
        return type == null ? null : ToDto(type);
    }

    public async Task<MembershipTypeDto> CreateMembershipTypeAsync(CreateMembershipTypeDto request)
    {
        var type = new MembershipType();
        Apply(type, request);
        _context.MembershipTypes.Add(type);
        await _context.SaveChangesAsync();
        return ToDto(type);
    }

    public async Task<MembershipTypeDto> UpdateMembershipTypeAsync(int id, UpdateMembershipTypeDto request)
    {
        var type = await _context.MembershipTypes.FindAsync(id)
                   ?? throw new ArgumentException($"Membership type {id} not found.");
        Apply(type, request);
        await _context.SaveChangesAsync();
        return ToDto(type);
    }

    private static void Apply(MembershipType type, CreateMembershipTypeDto request)
    {
        type.Name = request.Name;
        type.Description = request.Description;
        type.Fee = request.Fee;
        type.DurationInMonths = request.DurationInMonths;
        type.IsActive = request.IsActive;
    }

    private static MembershipTypeDto ToDto(MembershipType type) => new()
    {
        Id = type.Id,
        Name = type.Name,
        Description = type.Description,
        Fee = type.Fee,
        DurationInMonths = type.DurationInMonths,
        IsActive = type.IsActive
    };
}
