using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data.Builders;

/// <summary>
/// Entity builder for migration redirect.
/// </summary>
public class MigrationRedirectBuilder : NopEntityBuilder<MigrationRedirect>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(MigrationRedirect.OldUrl)).AsString(2000).NotNullable()
             .WithColumn(nameof(MigrationRedirect.Status)).AsString(64).NotNullable()
             .WithColumn(nameof(MigrationRedirect.Message)).AsString(2000).NotNullable()
             .WithColumn(nameof(MigrationRedirect.Created)).AsString(100).Nullable();
    }
}
