/*
 * Declares three optional migration step columns: message, extraction cursor and last error,
 * capped at 500, 4000 and 1000 characters.
 */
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
        // All three are nullable, so a step row can exist before any is set.
        table.WithColumn(nameof(MigrationStep.Message)).AsString(500).Nullable()
             .WithColumn(nameof(MigrationStep.ExtractCursor)).AsString(4000).Nullable()
             .WithColumn(nameof(MigrationStep.LastError)).AsString(1000).Nullable();
    }
}
