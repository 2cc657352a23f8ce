/*
 * Turns a product's Prestashop customization field rows, read as children of productId, into nop
 * attribute mappings that all use the placeholder attribute from GetCustomizationAttributeAsync. A
 * mapping found through the migration map is updated; otherwise a new one is inserted. Each field
 * gets its control type, required flag, prompt and display order, then translated prompts and a
 * map row with the product as parent.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Normalization;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task SaveCustomizationFieldsAsync(MigrationContext context, Product product, string productId)
    {
        // Persist product_customization_field rows as nop product attribute mappings.
        var fields = GetChildren(productId, PrestashopEntityType.CustomizationField);
        // With the setting off or no field rows, no placeholder attribute is requested.
        if (!context.Settings.ImportCustomizationFields || !fields.Any())
            return;

        var placeholder = await GetCustomizationAttributeAsync(context);
        var existing = (await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id)).ToList();
        // Orders start at 100 and rise by one per field in row order, and they are reassigned on
        // every run.
        var displayOrder = 100;
        foreach (var field in fields)
        {
            var prestashopId = PrestashopId.For(c.a("[F#\u001c", 18613), PrestashopJson.Id(field));
            var existingMap = await _services.MapService.GetAsync(context.StoreId, prestashopId);

            // A mapping is reused only if the map points to one of this product's mappings;
            // otherwise a new mapping is created.
            var mapping = existingMap is null
                ? null
                : existing.FirstOrDefault(m => m.Id == existingMap.NopEntityId);

            var isNew = mapping is null;
            mapping ??= new ProductAttributeMapping { ProductId = product.Id, ProductAttributeId = placeholder.Id };

            // An integer read from the field decides the control: 0 gives a file upload. Any other
            // value, or none, which defaults to 1, gives a text box.
            mapping.AttributeControlType = PrestashopJson.Int(field, c.a("F^\u0012l@\u001fv", 10119)).GetValueOrDefault(1) == 0
                ? AttributeControlType.FileUpload
                : AttributeControlType.TextBox;
            mapping.IsRequired = PrestashopJson.Bool(field, c.a("F^\u00025T", 10110), false);
            // The default-language prompt is cut to 400 characters.
            mapping.TextPrompt = CommonHelper.EnsureMaximumLength(context.Lang(field, c.a("GK\u001eu\u0019", 8021)), 400, null);
            mapping.DisplayOrder = displayOrder++;

            if (isNew)
            {
                await _productAttributeService.InsertProductAttributeMappingAsync(mapping);
                existing.Add(mapping);
            }
            else
            {
                await _productAttributeService.UpdateProductAttributeMappingAsync(mapping);
            }

            foreach (var (prestashopLanguageId, language) in LocalizedHelper.GetTranslationLanguages(context))
                await _services.LocalizedHelper.SaveValueAsync(mapping, x => x.TextPrompt, PrestashopJson.Lang(field, c.a("GK\u001eu\u0019", 8021), prestashopLanguageId), language.Id);

            // The map row is saved after the insert or update, so mapping.Id is set and the next
            // run finds the same mapping.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.CustomizationField, prestashopId, c.a("WK\u001c|^\u001f", 8265), mapping.Id, context.Run.Id, true, parentNopEntityId: product.Id);
        }
    }
}
