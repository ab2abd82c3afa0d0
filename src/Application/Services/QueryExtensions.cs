using MembershipPortal.Domain.Common.Models;
using Microsoft.EntityFrameworkCore;

namespace MembershipPortal.Application.Services;

public static class QueryExtensions
{
    /// <summary>
    /// Counts an ordered query, reads the requested page and maps each row.
    /// </summary>
    public static async Task<PagedResult<T>> ToPagedResultAsync<TEntity, T>(this IQueryable<TEntity> query,
        QueryParameters request, Func<TEntity, T> map) => new()
    {
        TotalCount = await query.CountAsync(),
        Items = (await query.Skip((request.PageNumber - 1) * request.PageSize).Take(request.PageSize).ToListAsync())
            .Select(map).ToList(),
        PageNumber = request.PageNumber,
        PageSize = request.PageSize
    };
}
