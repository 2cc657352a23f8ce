/*
 * Handed to every step of a run: steps read the run, settings, store, currencies and language
 * mappings from it and can leave results for later steps in Bag. GetOrAddAsync memoizes async
 * lookups by key in that bag for the life of the context. PsDate and Lang forward to
 * PrestashopJson with ShopTimeZone and DefaultPsLanguageId, so both must be set before any step
 * parses source dates or text. GetCount reads Counts, and GetNopLanguageId reads LanguageMap.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// Shared state available to every step handler during execution.
/// </summary>
public class MigrationContext
{
    /// <summary>
    /// The run being executed.
    /// </summary>
    public MigrationRun Run { get; set; }

    /// <summary>
    /// Current step being executed.
    /// </summary>
    public MigrationStep Step { get; set; }

    /// <summary>
    /// Connection settings for the source shop.
    /// </summary>
    public PrestashopMigrationSettings Settings { get; set; }

    /// <summary>
    /// Local Nop store assets will be written to.
    /// </summary>
    public Store TargetStore { get; set; }

    /// <summary>
    /// Source shop metadata (e.g. ps_version).
    /// </summary>
    public ShopInfo Shop { get; set; }

    /// <summary>
    /// Cancellation requested by the outer job (shutdown/reset).
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Small scratch dictionary for cross-step communication within the same run.
    /// Lives only for the lifetime of this context.
    /// </summary>
    public Dictionary<string, object> Bag { get; } =
        new(StringComparer.Ordinal);

    public DateTime LastRequestCheckUtc { get; set; } = DateTime.MinValue;

    public DateTime LastHeartbeatUtc { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Keys of per-item warnings already emitted during this run, so that later
    /// occurrences of the same kind can be told apart from the first one.
    /// Lives only for the lifetime of this context.
    /// </summary>
    public HashSet<string> WarnedOnce { get; } =
        new(StringComparer.Ordinal);

    public IDictionary<MigrationStepType, MigrationStep> Steps { get; set; } =
        new Dictionary<MigrationStepType, MigrationStep>();

    /// <summary>
    /// Reads Run, so Run must be assigned before this is used; only Preview mode counts as a dry
    /// run.
    /// </summary>
    public bool IsDryRun => Run.Mode == MigrationRunMode.Preview;

    public int StoreId => Run.StoreId;

    public IList<ConnectionCountModel> Counts { get; set; } = [];

    public async Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> factory)
    {
        // A stored value of another type, or a stored null, fails this test, so the factory runs
        // again and its result overwrites that entry.
        if (Bag.TryGetValue(key, out var existing) && existing is T typedExisting)
            return typedExisting;

        // A factory that throws leaves the bag unchanged.
        var created = await factory();
        Bag[key] = created;
        return created;
    }

    public int? GetCount(MigrationStepType stepType)
    {
        // Uses the first entry for the step type; null means no entry exists, which is distinct
        // from a count of zero.
        return Counts.FirstOrDefault(item => item.StepType == stepType)?.Count;
    }


    public DateTime? PsDate(JsonElement element, string path)
    {
        // Source timestamps are interpreted in ShopTimeZone.
        return PrestashopJson.PsDate(element, path, ShopTimeZone);
    }

    public string Lang(JsonElement element, string path)
    {
        // The text is taken for DefaultPsLanguageId.
        return PrestashopJson.Lang(element, path, DefaultPsLanguageId, 0);
    }

    public Language DefaultLanguage { get; set; }

    public Currency PrimaryCurrency { get; set; }

    public Currency ShopCurrency { get; set; }

    public int DefaultPsLanguageId { get; set; }

    public TimeZoneInfo ShopTimeZone { get; set; }


    /// <summary>
    /// Returns null both when the source id has no entry and when it maps to a null language.
    /// </summary>
    public int? GetNopLanguageId(long psLanguageId)
    {
        // Find the Nop language that maps to this PS language id.
        return LanguageMap.TryGetValue((int)psLanguageId, out Language lang)
            ? lang?.Id
            : null;
    }

    public IList<Language> Languages { get; set; } = [];

    public IDictionary<int, Language> LanguageMap { get; set; } = new Dictionary<int, Language>();
}
