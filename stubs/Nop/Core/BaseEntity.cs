// Stand-in for nopCommerce (Nop.Core): the core types the plugin calls.
namespace Nop.Core;

/// <summary>Base class of every stored entity.</summary>
public abstract partial class BaseEntity
{
    public int Id { get; set; }
}

/// <summary>A page of rows with the totals of the whole result.</summary>
public interface IPagedList<T> : IList<T>
{
    int PageIndex { get; }
    int PageSize { get; }
    int TotalCount { get; }
    int TotalPages { get; }
    bool HasPreviousPage { get; }
    bool HasNextPage { get; }
}

/// <summary>List-backed page.</summary>
public class PagedList<T> : List<T>, IPagedList<T>
{
    /// <summary>
    /// nopCommerce makes the total optional and, without it, counts the rows and cuts them to the
    /// page; this stub needs the total and keeps every row given.
    /// </summary>
    public PagedList(IList<T> pageRows, int pageIndex, int pageSize, int totalCount)
    {
        pageSize = Math.Max(pageSize, 1);
        TotalCount = totalCount;
        TotalPages = totalCount / pageSize + (totalCount % pageSize > 0 ? 1 : 0);
        PageSize = pageSize;
        PageIndex = pageIndex;
        AddRange(pageRows);
    }

    public int PageIndex { get; }
    public int PageSize { get; }
    public int TotalCount { get; }
    public int TotalPages { get; }
    public bool HasPreviousPage => PageIndex > 0;
    public bool HasNextPage => PageIndex + 1 < TotalPages;
}

/// <summary>String helpers.</summary>
public static class CommonHelper
{
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;
        var cut = string.IsNullOrEmpty(postfix) ? maxLength : Math.Max(0, maxLength - postfix.Length);
        return str[..cut] + (postfix ?? string.Empty);
    }

    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;
        return System.Text.RegularExpressions.Regex.IsMatch(email.Trim(),
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
