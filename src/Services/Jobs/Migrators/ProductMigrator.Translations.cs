/*
 * Copies a product's per-language name, descriptions, meta fields and slugs from the Prestashop
 * JSON through the localized helper. Each tuple pairs a Product property with its localized
 * property name and an optional transform.
 */
using System;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task SaveTranslationsAsync(MigrationContext context, Product product, JsonElement json)
    {
        // Read once and captured by both description transforms.
        var sanitize = context.Settings.SanitizeHtml;

        // The name is flattened to a single line, then cut to 400 characters. Descriptions are
        // sanitized as the setting says. Meta title and keywords are cut to 400, and the meta
        // description gets no transform.
        await _services.LocalizedHelper.SaveAllLanguagesAsync<Product>(context, product, json, [
            (p => p.Name, ProductLocalizedPropertyNames.Name, value => CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(value), 400)),
            (p => p.ShortDescription, ProductLocalizedPropertyNames.ShortDescription, value => HtmlHelper.Sanitize(value, sanitize)),
            (p => p.FullDescription, ProductLocalizedPropertyNames.FullDescription, value => HtmlHelper.Sanitize(value, sanitize)),
            (p => p.MetaTitle, ProductLocalizedPropertyNames.MetaTitle, value => CommonHelper.EnsureMaximumLength(value, 400)),
            (p => p.MetaDescription, ProductLocalizedPropertyNames.MetaDescription, null),
            (p => p.MetaKeywords, ProductLocalizedPropertyNames.MetaKeywords, value => CommonHelper.EnsureMaximumLength(value, 400))]);

        // Slugs are saved after the localized values, with the name property passed along with the
        // slug property.
        await _services.LocalizedHelper.SaveAllSlugsAsync<Product>(context, product, json, ProductLocalizedPropertyNames.Slug, ProductLocalizedPropertyNames.Name);
    }
}
