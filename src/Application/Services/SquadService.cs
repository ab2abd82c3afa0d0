/*
 * Finds a user's squad by the UserSquad key, which is the user id; returns null when the user has
 * none.
 */
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Infrastructure.Data;

namespace MembershipPortal.Application.Services;

public class SquadService(AppDbContext context) : ISquadService
{
    public async Task<Guid?> GetUserSquadAsync(Guid userId) => (await context.UserSquads.FindAsync(userId))?.SquadId;
}
