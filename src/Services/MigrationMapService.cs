using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;

/// <summary>
/// Per-entity-type memo of migrated data: the source id -> nopCommerce id.
///
/// Identity comes from here, not from re-reading the source, so a rerun can skip entities
/// that are already mapped.
///
/// Keys are the staged string identity of a source row. The in-memory cache turns import work
/// into set-load-per-chunk + lookups rather than a query per entity.
/// </summary>
public class MigrationMapService
{
    // Upper bound for both the cached rows and the remembered misses. When a collection reaches
    // the cap it is emptied as a whole; a later lookup simply falls through to the database again.
    protected const int MaxCachedMaps = 300_000;

    protected readonly IRepository<MigrationMap> _mapRepository;
    protected readonly Dictionary<string, MigrationMap> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Keys that are known NOT to be mapped. A remembered miss short-circuits
    /// <see cref="GetAsync"/> and <see cref="GetManyAsync"/> without a database query.
    /// Markers are dropped when the id lands (<see cref="Remember"/>) and on <see cref="ClearCache"/>.
    /// </summary>
    protected readonly HashSet<string> _missing = new(StringComparer.Ordinal);

    public MigrationMapService(IRepository<MigrationMap> mapRepository)
    {
        _mapRepository = mapRepository;
    }

    protected static string Key(int storeId, string id) => $"{storeId}\u001f{id}";

    /// <summary>
    /// Caches the row and forgets the (possibly stale) missing marker. Evicts first if the cache
    /// is full: a just-landed row is exactly what a later resolver should find as a cache HIT.
    /// </summary>
    /// <param name="map">The row being cached.</param>
    protected void Remember(MigrationMap map)
    {
        if (_cache.Count >= MaxCachedMaps)
            _cache.Clear();

        var key = Key(map.StoreId, map.PrestashopId);
        _cache[key] = map;
        _missing.Remove(key);
    }

