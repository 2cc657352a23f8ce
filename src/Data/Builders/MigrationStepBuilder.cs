using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data.Builders;

/// <summary>
/// Entity builder for migration step.
/// </summary>
public class MigrationStepBuilder : NopEntityBuilder<MigrationStep>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(MigrationStep.Key)).AsString(500).Nullable()
             .WithColumn(nameof(MigrationStep.Payload)).AsString(4000).Nullable()
             .WithColumn(nameof(MigrationStep.Error)).AsString(1000).Nullable();
    }
}
