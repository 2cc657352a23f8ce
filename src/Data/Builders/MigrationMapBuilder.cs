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
        table.WithColumn(nameof(MigrationMap.RunId)).AsString(255).NotNullable()
             .WithColumn(nameof(MigrationMap.SourceUrl)).AsString(400).Nullable()
             .WithColumn(nameof(MigrationMap.Type)).AsString(100).NotNullable()
             .WithColumn(nameof(MigrationMap.SourceId)).AsString(64).Nullable()
             .WithColumn(nameof(MigrationMap.TargetId)).AsInt32().NotNullable().WithDefaultValue(0)
             .WithColumn(nameof(MigrationMap.Payload)).AsString(int.MaxValue).Nullable();
    }
}
