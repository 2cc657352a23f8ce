/*
 * Creates the plugin's six tables for migration runs, steps, staging rows, id maps, redirects and
 * log entries, then adds their indexes, and drops the tables again on removal. Up creates every
 * missing table from its entity mapping before building any index, since an index needs its table
 * to exist. Each table and index sits behind an existence check, so running Up against a partly
 * built schema adds only what is missing. Down removes the tables one at a time and skips any that
 * are absent.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data;

/// <summary>
/// Registered as an installation migration, so it runs when the plugin's schema is installed.
/// </summary>
[NopMigration("2026/10/21 09:36:14:7259381", "MelveVo.PrestashopMigrationToolkit base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// These names drive the existence checks, index targets and drops, while the tables themselves
    /// are created from the entity types, so each string must match the name its type maps to, or
    /// the checks and drops will not find the table.
    /// </summary>
    private const string RunTableName = "ZENDATRA_PrestashopMigration_Run";
    private const string StepTableName = "ZENDATRA_PrestashopMigration_Step";
    private const string StagingTableName = "ZENDATRA_PrestashopMigration_Staging";
    private const string MapTableName = "ZENDATRA_PrestashopMigration_Map";
    private const string RedirectTableName = "ZENDATRA_PrestashopMigration_Redirect";
    private const string LogTableName = "ZENDATRA_PrestashopMigration_Log";

    #region Methods

    public override void Up()
    {
        if (!Schema.Table(RunTableName).Exists())
        {
            Create.TableFor<MigrationRun>();
        }
        if (!Schema.Table(StepTableName).Exists())
        {
            Create.TableFor<MigrationStep>();
        }
        if (!Schema.Table(StagingTableName).Exists())
        {
            Create.TableFor<MigrationStaging>();
        }
        if (!Schema.Table(MapTableName).Exists())
        {
            Create.TableFor<MigrationMap>();
        }
        if (!Schema.Table(RedirectTableName).Exists())
        {
            Create.TableFor<MigrationRedirect>();
        }
        if (!Schema.Table(LogTableName).Exists())
        {
            Create.TableFor<MigrationLog>();
        }
        // Leads with StoreId and then StartedOnUtc, so runs for one store can be read in
        // start-time order.
        if (!IndexExists(RunTableName, "IX_MigrationRun_TenantId_StartedOnUtc"))
          Create.Index("IX_MigrationRun_TenantId_StartedOnUtc").OnTable(RunTableName).OnColumn(nameof(MigrationRun.StoreId)).Ascending().OnColumn(nameof(MigrationRun.StartedOnUtc)).Ascending().WithOptions().NonClustered();
        if (!IndexExists(RunTableName, "IX_MigrationRun_Status"))
          Create.Index("IX_MigrationRun_Status").OnTable(RunTableName).OnColumn(nameof(MigrationRun.StatusId)).Descending().WithOptions().NonClustered();
        // Unique on RunId plus StepTypeId, so a run holds at most one step row per step type, and
        // inserting a second row of the same type for the same run fails.
        if (!IndexExists(StepTableName, "IX_MigrationStep_TenantId_RunId_Ordering"))
          Create.Index("IX_MigrationStep_TenantId_RunId_Ordering").OnTable(StepTableName).OnColumn(nameof(MigrationStep.RunId)).Ascending().OnColumn(nameof(MigrationStep.StepTypeId)).Ascending().WithOptions().Unique().WithOptions().NonClustered();
        // Not unique, so the schema allows the same PrestaShop id and entity type to be staged
        // more than once within a run, while lookups by those three columns stay indexed.
        if (!IndexExists(StagingTableName, "IX_MigrationStaging_TenantId_RunId_EntityType_SourceKey"))
          Create.Index("IX_MigrationStaging_TenantId_RunId_EntityType_SourceKey").OnTable(StagingTableName).OnColumn(nameof(MigrationStaging.RunId)).Ascending().OnColumn(nameof(MigrationStaging.EntityTypeId)).Ascending().OnColumn(nameof(MigrationStaging.PrestashopId)).Ascending().WithOptions().NonClustered();
        if (!IndexExists(StagingTableName, "IX_MigrationStaging_TenantId_RunId_Status"))
          Create.Index("IX_MigrationStaging_TenantId_RunId_Status").OnTable(StagingTableName).OnColumn(nameof(MigrationStaging.RunId)).Ascending().OnColumn(nameof(MigrationStaging.StatusId)).Ascending().WithOptions().NonClustered();
        // Supports finding staging rows of a run by the nopCommerce entity they were written to.
        if (!IndexExists(StagingTableName, "IX_MigrationStaging_TenantId_RunId_MappedEntityId"))
          Create.Index("IX_MigrationStaging_TenantId_RunId_MappedEntityId").OnTable(StagingTableName).OnColumn(nameof(MigrationStaging.RunId)).Ascending().OnColumn(nameof(MigrationStaging.NopEntityId)).Ascending().WithOptions().NonClustered();
        // Unique per store, entity type and PrestaShop id, so each source record maps once per
        // store; a second map row for store 1 with the same entity type and id is rejected.
        if (!IndexExists(MapTableName, "IX_MigrationMap_TenantId_EntityType_SourceKey"))
          Create.Index("IX_MigrationMap_TenantId_EntityType_SourceKey").OnTable(MapTableName).OnColumn(nameof(MigrationMap.StoreId)).Ascending().OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending().OnColumn(nameof(MigrationMap.PrestashopId)).Ascending().WithOptions().Unique().WithOptions().NonClustered();
        if (!IndexExists(MapTableName, "IX_MigrationMap_TenantId_ContentHash"))
          Create.Index("IX_MigrationMap_TenantId_ContentHash").OnTable(MapTableName).OnColumn(nameof(MigrationMap.StoreId)).Ascending().OnColumn(nameof(MigrationMap.ContentHash)).Ascending().WithOptions().NonClustered();
        if (!IndexExists(MapTableName, "IX_MigrationMap_TenantId_EntityType_LastImportedOnUtc"))
          Create.Index("IX_MigrationMap_TenantId_EntityType_LastImportedOnUtc").OnTable(MapTableName).OnColumn(nameof(MigrationMap.StoreId)).Ascending().OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending().OnColumn(nameof(MigrationMap.UpdatedOnUtc)).Ascending().WithOptions().NonClustered();
        if (!IndexExists(MapTableName, "IX_MigrationMap_TenantId_EntityType_SourceKey_Lookup"))
          Create.Index("IX_MigrationMap_TenantId_EntityType_SourceKey_Lookup").OnTable(MapTableName).OnColumn(nameof(MigrationMap.StoreId)).Ascending().OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending().OnColumn(nameof(MigrationMap.PrestashopId)).Ascending().WithOptions().NonClustered();
        if (!IndexExists(MapTableName, "IX_MigrationMap_TenantId"))
          Create.Index("IX_MigrationMap_TenantId").OnTable(MapTableName).OnColumn(nameof(MigrationMap.StoreId)).Ascending().WithOptions().NonClustered();
        // Uniqueness is on the stored path hash rather than the path text, giving one redirect per
        // store for each hashed source path.
        if (!IndexExists(RedirectTableName, "IX_MigrationRedirect_TenantId_SourceUrl"))
          Create.Index("IX_MigrationRedirect_TenantId_SourceUrl").OnTable(RedirectTableName).OnColumn(nameof(MigrationRedirect.StoreId)).Ascending().OnColumn(nameof(MigrationRedirect.SourcePathHash)).Ascending().WithOptions().Unique().WithOptions().NonClustered();
        if (!IndexExists(RedirectTableName, "IX_MigrationRedirect_TenantId"))
          Create.Index("IX_MigrationRedirect_TenantId").OnTable(RedirectTableName).OnColumn(nameof(MigrationRedirect.StoreId)).Ascending().WithOptions().NonClustered();
        // Orders log entries within a run by creation time.
        if (!IndexExists(LogTableName, "IX_MigrationLog_TenantId_CreatedOnUtc"))
          Create.Index("IX_MigrationLog_TenantId_CreatedOnUtc").OnTable(LogTableName).OnColumn(nameof(MigrationLog.RunId)).Ascending().OnColumn(nameof(MigrationLog.CreatedOnUtc)).Ascending().WithOptions().NonClustered();
        // Descending on CreatedOnUtc so scans that start from the newest entries, across all runs,
        // can read the index in its stored order.
        if (!IndexExists(LogTableName, "IX_MigrationLog_TenantId"))
          Create.Index("IX_MigrationLog_TenantId").OnTable(LogTableName).OnColumn(nameof(MigrationLog.CreatedOnUtc)).Descending().WithOptions().NonClustered();
    }

    /// <summary>
    /// Shared check that keeps each index creation in Up re-runnable.
    /// </summary>
    private bool IndexExists(string tableName, string indexName)
    {
        return Schema.Table(tableName).Index(indexName).Exists();
    }

    public override void Down()
    {
        var tables = new[]
        {
            RunTableName,
            StepTableName,
            StagingTableName,
            MapTableName,
            RedirectTableName,
            LogTableName,
        };

        foreach (var table in tables)
        {
            // Skipping missing tables lets Down finish even after an Up that created only some of
            // them.
            if (Schema.Table(table).Exists())
            {
                Delete.Table(table);
            }
        }
    }
    #endregion
}
