/*
 * Declares the redirect table's columns: a required source path and status code, an optional
 * target URL, and a required UTC creation time.
 */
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
        // Paths and targets are capped at 2000 characters; DateTime2 keeps full precision for the
        // creation time.
        table.WithColumn(nameof(MigrationRedirect.SourcePath)).AsString(2000).NotNullable()
             .WithColumn(nameof(MigrationRedirect.StatusCode)).AsInt32().NotNullable()
             .WithColumn(nameof(MigrationRedirect.TargetUrl)).AsString(2000).Nullable()
             .WithColumn(nameof(MigrationRedirect.CreatedOnUtc)).AsDateTime2().NotNullable();
    }
}
