/*
 * Assigns a product's Prestashop feature values as nop product specification attributes, resolving
 * each one through the map written when the features were imported. Values mapped to a
 * SpecificationAttributeOption become Option rows. Values mapped to a SpecificationAttribute with
 * a custom value become CustomText rows on an option from GetCustomValueOptionIdAsync, with
 * translations. After the loop, rows whose option is not wanted and belongs to an attribute seen
 * in this pass are deleted. GetCustomValueOptionIdAsync reuses an attribute's first option or
 * creates one from the text.
 */
using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task SaveFeaturesAsync(MigrationContext context, Nop.Core.Domain.Catalog.Product product, JsonElement json)
    {
        // Features assignments. Each product feature value is linked through the specification attribute
        // option it was mapped to during the features phase.
        IList<JsonElement> assocs = PrestashopJson.Assoc(json, "product_features");
        // A product with no feature associations keeps all its specification rows; the cleanup
        // below runs only inside this branch.
        if (assocs.Any())
        {
            // The list is updated after each insert, so a repeated feature value in the same
            // product is not assigned twice.
            List<Nop.Core.Domain.Catalog.ProductSpecificationAttribute> existingSpecList =
                (await _specificationAttributeService.GetProductSpecificationAttributesAsync(product.Id, 0)).ToList();
            int specDisplayOrder = 0;
            HashSet<int> wantedOptionIds = new();
            HashSet<int> wantedSpecIds = new();

            foreach (JsonElement assoc in assocs)
            {
                long featureValueId = PrestashopJson.Long(assoc, "id_feature_value") ?? 0L;

                // An id of 0 is not looked up. Unmapped values share one warning key, so the
                // message appears once however many are skipped.
                MigrationMap? valueMap = featureValueId > 0
                    ? await _services.MapService.GetAsync(
                        context.StoreId, PrestashopId.For(PrestashopEntityType.FeatureValue, featureValueId))
                    : null;
                if (valueMap == null)
                {
                    await WarnOnceAsync(context, "feature_values",
                        "Skipping product feature assignment(s): no mapped specification-attribute value.");
                    continue;
                }
                if (valueMap.NopEntityName == "SpecificationAttributeOption")
                {
                    wantedOptionIds.Add(valueMap.NopEntityId);
                    // Only option-backed values with a parent add an attribute to wantedSpecIds,
                    // and only those attributes are open to cleanup below.
                    if (valueMap.ParentNopEntityId > 0) wantedSpecIds.Add(valueMap.ParentNopEntityId);

                    // Display order rises only for inserted rows, so existing rows keep their
                    // order.
                    bool alreadyAssigned = existingSpecList.Any(e => e.SpecificationAttributeOptionId == valueMap.NopEntityId);
                    if (!alreadyAssigned)
                    {
                        Nop.Core.Domain.Catalog.ProductSpecificationAttribute productSpecificationAttribute = new()
                        {
                            ProductId = product.Id,
                            AttributeType = Nop.Core.Domain.Catalog.SpecificationAttributeType.Option,
                            SpecificationAttributeOptionId = valueMap.NopEntityId,
                            AllowFiltering = true,
                            ShowOnProductPage = true,
                            DisplayOrder = specDisplayOrder++
                        };
                        await _specificationAttributeService.InsertProductSpecificationAttributeAsync(productSpecificationAttribute);
                        existingSpecList.Add(productSpecificationAttribute);
                    }
                    continue;
                }

                // Any other entity name, or a specification attribute map without a parent id, is
                // ignored.
                if (valueMap.NopEntityName != "SpecificationAttribute" || valueMap.ParentNopEntityId == 0) continue;

                // Custom value recorded in the extra JSON of the feature value.
                JsonElement extra = !string.IsNullOrEmpty(valueMap.ExtraJson)
                    ? PrestashopJson.Parse(valueMap.ExtraJson)
                    : default;
                string? customValue = extra.ValueKind == JsonValueKind.Object
                    ? PrestashopJson.Str(extra, "custom_value") : null;
                if (string.IsNullOrWhiteSpace(customValue)) continue;

                // The cache key holds only the specification attribute id, not the text, because
                // the text itself is stored in CustomValue.
                int optionId = await context.GetOrAddAsync($"fvspec:{valueMap.ParentNopEntityId}",
                    async () => await GetCustomValueOptionIdAsync(valueMap.ParentNopEntityId, customValue));
                // The custom text is cut to 4000 characters, both when a row is inserted and when
                // its text is compared for an update.
                string? clipped = Nop.Core.CommonHelper.EnsureMaximumLength(customValue, 4000);
                Nop.Core.Domain.Catalog.ProductSpecificationAttribute? existing = existingSpecList
                    .FirstOrDefault(e => e.SpecificationAttributeOptionId == optionId);
                if (existing == null)
                {
                    existing = new Nop.Core.Domain.Catalog.ProductSpecificationAttribute
                    {
                        ProductId = product.Id,
                        AttributeType = Nop.Core.Domain.Catalog.SpecificationAttributeType.CustomText,
                        SpecificationAttributeOptionId = optionId,
                        CustomValue = clipped,
                        AllowFiltering = false,
                        ShowOnProductPage = true,
                        DisplayOrder = specDisplayOrder++
                    };
                    await _specificationAttributeService.InsertProductSpecificationAttributeAsync(existing);
                    existingSpecList.Add(existing);
                }
                else if (existing.CustomValue != clipped)
                {
                    existing.CustomValue = clipped;
                    await _specificationAttributeService.UpdateProductSpecificationAttributeAsync(existing);
                }

                // Translations come from the extra JSON's name object, keyed by Prestashop
                // language id, and are cut to 4000 characters like the main value.
                if (PrestashopJson.TryGet(extra, "name", out JsonElement nameElement))
                {
                    foreach ((int psLanguageId, Nop.Core.Domain.Localization.Language language) in LocalizedHelper.GetTranslationLanguages(context))
                    {
                        await _services.LocalizedHelper.SaveValueAsync(existing,
                            p => p.CustomValue, PrestashopJson.Str(nameElement, psLanguageId.ToString(CultureInfo.InvariantCulture)), language.Id,
                            value => Nop.Core.CommonHelper.EnsureMaximumLength(value, 4000));
                    }
                }
            }

            // Remove stale assignments that are no longer wanted.
            List<Nop.Core.Domain.Catalog.ProductSpecificationAttribute> staleRows = existingSpecList
                .Where(e => !wantedOptionIds.Contains(e.SpecificationAttributeOptionId)).ToList();
            // Rows are deleted only when their option belongs to an attribute wanted in this pass.
            // For example, if option 11 of attribute 3 is wanted, a row on option 10 of attribute
            // 3 is deleted, while a row on an option of attribute 5 stays.
            if (staleRows.Any() && wantedSpecIds.Any())
            {
                IList<Nop.Core.Domain.Catalog.SpecificationAttributeOption> candidateOptions =
                    await _specificationAttributeService.GetSpecificationAttributeOptionsByIdsAsync(
                        staleRows.Select(item => item.SpecificationAttributeOptionId).Distinct().ToArray());
                foreach (Nop.Core.Domain.Catalog.ProductSpecificationAttribute staleRow in staleRows)
                {
                    Nop.Core.Domain.Catalog.SpecificationAttributeOption? option = candidateOptions
                        .FirstOrDefault(item => item.Id == staleRow.SpecificationAttributeOptionId);
                    if (option == null || !wantedSpecIds.Contains(option.SpecificationAttributeId)) continue;
                    await _specificationAttributeService.DeleteProductSpecificationAttributeAsync(staleRow);
                }
            }
        }
    }

    /// <summary>
    /// Gets the option a custom text value of a specification attribute hangs on: the attribute's first option,
    /// created from the value when the attribute has none.
    /// </summary>
    protected async Task<int> GetCustomValueOptionIdAsync(int specificationAttributeId, string value)
    {
        // The first option is reused whatever its name; only an attribute with no options gets a
        // new one named after the value, cut to 500 characters.
        var option = (await _specificationAttributeService
            .GetSpecificationAttributeOptionsBySpecificationAttributeAsync(specificationAttributeId)).FirstOrDefault();
        if (option == null)
        {
            option = new Nop.Core.Domain.Catalog.SpecificationAttributeOption
            {
                SpecificationAttributeId = specificationAttributeId,
                Name = Nop.Core.CommonHelper.EnsureMaximumLength(value, 500)
            };
            await _specificationAttributeService.InsertSpecificationAttributeOptionAsync(option);
        }

        return option.Id;
    }
}
