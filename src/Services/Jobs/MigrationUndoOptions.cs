/*
 * Reads the undo settings of a job from its JSON options string: the id of the run to undo and
 * whether to delete hard.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

public static class MigrationUndoOptions
{
    public const string UndoRunIdKey = "UndoRunId";
    public const string HardDeleteKey = "UndoHardDelete";

    /// <summary>
    /// Null, blank or unparsable input gives (0, false). Each missing key falls back on its own, to
    /// 0 or to false.
    /// </summary>
    public static (int UndoRunId, bool HardDelete) Read(string? optionsJson)
    {
        if (string.IsNullOrWhiteSpace(optionsJson))
            return (0, false);

        try
        {
            var json = JObject.Parse(optionsJson);
            return (json.Value<int?>(UndoRunIdKey) ?? 0, json.Value<bool?>(HardDeleteKey) ?? false);
        }
        catch (JsonException)
        {
            return (0, false);
        }
    }
}
