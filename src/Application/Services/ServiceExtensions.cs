/*
 * Helpers the services share: paging any query into a PagedResult, fetching a membership type that
 * must exist and be active, and copying properties by name between objects.
 */
using MembershipPortal.Domain.Common.Models;
using MembershipPortal.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MembershipPortal.Application.Services;

public static class ServiceExtensions
{
    public static async Task<PagedResult<T>> ToPagedResultAsync<TEntity, T>(this IQueryable<TEntity> query,
        QueryParameters request, Func<TEntity, T> map) => new()
    {
        TotalCount = await query.CountAsync(),
        Items = (await query.Skip((request.PageNumber - 1) * request.PageSize).Take(request.PageSize).ToListAsync())
            .Select(map).ToList(),
        PageNumber = request.PageNumber,
        PageSize = request.PageSize
    };

    public static async Task<MembershipType> ActiveAsync(this DbSet<MembershipType> types, int id) =>
        await types.FindAsync(id) is { IsActive: true } type
            ? type
            : throw new InvalidOperationException($"Membership type {id} is unknown or inactive.");

    // Copies into target each property that the source has under the same name and type.
    public static T CopyTo<T>(this object source, T target)
    {
        // typeof(T) is the static target type, so only properties on it are written. A Guid source
        // does not fill a Guid? target, because the types must match exactly.
        foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
        {
            if (source.GetType().GetProperty(property.Name) is { } from && from.PropertyType == property.PropertyType)
            {
                property.SetValue(target, from.GetValue(source));
            }
        }

        return target;
    }
}
