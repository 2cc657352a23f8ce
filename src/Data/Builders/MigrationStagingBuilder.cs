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
        table.WithColumn(nameof(MigrationStaging.RunId)).AsString(255).NotNullable()
             .WithColumn(nameof(MigrationStaging.Type)).AsString(255).Nullable()
             .WithColumn(nameof(MigrationStaging.Xml)).AsString(int.MaxValue).NotNullable()
             .WithColumn(nameof(MigrationStaging.Payload)).AsString(4000).Nullable();
    }
}
