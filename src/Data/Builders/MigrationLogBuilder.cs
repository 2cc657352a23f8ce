/*
 * Describes the migration log table's columns for the table-creation step: each row must reference
 * a run and carry a message of up to 4000 characters, while details are optional.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data.Builders;

/// <summary>
/// Entity builder for migration log.
/// </summary>
public class MigrationLogBuilder : NopEntityBuilder<MigrationLog>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // int.MaxValue requests unbounded text.
        table.WithColumn(nameof(MigrationLog.RunId)).AsInt32().NotNullable()
             .WithColumn(nameof(MigrationLog.Message)).AsString(4000).NotNullable()
             .WithColumn(nameof(MigrationLog.Details)).AsString(int.MaxValue).Nullable();
    }
}
