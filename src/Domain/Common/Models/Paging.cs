/*
 * Paging input and output shared by every list: pages are 1-based and default to 10 rows, and a
 * null SearchTerm means no text filter.
 */
using System.ComponentModel.DataAnnotations;

namespace MembershipPortal.Domain.Common.Models;

public class QueryParameters
{
    [Range(1, int.MaxValue)]
    public int PageNumber { get; set; } = 1;

    [Range(1, int.MaxValue)]
    public int PageSize { get; set; } = 10;

    public string? SearchTerm { get; set; }
}

public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}
