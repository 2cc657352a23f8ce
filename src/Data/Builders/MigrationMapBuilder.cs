/*
 * Declares the migration map table's columns, linking a run and PrestaShop id to a nopCommerce
 * entity name and id, with an optional handle and extra JSON.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data.Builders;

/// <summary>
/// Entity builder for migration map.
/// </summary>
public class MigrationMapBuilder : NopEntityBuilder<MigrationMap>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // NopEntityId is required yet defaults to 0, so inserts omitting it store 0; PrestashopId
        // shares its length limit with the staging table.
        table.WithColumn(nameof(MigrationMap.RunId)).AsInt32().NotNullable()
             .WithColumn(nameof(MigrationMap.Handle)).AsString(400).Nullable()
             .WithColumn(nameof(MigrationMap.NopEntityName)).AsString(100).Nullable()
             .WithColumn(nameof(MigrationMap.PrestashopId)).AsString(PrestashopMigrationDefaults.IdMaxLength).Nullable()
             .WithColumn(nameof(MigrationMap.NopEntityId)).AsInt32().NotNullable().WithDefaultValue(0)
             .WithColumn(nameof(MigrationMap.ExtraJson)).AsString(int.MaxValue).Nullable();
    }
}
