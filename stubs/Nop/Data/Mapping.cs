// Stand-in for nopCommerce (Nop.Data.Mapping, .Migrations, .Extensions): table names, entity
// builders, the migration attribute and Create.TableFor<T>().
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Model;
using FluentMigrator.Infrastructure;
using Nop.Core;

namespace Nop.Data.Mapping
{
    /// <summary>Table and column names that differ from the entity's.</summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>Shapes the columns of an entity's table.</summary>
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }

}

namespace Nop.Data.Mapping.Builders
{
    /// <summary>Entity builder: the columns that differ from the defaults of the entity's properties.</summary>
    public abstract class NopEntityBuilder<TEntity> : Nop.Data.Mapping.IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>Marks a migration with its version (from the date text) and when it runs.</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(GetVersion(dateTime), description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }

        private static long GetVersion(string dateTime)
        {
            var digits = new string(dateTime.Where(char.IsDigit).ToArray());
            return long.Parse(digits.Length > 17 ? digits[..17] : digits);
        }
    }
}

namespace Nop.Data.Extensions
{
    using Nop.Data.Mapping;

    public static class FluentMigratorExtensions
    {
        /// <summary>Entity builders and table names, set by the host.</summary>
        public static Func<Type, IEntityBuilder> BuilderResolver { get; set; } = _ => null;
        public static Func<Type, string> TableNameResolver { get; set; } = type => type.Name;

        /// <summary>Creates the entity's table: a column for each stored property, then the
        /// entity builder's columns (a builder column replaces the property column of that name).</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var builder = expressionRoot.Table(TableNameResolver(type)) as CreateTableExpressionBuilder;
            var expression = GetExpression(builder);

            builder.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.Name == nameof(BaseEntity.Id) || !NopDataProvider.IsColumn(property))
                    continue;
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var nullable = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;
                var column = builder.WithColumn(property.Name);
                var typed = propertyType == typeof(string) ? column.AsString(int.MaxValue)
                    : propertyType == typeof(int) ? column.AsInt32()
                    : propertyType == typeof(long) ? column.AsInt64()
                    : propertyType == typeof(short) || propertyType == typeof(byte) ? column.AsInt16()
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(double) || propertyType == typeof(float) ? column.AsDouble()
                    : propertyType == typeof(DateTime) || propertyType == typeof(DateTimeOffset) ? column.AsDateTime2()
                    : propertyType == typeof(Guid) ? column.AsGuid()
                    : propertyType == typeof(TimeSpan) ? column.AsTime()
                    : column.AsBinary(int.MaxValue);
                if (nullable)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }

            BuilderResolver(type)?.MapEntity(builder);

            // keep the last definition of each column, at the place of the first
            var columns = expression.Columns.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last()).ToList();
            expression.Columns.Clear();
            foreach (var column in columns)
                expression.Columns.Add(column);
        }

        private static CreateTableExpression GetExpression(CreateTableExpressionBuilder builder)
        {
            return (CreateTableExpression)typeof(CreateTableExpressionBuilder)
                .GetProperty("Expression", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(builder);
        }
    }
}
