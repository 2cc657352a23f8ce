using System.Linq.Expressions;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Services.Localization;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

/// <summary>
/// Class Localized Helper
/// </summary>
public class LocalizedHelper
{
    #region Fields

    protected readonly ILocalizedEntityService _localizedEntityService;
    protected readonly IUrlRecordService _urlRecordService;

    #endregion

    #region Ctor

    public LocalizedHelper(
        ILocalizedEntityService localizedEntityService,
        IUrlRecordService urlRecordService)
    {
        _localizedEntityService = localizedEntityService;
        _urlRecordService = urlRecordService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets translation languages
    /// </summary>
    /// <param name="context">Context</param>
    /// <returns>List of item</returns>
    public static IList<(int PsLanguageId, Language NopLanguage)> GetTranslationLanguages(MigrationContext context)
    {
        if (!context.Settings.ImportTranslations)
        {
            return [];
        }

        return [.. context.LanguageMap
            .Where(item => item.Key != context.DefaultPsLanguageId && item.Value is not null)
            .Select(item => (item.Key, item.Value!))];
    }

    /// <summary>
    /// Saves value async
    /// </summary>
    /// <typeparam name="T">T</typeparam>
    /// <param name="entity">Entity</param>
    /// <param name="keySelector">Key selector</param>
    /// <param name="value">Value</param>
    /// <param name="languageId">Language id</param>
    /// <param name="transform">Transform</param>
    /// <returns>Bool</returns>
    public virtual async Task<bool> SaveValueAsync<T>(
        T entity,
        Expression<Func<T, string>> keySelector,
        string? value,
        int languageId,
        Func<string, string>? transform = null)
        where T : BaseEntity, ILocalizedEntity
    {
        // if the language is default language, no need to save localized value
        if (languageId == 0)
        {
            return false;
        }

        var saved = string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : transform is null ? value : transform(value);

        await _localizedEntityService
            .SaveLocalizedValueAsync(entity, keySelector, saved ?? string.Empty, languageId);

        return !string.IsNullOrEmpty(saved);
    }

    /// <summary>
    /// Saves slug async
    /// </summary>
    /// <typeparam name="T">T</typeparam>
    /// <param name="entity">Entity</param>
    /// <param name="linkRewrite">Link rewrite</param>
    /// <param name="name">Name</param>
    /// <param name="languageId">Language id</param>
    /// <returns>Async Task</returns>
    public virtual async Task<bool> SaveSlugAsync<T>(
        T entity,
        string? linkRewrite,
        string? name,
        int languageId)
        where T : BaseEntity, ISlugSupported
    {
        // if the language is default language, no need to save localized value
        if (languageId == 0 || string.IsNullOrWhiteSpace(linkRewrite) && string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var source = string.IsNullOrWhiteSpace(linkRewrite) ? name! : linkRewrite.Trim();

        var seName = CommonHelper.EnsureMaximumLength(source, PrestashopMigrationDefaults.NewSlugMaxLength);
        seName = await _urlRecordService.ValidateSeNameAsync(entity, seName!, name, true);

        await _urlRecordService.SaveSlugAsync(entity, seName, languageId);

        return true;
    }

    /// <summary>
    /// Saves all languages async
    /// </summary>
    /// <typeparam name="T">T</typeparam>
    /// <param name="context">Context</param>
    /// <param name="entity">Entity</param>
    /// <param name="json">Json</param>
    /// <param name="fields">Fields</param>
    /// <returns>Task int</returns>
    public virtual async Task<int> SaveAllLanguagesAsync<T>(
        MigrationContext context,
        T entity,
        JsonElement json,
        params (Expression<Func<T, string>> KeySelector, string Path, Func<string, string>? Transform)[] fields)
        where T : BaseEntity, ILocalizedEntity
    {
        var saved = 0;

        foreach (var (psLanguageId, nopLanguage) in GetTranslationLanguages(context))
        {
            var any = false;

            foreach (var (keySelector, path, transform) in fields)
            {
                var value = PrestashopJson.Lang(json, path, psLanguageId);

                any |= await SaveValueAsync(entity, keySelector, value, nopLanguage.Id, transform);
            }

            if (any)
            {
                saved++;
            }
        }

        return saved;
    }

    /// <summary>
    /// Saves all slugs async
    /// </summary>
    /// <typeparam name="T">T</typeparam>
    /// <param name="context">Context</param>
    /// <param name="entity">Entity</param>
    /// <param name="json">Json</param>
    /// <param name="linkRewritePath">Link rewrite path</param>
    /// <param name="namePath">Name path</param>
    /// <returns>Async Task</returns>
    public virtual async Task SaveAllSlugsAsync<T>(
        MigrationContext context,
        T entity,
        JsonElement json,
        string linkRewritePath,
        string? namePath)
        where T : BaseEntity, ISlugSupported
    {
        var defaultLinkRewrite = PrestashopJson.Lang(json, linkRewritePath, context.DefaultPsLanguageId);

        foreach (var (psLanguageId, nopLanguage) in GetTranslationLanguages(context))
        {
            var linkRewrite = PrestashopJson.Lang(json, linkRewritePath, psLanguageId);
            if (string.IsNullOrWhiteSpace(linkRewrite) || string.Equals(linkRewrite, defaultLinkRewrite, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = namePath is null ? linkRewrite : PrestashopJson.Lang(json, namePath, psLanguageId) ?? linkRewrite;

            await SaveSlugAsync(entity, linkRewrite, name, nopLanguage.Id);
        }
    }

    #endregion
}
