/*
 * Tells nopCommerce's data mapping which table name to use for each of the six migration entity
 * types, through INameCompatibility; no column names are renamed.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data;

/// <summary>
/// Name compatibility: maps each plugin entity type to its table name.
/// </summary>
public class BaseNameCompatibility : INameCompatibility
{
    /// <summary>
    /// Expression-bodied, so every read builds a new dictionary keyed by CLR entity type, with the
    /// table-name constants as values.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(MigrationRun), PrestashopMigrationDefaults.MigrationRunTable },
        { typeof(MigrationStep), PrestashopMigrationDefaults.MigrationStepTable },
        { typeof(MigrationStaging), PrestashopMigrationDefaults.MigrationStagingTable },
        { typeof(MigrationMap), PrestashopMigrationDefaults.MigrationMapTable },
        { typeof(MigrationRedirect), PrestashopMigrationDefaults.MigrationRedirectTable },
        { typeof(MigrationLog), PrestashopMigrationDefaults.MigrationLogTable }
    };

    /// <summary>
    /// Always an empty dictionary, so every column keeps its default mapped name.
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();
}
