// Stand-in for nopCommerce: the async IQueryable / IAsyncEnumerable helpers the plugin calls,
// in the namespace the plugin's implicit usings reach.
using LinqToDB.Async;
using Nop.Core;

namespace System.Linq;

public static class AsyncIQueryableExtensions
{
    public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => AsyncExtensions.ToListAsync(source);

    public static Task<T[]> ToArrayAsync<T>(this IQueryable<T> source) => AsyncExtensions.ToArrayAsync(source);

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => AsyncExtensions.FirstOrDefaultAsync(source);

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
        AsyncExtensions.FirstOrDefaultAsync(source, predicate);

    public static Task<T> SingleOrDefaultAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate = null) =>
        predicate == null ? AsyncExtensions.SingleOrDefaultAsync(source) : AsyncExtensions.SingleOrDefaultAsync(source, predicate);

    public static Task<bool> AnyAsync<T>(this IQueryable<T> source) => AsyncExtensions.AnyAsync(source);

    public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
        AsyncExtensions.AnyAsync(source, predicate);

    public static Task<int> CountAsync<T>(this IQueryable<T> source) => AsyncExtensions.CountAsync(source);

    public static Task<int> CountAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
        AsyncExtensions.CountAsync(source, predicate);



    /// <summary>One page of the query with the total row count.</summary>
    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
    {
        if (source == null)
            return new PagedList<T>(new List<T>(), pageIndex, pageSize, 0);
        pageSize = Math.Max(pageSize, 1);
        var count = await source.CountAsync();
        var rows = new List<T>();
        if (!getOnlyTotalCount)
            rows = await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();
        return new PagedList<T>(rows, pageIndex, pageSize, count);
    }

    /// <summary>Projects each item with an async selector.</summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<T, TResult>(this IEnumerable<T> source, Func<T, ValueTask<TResult>> selector)
    {
        foreach (var item in source)
            yield return await selector(item);
    }

    public static async Task<List<T>> ToListAsync<T>(this IAsyncEnumerable<T> source)
    {
        var list = new List<T>();
        await foreach (var item in source)
            list.Add(item);
        return list;
    }
}
