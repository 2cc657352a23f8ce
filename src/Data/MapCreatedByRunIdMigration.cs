using FluentMigrator;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data;

/// <summary>
/// Adds the per-run <c>CreatedByRunId INT NOT NULL</c> column (default 0)
/// to the map table, next to the existing <c>Applied</c> flag.
///
/// Backfill: any map rows that existed before this migration are tagged
/// with run id 0 (legacy sentinel — "cannot attribute to a specific run").
///
/// The legacy <c>Applied</c> column is preserved.
/// </summary>
[NopMigration("2026/10/22 12:18:46:2948715", "MelveVo.PrestashopMigrationToolkit map column CreatedByRunId", MigrationProcessType.Update)]
public class MapCreatedByRunIdMigration : Migration
{
    private const string MapTable = "ZENDATRA_PrestashopMigration_Map";

    public override void Up()
    {
        if (!Schema.Table(MapTable).Column("Applied").Exists())
            return;
        if (Schema.Table(MapTable).Column("CreatedByRunId").Exists())
            return;

        Alter.Table(MapTable)
            .AddColumn("CreatedByRunId").AsInt32().NotNullable().WithDefaultValue(0);

        Execute.Sql(
            "UPDATE [ZENDATRA_PrestashopMigration_Map] "
          + "SET [CreatedByRunId] = 0 "
          + "WHERE [Applied] = 1 AND [CreatedByRunId] = 0");
    }

    public override void Down()
    {
        // Deliberately left empty. Removing CreatedByRunId on Down would
        // silently lose the per-run attribution. Treat this migration as
        // forward-only.
    }
}
