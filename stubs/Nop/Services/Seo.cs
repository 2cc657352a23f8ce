// Stand-in for nopCommerce (Nop.Services.Seo): URL records (slugs) of entities.
using System.Globalization;
using System.Text;
using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Data;

namespace Nop.Services.Seo;

public interface IUrlRecordService
{
    Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0);
    Task<UrlRecord> GetBySlugAsync(string slug);
    Task InsertUrlRecordAsync(UrlRecord urlRecord);
    Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported;
    Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported;
    Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls);
}

public class UrlRecordService : IUrlRecordService
{
    private readonly IRepository<UrlRecord> _urlRecordRepository;
    private readonly SeoSettings _seoSettings;

    public UrlRecordService(IRepository<UrlRecord> urlRecordRepository, SeoSettings seoSettings)
    {
        _urlRecordRepository = urlRecordRepository;
        _seoSettings = seoSettings;
    }

    /// <summary>The active slug of the entity in the language; empty when there is none. Entity names match case-insensitively.</summary>
    public async Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0)
    {
        var name = entityName.ToLowerInvariant();
        var record = await _urlRecordRepository.Table
            .Where(r => r.EntityId == entityId && r.EntityName.ToLower() == name && r.LanguageId == languageId && r.IsActive)
            .OrderByDescending(r => r.Id).FirstOrDefaultAsync();
        return record?.Slug ?? string.Empty;
    }

    public async Task<UrlRecord> GetBySlugAsync(string slug)
    {
        if (string.IsNullOrEmpty(slug))
            return null;
        slug = slug.ToLowerInvariant();
        return await _urlRecordRepository.Table.Where(r => r.Slug.ToLower() == slug)
            .OrderByDescending(r => r.IsActive).ThenBy(r => r.Id).FirstOrDefaultAsync();
    }

    public Task InsertUrlRecordAsync(UrlRecord urlRecord) => _urlRecordRepository.InsertAsync(urlRecord);

    /// <summary>A slug for the entity: the SEO form of seName (or of name, or the id), made unique by a -2, -3... suffix.</summary>
    public async Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported
    {
        if (string.IsNullOrWhiteSpace(seName) && !string.IsNullOrWhiteSpace(name))
            seName = name;
        // This stub always converts non-Western characters and never allows Unicode ones, unlike
        // nopCommerce, which takes both choices from the SEO settings.
        seName = await GetSeNameAsync(seName, true, false);
        seName = CommonHelper.EnsureMaximumLength(seName, 400);
        if (string.IsNullOrEmpty(seName))
        {
            if (!ensureNotEmpty)
                return seName;
            seName = entity.Id.ToString(CultureInfo.InvariantCulture);
        }

        var candidate = seName;
        for (var i = 2; !await IsFreeAsync(candidate, entity.Id, typeof(T).Name); i++)
            candidate = $"{seName}-{i}";
        return candidate;
    }

    private async Task<bool> IsFreeAsync(string slug, int entityId, string entityName)
    {
        if (_seoSettings.ReservedUrlRecordSlugs?.Contains(slug, StringComparer.OrdinalIgnoreCase) == true)
            return false;
        var record = await GetBySlugAsync(slug);
        return record == null || record.EntityId == entityId && string.Equals(record.EntityName, entityName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Makes the slug the entity's active one in the language; the previous one stays, inactive.</summary>
    public async Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported
    {
        var entityName = typeof(T).Name;
        var records = await _urlRecordRepository.Table
            .Where(r => r.EntityId == entity.Id && r.EntityName == entityName && r.LanguageId == languageId).ToListAsync();
        foreach (var record in records.Where(r => r.IsActive && !string.Equals(r.Slug, slug, StringComparison.OrdinalIgnoreCase)))
        {
            record.IsActive = false;
            await _urlRecordRepository.UpdateAsync(record);
        }
        if (string.IsNullOrEmpty(slug))
            return;
        var same = records.FirstOrDefault(r => string.Equals(r.Slug, slug, StringComparison.OrdinalIgnoreCase));
        if (same == null)
            await _urlRecordRepository.InsertAsync(new UrlRecord { EntityId = entity.Id, EntityName = entityName, Slug = slug, LanguageId = languageId, IsActive = true });
        else if (!same.IsActive)
        {
            same.IsActive = true;
            await _urlRecordRepository.UpdateAsync(same);
        }
    }

    /// <summary>The URL form of a name: lower case, letters and digits joined by single hyphens.</summary>
    public Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls)
    {
        if (string.IsNullOrEmpty(name))
            return Task.FromResult(name);
        var text = name.Trim().ToLowerInvariant();
        // Here conversion drops accent marks after Unicode decomposition, unlike nopCommerce,
        // which replaces characters from its own conversion table.
        if (convertNonWesternChars)
            text = new string(text.Normalize(NormalizationForm.FormD)
                .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());
        var builder = new StringBuilder();
        foreach (var ch in text)
        {
            var allowed = ch is >= 'a' and <= 'z' or >= '0' and <= '9' || allowUnicodeCharsInUrls && char.IsLetterOrDigit(ch);
            if (allowed)
                builder.Append(ch);
            else if (builder.Length > 0 && builder[^1] != '-')
                builder.Append('-');
        }
        return Task.FromResult(builder.ToString().Trim('-'));
    }
}
