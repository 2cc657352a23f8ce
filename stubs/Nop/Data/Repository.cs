// Stand-in for nopCommerce (Nop.Data): repositories over linq2db on one SQLite database file.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Mapping;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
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

    /// <summary>
    /// In this stub, getCacheKey and includeDeleted do nothing here or in GetByIdsAsync,
    /// GetAllAsync and GetAllPagedAsync. Nothing is cached, and rows marked Deleted are returned
    /// even when includeDeleted is false. nopCommerce's repository filters soft-deleted entities
    /// out in that case.
    /// </summary>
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

    /// <summary>
    /// publishEvent is ignored by every insert, update and delete here, so no event is raised.
    /// nopCommerce's repository publishes an inserted, updated or deleted entity event when it is
    /// true.
    /// </summary>
    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        using var context = _dataProvider.CreateDataContext();
        entity.Id = await context.InsertWithInt32IdentityAsync(entity);
    }

    /// <summary>
    /// This inserts the rows one at a time with no transaction, so a failure keeps the rows already
    /// inserted, and a null list throws NullReferenceException. nopCommerce checks the list for
    /// null and bulk-inserts it inside one transaction.
    /// </summary>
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

    /// <summary>
    /// The row is always removed here, even for entities that have a Deleted flag. nopCommerce's
    /// repository instead sets Deleted and updates the row when the entity is an
    /// ISoftDeletedEntity.
    /// </summary>
    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        using var context = _dataProvider.CreateDataContext();
        await context.DeleteAsync(entity);
        await CascadeDeletes.DeleteChildrenAsync(context, typeof(TEntity), [entity.Id]);
    }

    public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        foreach (var entity in entities)
            await DeleteAsync(entity, publishEvent);
    }

    public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        using var context = _dataProvider.CreateDataContext();
        var ids = await context.GetTable<TEntity>().Where(predicate).Select(e => e.Id).ToListAsync();
        var deleted = await context.GetTable<TEntity>().Where(predicate).DeleteAsync();
        await CascadeDeletes.DeleteChildrenAsync(context, typeof(TEntity), ids);
        return deleted;
    }
}

/// <summary>The rows deleted with their parent row, as the cascading foreign keys of the nopCommerce database
/// delete them: (parent, child, child column holding the parent id).</summary>
public static class CascadeDeletes
{
    private static readonly MethodInfo _deleteRows = typeof(CascadeDeletes).GetMethod(nameof(DeleteRowsAsync), BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Only these pairs cascade here. nopCommerce's schema has more cascading foreign keys, so rows
    /// of other tables that point at a deleted parent stay in place.
    /// </summary>
    private static readonly (Type Parent, Type Child, string Column)[] _rules =
    [
        (typeof(Order), typeof(OrderItem), nameof(OrderItem.OrderId)),
        (typeof(Order), typeof(OrderNote), nameof(OrderNote.OrderId)),
        (typeof(Order), typeof(Shipment), nameof(Shipment.OrderId)),
        (typeof(Order), typeof(DiscountUsageHistory), nameof(DiscountUsageHistory.OrderId)),
        (typeof(Shipment), typeof(ShipmentItem), nameof(ShipmentItem.ShipmentId)),
        (typeof(Product), typeof(ProductAttributeMapping), nameof(ProductAttributeMapping.ProductId)),
        (typeof(Product), typeof(ProductAttributeCombination), nameof(ProductAttributeCombination.ProductId)),
        (typeof(Product), typeof(ProductCategory), nameof(ProductCategory.ProductId)),
        (typeof(Product), typeof(ProductManufacturer), nameof(ProductManufacturer.ProductId)),
        (typeof(Product), typeof(ProductPicture), nameof(ProductPicture.ProductId)),
        (typeof(Product), typeof(TierPrice), nameof(TierPrice.ProductId)),
        (typeof(Product), typeof(ProductSpecificationAttribute), nameof(ProductSpecificationAttribute.ProductId)),
        (typeof(Product), typeof(ProductProductTagMapping), nameof(ProductProductTagMapping.ProductId)),
        (typeof(Product), typeof(StockQuantityHistory), nameof(StockQuantityHistory.ProductId)),
        (typeof(Product), typeof(RelatedProduct), nameof(RelatedProduct.ProductId1)),
        (typeof(Product), typeof(RelatedProduct), nameof(RelatedProduct.ProductId2)),
        (typeof(ProductAttribute), typeof(ProductAttributeMapping), nameof(ProductAttributeMapping.ProductAttributeId)),
        (typeof(ProductAttributeMapping), typeof(ProductAttributeValue), nameof(ProductAttributeValue.ProductAttributeMappingId)),
        (typeof(ProductAttributeCombination), typeof(ProductAttributeCombinationPicture), nameof(ProductAttributeCombinationPicture.ProductAttributeCombinationId)),
        (typeof(Picture), typeof(ProductPicture), nameof(ProductPicture.PictureId)),
        (typeof(Category), typeof(ProductCategory), nameof(ProductCategory.CategoryId)),
        (typeof(Manufacturer), typeof(ProductManufacturer), nameof(ProductManufacturer.ManufacturerId)),
        (typeof(SpecificationAttribute), typeof(SpecificationAttributeOption), nameof(SpecificationAttributeOption.SpecificationAttributeId)),
        (typeof(SpecificationAttributeOption), typeof(ProductSpecificationAttribute), nameof(ProductSpecificationAttribute.SpecificationAttributeOptionId)),
        (typeof(Customer), typeof(CustomerAddressMapping), nameof(CustomerAddressMapping.CustomerId)),
        (typeof(Customer), typeof(CustomerCustomerRoleMapping), nameof(CustomerCustomerRoleMapping.CustomerId)),
        (typeof(Customer), typeof(CustomerPassword), nameof(CustomerPassword.CustomerId)),
        (typeof(CustomerRole), typeof(CustomerCustomerRoleMapping), nameof(CustomerCustomerRoleMapping.CustomerRoleId)),
        (typeof(Address), typeof(CustomerAddressMapping), nameof(CustomerAddressMapping.AddressId)),
        (typeof(Discount), typeof(DiscountProductMapping), nameof(DiscountProductMapping.DiscountId)),
        (typeof(Discount), typeof(DiscountUsageHistory), nameof(DiscountUsageHistory.DiscountId))
    ];

    /// <summary>Deletes the child rows of the deleted parent rows, and theirs in turn.</summary>
    public static async Task DeleteChildrenAsync(DataContext context, Type parent, IList<int> parentIds)
    {
        if (parentIds.Count == 0)
            return;
        foreach (var rule in _rules.Where(rule => rule.Parent == parent))
            await (Task)_deleteRows.MakeGenericMethod(rule.Child).Invoke(null, [context, rule.Column, parentIds]);
    }

    private static async Task DeleteRowsAsync<TChild>(DataContext context, string column, IList<int> parentIds) where TChild : BaseEntity
    {
        var rows = context.GetTable<TChild>().Where(child => parentIds.Contains(Sql.Property<int>(child, column)));
        var ids = await rows.Select(child => child.Id).ToListAsync();
        await rows.DeleteAsync();
        await DeleteChildrenAsync(context, typeof(TChild), ids);
    }
}

/// <summary>Whether the database has been set up.</summary>
public static class DataSettingsManager
{
    /// <summary>
    /// Always true here. nopCommerce answers from its data settings and gives false while they hold
    /// no connection string.
    /// </summary>
    public static bool IsDatabaseInstalled() => true;
}
