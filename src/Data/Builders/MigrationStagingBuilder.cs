/*
 * Declares the staging table's columns, holding per-run JSON keyed by an optional PrestaShop id,
 * with an optional error of up to 4000 characters.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data.Builders;

/// <summary>
/// Entity builder for migration staging.
/// </summary>
public class MigrationStagingBuilder : NopEntityBuilder<MigrationStaging>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // RunId is the sole required column; Json is unbounded so large payloads are not cut off
        // by a length cap.
        table.WithColumn(nameof(MigrationStaging.RunId)).AsInt32().NotNullable()
             .WithColumn(nameof(MigrationStaging.PrestashopId)).AsString(PrestashopMigrationDefaults.IdMaxLength).Nullable()
             .WithColumn(nameof(MigrationStaging.Json)).AsString(int.MaxValue).Nullable()
             .WithColumn(nameof(MigrationStaging.Error)).AsString(4000).Nullable();
    }
}