    public static string GetContentHash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json ?? string.Empty)));

    public virtual async Task<MigrationMap> GetAsync(int storeId, string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        var cacheKey = Key(storeId, id);
        if (_cache.TryGetValue(cacheKey, out var cached))
            return cached;

        // A remembered miss skips the repository query.
        if (_missing.Contains(cacheKey))
            return null;

        var map = await _mapRepository.Table
            .Where(m => m.StoreId == storeId && m.PrestashopId == id)
            .FirstOrDefaultAsync();

        if (map is null)
        {
            if (_missing.Count >= MaxCachedMaps)
                _missing.Clear();
            _missing.Add(cacheKey);
            return null;
        }

        Remember(map);
        return map;
    }

    public virtual async Task<int> GetNopIdAsync(int storeId, string id) =>
        (await GetAsync(storeId, id))?.NopEntityId ?? 0;

    /// <summary>
    /// Resolves many ids at once, the read-side counterpart of <see cref="PreloadAsync"/>: one
    /// <c>WHERE id IN (...)</c> per chunk instead of a <see cref="GetAsync"/> round-trip per id.
    /// Used to warm most of a task's referenced perimeter before a task.
    /// Cached ids are returned from the cache; known-missing ids are neither returned nor re-queried.
    /// Results come back in a <see cref="Dictionary{TKey,TValue}"/>; callers that resolve an id NOT
    /// in it use their existing per-id path.
    /// </summary>
    /// <param name="storeId">The store the source id belongs to.</param>
    /// <param name="ids">The source ids to resolve.</param>
    public virtual async Task<IDictionary<string, MigrationMap>> GetManyAsync(int storeId, IEnumerable<string> ids)
    {
        var result = new Dictionary<string, MigrationMap>(StringComparer.Ordinal);

        var pending = new List<string>();
        foreach (var raw in ids.Where(id => !string.IsNullOrEmpty(id)).Distinct())
        {
            var key = Key(storeId, raw);
            if (_cache.TryGetValue(key, out var cached))
                result[raw] = cached;
            // A known miss is not queried again.
            else if (!_missing.Contains(key))
                pending.Add(raw);
        }

        foreach (var chunk in pending.Chunk(PrestashopMigrationDefaults.SqlInChunk))
        {
            var rows = await _mapRepository.Table
                .Where(m => m.StoreId == storeId && chunk.Contains(m.PrestashopId))
                .ToListAsync();

            foreach (var map in rows)
            {
                Remember(map);
                result[map.PrestashopId] = map;
            }

            // Only ids that never landed become later dependency skips.
            foreach (var missing in chunk.Where(id => !result.ContainsKey(id)))
            {
                if (_missing.Count >= MaxCachedMaps)
                    _missing.Clear();
                _missing.Add(Key(storeId, missing));
            }
        }

        return result;
    }

    /// <summary>
    /// Reads one entity type's map rows, keyset-paged by map Id (ascending), into the cache
    /// while the cache is below its cap.
    /// </summary>
    /// <param name="storeId">The store to load.</param>
    /// <param name="entityType">The entity type to load.</param>
    public virtual async Task PreloadAsync(int storeId, PrestashopEntityType entityType)
    {
        var typeId = (int)entityType;
        var lastId = 0;

        while (_cache.Count < MaxCachedMaps)
        {
            var batch = await _mapRepository.Table
                .Where(m => m.StoreId == storeId && m.EntityTypeId == typeId && m.Id > lastId)
                .OrderBy(m => m.Id)
                .Take(5_000)
                .ToListAsync();

            if (batch.Count == 0)
                break;

            foreach (var map in batch)
                Remember(map);

            lastId = batch.Last().Id;
        }
    }

    /// <summary>
    /// Finds the most recent map row for an existing nop row, optionally restricted to one store.
    /// </summary>
    /// <param name="storeId">The store to search.</param>
    /// <param name="entityType">The entity type to search.</param>
    /// <param name="nopEntityId">The nopCommerce entity id to look up.</param>
    public virtual async Task<MigrationMap> GetByNopIdAsync(int? storeId, PrestashopEntityType entityType, int nopEntityId)
    {
        var typeId = (int)entityType;

        var query = _mapRepository.Table
            .Where(m => m.EntityTypeId == typeId && m.NopEntityId == nopEntityId);

        if (storeId.HasValue)
            query = query.Where(m => m.StoreId == storeId.Value);

        return await query
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>Finds a map row by handle within a store and entity type.</summary>
    /// <param name="storeId">The store to search.</param>
    /// <param name="entityType">The entity type to search.</param>
    /// <param name="handle">The handle to look up.</param>
    public virtual async Task<MigrationMap> GetByHandleAsync(int storeId, PrestashopEntityType entityType, string handle)
    {
        if (string.IsNullOrWhiteSpace(handle))
            return null;

        var typeId = (int)entityType;
        var value = handle.Trim().ToLowerInvariant();

        // Latest write wins a handle collision: ORDER BY Id DESC makes a repeated handle return
        // the most-recent row.
        return await _mapRepository.Table
            .Where(m => m.StoreId == storeId && m.EntityTypeId == typeId && m.Handle == value)
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>Finds a map row by numeric identity: the source's own id when a link carries
    /// one instead of a handle. Synthetic (string) ids never match: they are not source numbers.</summary>
    /// <param name="storeId">The store to search.</param>
    /// <param name="entityType">The entity type to search.</param>
    /// <param name="numericId">The numeric source id to look up.</param>
    public virtual async Task<MigrationMap> GetByNumericIdAsync(int storeId, PrestashopEntityType entityType, long numericId)
    {
        if (numericId <= 0)
            return null;

        var typeId = (int)entityType;

        return await _mapRepository.Table
            .Where(m => m.StoreId == storeId && m.EntityTypeId == typeId && m.PrestashopNumericId == numericId)
            .OrderBy(m => m.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>Returns every map row for a store/type, oldest first.</summary>
    /// <param name="storeId">The store to read.</param>
    /// <param name="entityType">The entity type to read.</param>
    public virtual async Task<IList<MigrationMap>> GetByTypeAsync(int storeId, PrestashopEntityType entityType)
    {
        var typeId = (int)entityType;

        return await _mapRepository.Table
            .Where(m => m.StoreId == storeId && m.EntityTypeId == typeId)
            .OrderBy(m => m.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Pages map rows of the given entity types for the undo pass, by keyset on the primary key.
    /// When <paramref name="runId"/> is positive only rows created by that run are returned.
    /// No OFFSET: deletion shrinks the set under any OFFSET pager.
    /// </summary>
    /// <param name="runId">The run whose rows to read, or zero for every run.</param>
    /// <param name="storeId">The store to read.</param>
    /// <param name="entityTypes">The entity types to include.</param>
    /// <param name="afterId">The keyset cursor; rows with a map Id greater than this are returned.</param>
    /// <param name="batchSize">The maximum rows returned per keyset page.</param>
    public virtual async Task<IList<MigrationMap>> GetForUndoAsync(int runId, int storeId, PrestashopEntityType[] entityTypes, int afterId, int batchSize)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToArray();

        var query = _mapRepository.Table
            .Where(m =>
                m.StoreId == storeId &&
                typeIds.Contains(m.EntityTypeId) &&
                m.Id > afterId);

        if (runId > 0)
            query = query.Where(m => m.CreatedByRunId == runId);

        return await query
            .OrderBy(m => m.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>Counts the map rows an undo would touch.</summary>
    /// <param name="runId">The run to count, or zero for every run.</param>
    /// <param name="storeId">The store to count.</param>
    public virtual async Task<int> CountForUndoAsync(int runId, int storeId)
    {
        var query = _mapRepository.Table
            .Where(m => m.StoreId == storeId);

        if (runId > 0)
            query = query.Where(m => m.CreatedByRunId == runId);

        return await query.CountAsync();
    }

    /// <summary>Creates or updates a <see cref="MigrationMap"/> row and refreshes its cache entry.</summary>
    /// <param name="storeId">The store to save the row to.</param>
    /// <param name="entityType">The entity type of the row.</param>
    /// <param name="id">The id of the row to save.</param>
    /// <param name="nopEntityName">The nopCommerce entity name.</param>
    /// <param name="nopEntityId">The nopCommerce entity id.</param>
    /// <param name="runId">The run id to save the row under.</param>
    /// <param name="createdByPlugin">Whether the row was created by the plugin.</param>
    /// <param name="handle">An optional URL slug.</param>
    /// <param name="parentNopEntityId">An optional parent nopCommerce id.</param>
    /// <param name="prestashopUpdatedAtUtc">An optional source row change timestamp.</param>
    /// <param name="contentHash">An optional source projection hash.</param>
    /// <param name="extraJson">Optional extra data as JSON.</param>
    public virtual async Task<MigrationMap> SaveAsync(
        int storeId,
        PrestashopEntityType entityType,
        string id,
        string nopEntityName,
        int nopEntityId,
        int runId,
        bool createdByPlugin,
        string handle = null,
        int parentNopEntityId = 0,
        DateTime? prestashopUpdatedAtUtc = null,
        string contentHash = null,
        string extraJson = null)
    {
        // Canonicalize at the storage boundary so direct callers cannot split one row across
        // two representations.
        id = PrestashopId.StagingId(id);

        var map = await GetAsync(storeId, id);
        var now = DateTime.UtcNow;

        if (map is null)
        {
            map = new MigrationMap
            {
                StoreId = storeId,
                EntityType = entityType,
                PrestashopId = id,
                PrestashopNumericId = id.StartsWith(PrestashopMigrationDefaults.SyntheticIdPrefix, StringComparison.Ordinal)
                    ? 0
                    : PrestashopId.NumericId(id),
                CreatedByPlugin = createdByPlugin,
                CreatedByRunId = runId,
                CreatedOnUtc = now
            };
        }

        map.EntityType = entityType;
        map.NopEntityName = nopEntityName;
        map.NopEntityId = nopEntityId;
        map.RunId = runId;
        map.UpdatedOnUtc = now;

        if (parentNopEntityId > 0)
            map.ParentNopEntityId = parentNopEntityId;

        if (handle is not null)
            map.Handle = CommonHelper.EnsureMaximumLength(handle.Trim().ToLowerInvariant(), 400);

        if (prestashopUpdatedAtUtc.HasValue)
            map.PrestashopUpdatedAtUtc = prestashopUpdatedAtUtc;

        if (contentHash is not null)
            map.ContentHash = contentHash;

        if (extraJson is not null)
            map.ExtraJson = extraJson;

        if (map.Id == 0)
            await _mapRepository.InsertAsync(map, false);
        else
            await _mapRepository.UpdateAsync(map, false);

        Remember(map);

        return map;
    }

    /// <summary>Searches map rows with optional filters, paginated, newest first.</summary>
    /// <param name="storeId">An optional store id filter.</param>
    /// <param name="entityTypeId">An optional entity type filter.</param>
    /// <param name="runId">An optional run id filter.</param>
    /// <param name="searchText">Optional free text matched against ids and handles.</param>
    /// <param name="pageIndex">The zero-based page index.</param>
    /// <param name="pageSize">The number of rows per page.</param>
    public virtual async Task<IPagedList<MigrationMap>> SearchAsync(
        int? storeId = null,
        int? entityTypeId = null,
        int? runId = null,
        string searchText = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        var query = _mapRepository.Table;

        if (storeId.HasValue)
            query = query.Where(m => m.StoreId == storeId.Value);

        if (entityTypeId.HasValue)
            query = query.Where(m => m.EntityTypeId == entityTypeId.Value);

        if (runId.HasValue)
            query = query.Where(m => m.RunId == runId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();

            if (long.TryParse(text, out var number))
            {
                var nopId = number <= int.MaxValue ? (int)number : -1;
                query = query.Where(m => m.PrestashopNumericId == number || m.NopEntityId == nopId);
            }
            else
            {
                var lower = text.ToLowerInvariant();
                query = query.Where(m =>
                    m.PrestashopId.Contains(text) ||
                    m.Handle.Contains(lower));
            }
        }

        return await query
            .OrderByDescending(m => m.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>Returns a <see cref="MigrationMap"/> row by its surrogate id.</summary>
    /// <param name="id">The surrogate id of the row.</param>
    public virtual async Task<MigrationMap> GetByIdAsync(int id) =>
        await _mapRepository.GetByIdAsync(id);

    public virtual async Task DeleteAsync(MigrationMap map)
    {
        _cache.Remove(Key(map.StoreId, map.PrestashopId));

        await _mapRepository.DeleteAsync(map, false);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // Whole-cache clear, not per map: only surrogate ids are passed in, so the cache keys
        // of the deleted rows are not known here.
        _cache.Clear();

        foreach (var chunk in ids.Chunk(PrestashopMigrationDefaults.SqlInChunk))
        {
            await _mapRepository.DeleteAsync(m => chunk.Contains(m.Id));
        }
    }

    /// <summary>Counts a run's map rows grouped by entity type.</summary>
    /// <param name="runId">The run to count.</param>
    public virtual async Task<IDictionary<PrestashopEntityType, int>> CountByRunAsync(int runId)
    {
        var rows = await _mapRepository.Table
            .Where(m => m.RunId == runId)
            .GroupBy(m => m.EntityTypeId)
            .Select(g => new
            {
                EntityTypeId = g.Key,
                Count = g.Count()
            })
            .ToListAsync();

        return rows.ToDictionary(item => (PrestashopEntityType)item.EntityTypeId, item => item.Count);
    }

    /// <summary>
    /// Drops cached map rows and remembered misses.
    /// </summary>
    public virtual void ClearCache()
    {
        _cache.Clear();
        _missing.Clear();
    }
}
