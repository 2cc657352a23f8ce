// Stand-in for nopCommerce (Nop.Data): repositories over linq2db on one SQLite database file.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Mapping;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>Entity store.</summary>
public interface IRepository<TEntity> where TEntity : BaseEntity
{
    IQueryable<TEntity> Table { get; }
    Task<TEntity> GetByIdAsync(int? id, Func<object, object> getCacheKey = null, bool includeDeleted = true);
    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, Func<object, object> getCacheKey = null, bool includeDeleted = true);
    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<object, object> getCacheKey = null, bool includeDeleted = true);
    Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true);
    Task InsertAsync(TEntity entity, bool publishEvent = true);
    Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);
    Task UpdateAsync(TEntity entity, bool publishEvent = true);
    Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
    Task DeleteAsync(TEntity entity, bool publishEvent = true);
    Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}

/// <summary>Opens data contexts on the configured database with the entity mappings.</summary>
public class NopDataProvider
{
    private static readonly Type[] _scalarTypes =
    [
        typeof(string), typeof(int), typeof(long), typeof(short), typeof(byte), typeof(bool), typeof(decimal),
        typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset), typeof(Guid), typeof(byte[]), typeof(TimeSpan)
    ];

    public NopDataProvider(string connectionString, IEnumerable<Type> entityTypes, IEnumerable<INameCompatibility> nameCompatibilities)
    {
        ConnectionString = connectionString;
        TableNames = new Dictionary<Type, string>();
        foreach (var compatibility in nameCompatibilities)
            foreach (var pair in compatibility.TableNames)
                TableNames[pair.Key] = pair.Value;

        var schema = new MappingSchema();
        var builder = new FluentMappingBuilder(schema);
        foreach (var type in entityTypes)
        {
            builder.HasAttribute(type, new TableAttribute(GetTableName(type)) { IsColumnAttributeRequired = false });
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!IsColumn(property))
                    builder.HasAttribute(property, new NotColumnAttribute());
                else if (property.Name == nameof(BaseEntity.Id))
                {
                    builder.HasAttribute(property, new PrimaryKeyAttribute());
                    builder.HasAttribute(property, new IdentityAttribute());
                }
            }
        }
        builder.Build();
        Options = new DataOptions().UseSQLite(connectionString).UseMappingSchema(schema);
    }

    public string ConnectionString { get; }
    public DataOptions Options { get; }
    public Dictionary<Type, string> TableNames { get; }

    public string GetTableName(Type type) => TableNames.TryGetValue(type, out var name) ? name : type.Name;

    /// <summary>A stored property: public, read/write, of a scalar type (enum wrappers are not stored).</summary>
    public static bool IsColumn(PropertyInfo property)
    {
        if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
            return false;
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        return _scalarTypes.Contains(type);
    }

    public DataContext CreateDataContext() => new(Options);
}

/// <summary>linq2db repository; each call uses its own data context.</summary>
public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly NopDataProvider _dataProvider;
    private readonly Lazy<DataContext> _queryContext;

    public EntityRepository(NopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
        _queryContext = new Lazy<DataContext>(dataProvider.CreateDataContext);
    }

    public IQueryable<TEntity> Table => _queryContext.Value.GetTable<TEntity>();

    public async Task<TEntity> GetByIdAsync(int? id, Func<object, object> getCacheKey = null, bool includeDeleted = true)
    {
        if (!id.HasValue || id.Value == 0)
            return null;
        using var context = _dataProvider.CreateDataContext();
        return await context.GetTable<TEntity>().FirstOrDefaultAsync(e => e.Id == id.Value);
    }

    public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, Func<object, object> getCacheKey = null, bool includeDeleted = true)
    {
        if (ids == null || ids.Count == 0)
            return new List<TEntity>();
        using var context = _dataProvider.CreateDataContext();
        var rows = await context.GetTable<TEntity>().Where(e => ids.Contains(e.Id)).ToListAsync();
        return ids.Select(id => rows.FirstOrDefault(e => e.Id == id)).Where(e => e != null).ToList();
    }

    public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<object, object> getCacheKey = null, bool includeDeleted = true)
    {
        using var context = _dataProvider.CreateDataContext();
        IQueryable<TEntity> query = context.GetTable<TEntity>();
        return await (func?.Invoke(query) ?? query).ToListAsync();
    }

    public async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true)
    {
        using var context = _dataProvider.CreateDataContext();
        IQueryable<TEntity> query = context.GetTable<TEntity>();
        return await (func?.Invoke(query) ?? query).ToPagedListAsync(pageIndex, pageSize, getOnlyTotalCount);
    }

    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        using var context = _dataProvider.CreateDataContext();
        entity.Id = await context.InsertWithInt32IdentityAsync(entity);
    }

    public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        foreach (var entity in entities)
            await InsertAsync(entity, publishEvent);
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        using var context = _dataProvider.CreateDataContext();
        await context.UpdateAsync(entity);
    }

    public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        foreach (var entity in entities)
            await UpdateAsync(entity, publishEvent);
    }

    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        using var context = _dataProvider.CreateDataContext();
        await context.DeleteAsync(entity);
    }

    public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        foreach (var entity in entities)
            await DeleteAsync(entity, publishEvent);
    }

    public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        using var context = _dataProvider.CreateDataContext();
        return await context.GetTable<TEntity>().Where(predicate).DeleteAsync();
    }
}

/// <summary>Whether the database has been set up.</summary>
public static class DataSettingsManager
{
    public static bool IsDatabaseInstalled() => true;
}
