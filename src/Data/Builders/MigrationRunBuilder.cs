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
        table.WithColumn(nameof(MigrationRun.Source)).AsString(500).Nullable()
             .WithColumn(nameof(MigrationRun.Options)).AsString(int.MaxValue).Nullable()
             .WithColumn(nameof(MigrationRun.Summary)).AsString(4000).Nullable()
             .WithColumn(nameof(MigrationRun.ReportHtml)).AsString(int.MaxValue).Nullable()
             .WithColumn(nameof(MigrationRun.Created)).AsString(100).Nullable();
    }
}
