/*
 * Saves URL slugs for entities and turns free text into slugs. EnsureSlugAsync prefers the handle
 * over the name, then truncates, validates and saves it. For the standard language it also stores
 * the untouched handle as an inactive record when the saved slug differs from it. ToSlugAsync
 * falls back to a short hash when the text yields no slug.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

/// <summary>
/// Class Slug Helper
/// </summary>
public class SlugHelper
{
    #region Fields

    protected readonly IUrlRecordService _urlRecordService;
    protected readonly SeoSettings _seoSettings;

    #endregion

    #region Ctor

    public SlugHelper(
        IUrlRecordService urlRecordService,
        SeoSettings seoSettings)
    {
        _urlRecordService = urlRecordService;
        _seoSettings = seoSettings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Ensures slug async
    /// </summary>
    /// <typeparam name="T">T</typeparam>
    /// <param name="entity">Entity</param>
    /// <param name="handle">Handle</param>
    /// <param name="name">Name</param>
    /// <param name="languageId">Language id</param>
    /// <returns>Task string</returns>
    public virtual async Task<string> EnsureSlugAsync<T>(T entity, string? handle, string name, int languageId = 0) where T : BaseEntity, ISlugSupported
    {
        var source = string.IsNullOrWhiteSpace(handle) ? name : handle.Trim();
        var seName = CommonHelper.EnsureMaximumLength(source, PrestashopMigrationDefaults.NewSlugMaxLength);
        // Validation can change the text, for instance to keep it unique, so the saved slug may
        // differ from the handle.
        var slug = await _urlRecordService.ValidateSeNameAsync(entity, seName!, name, true);

        await _urlRecordService.SaveSlugAsync(entity, slug, languageId);

        // The original handle is kept only for language 0 and only when a handle was given.
        if (languageId != 0 || string.IsNullOrWhiteSpace(handle))
        {
            return slug;
        }

        var original = handle.Trim().ToLowerInvariant();
        // Skipped when the slug already equals the handle, when the handle is over 400 characters,
        // or when it is a reserved slug.
        if (string.Equals(slug, original, StringComparison.OrdinalIgnoreCase) || original.Length > 400 ||
            _seoSettings.ReservedUrlRecordSlugs?.Contains(original, StringComparer.OrdinalIgnoreCase) == true)
        {
            return slug;
        }

        // Inserted only if no record of any entity already uses this slug.
        if (await _urlRecordService.GetBySlugAsync(original) is null)
        {
            await _urlRecordService.InsertUrlRecordAsync(new UrlRecord
            {
                EntityId = entity.Id,
                EntityName = typeof(T).Name,
                Slug = original,
                LanguageId = 0,
                IsActive = false,
            });
        }

        return slug;
    }

    /// <summary>
    /// Converts the  slug async property
    /// </summary>
    /// <param name="name">Name</param>
    /// <returns>Task string</returns>
    public virtual async Task<string> ToSlugAsync(string? name)
    {
        var slug = await _urlRecordService.GetSeNameAsync(name ?? string.Empty, true, false);

        // For example, text made only of characters the service drops gives an empty slug, so 16
        // lower-case hash characters are used instead.
        return string.IsNullOrEmpty(slug) ? GetShortHash(name) : slug;
    }

    /// <summary>
    /// Gets short hash
    /// </summary>
    /// <param name="text">Text</param>
    /// <returns>String</returns>
    protected static string GetShortHash(string? text)
    {
        // Assumes the hash has at least 16 characters; Substring throws otherwise.
        return PrestashopWebserviceClient.GetHash(text).Substring(0, 16).ToLowerInvariant();
    }

    #endregion
}
