/*
 * Declares the migration run table's columns: an optional shop URL, three unbounded optional text
 * fields for options, summary and last error, and a required UTC creation time.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data.Builders;

/// <summary>
/// Entity builder for migration run.
/// </summary>
public class MigrationRunBuilder : NopEntityBuilder<MigrationRun>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Only CreatedOnUtc is required, so a run row can exist before options, summary or error
        // are set.
        table.WithColumn(nameof(MigrationRun.ShopUrl)).AsString(500).Nullable()
             .WithColumn(nameof(MigrationRun.OptionsJson)).AsString(int.MaxValue).Nullable()
             .WithColumn(nameof(MigrationRun.SummaryJson)).AsString(int.MaxValue).Nullable()
             .WithColumn(nameof(MigrationRun.LastError)).AsString(int.MaxValue).Nullable()
             .WithColumn(nameof(MigrationRun.CreatedOnUtc)).AsDateTime2().NotNullable();
    }
}
