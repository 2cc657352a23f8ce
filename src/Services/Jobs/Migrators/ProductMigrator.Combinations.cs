/*
 * Turns a product's Prestashop combinations into nop attribute mappings, attribute values and
 * attribute combinations, and returns whether any combination was saved. First it checks that
 * every option value used has a mapping with extra JSON; if any does not, it warns once and
 * returns false without changing anything. Next it walks the attributes in option position order,
 * finds or creates a mapping and its values, and records a per-product map for each value. A
 * second loop builds attributes XML for each combination and finds or creates the combination. It
 * then sets codes, price override, stock, history, pictures and weight. Details nop cannot hold
 * are appended to the product's admin comment.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task<bool> SaveCombinationsAsync(MigrationContext context, Product product,
        System.Text.Json.JsonElement json, IList<System.Text.Json.JsonElement> combinations,
        IList<System.Text.Json.JsonElement> stockRows, System.Text.Json.JsonElement sale,
        IDictionary<long, int> pictures)
    {
        var settings = context.Settings;
        long productPsId = PrestashopJson.Id(json);

        // Ids are collected across all combinations and deduplicated, so a value shared by several
        // combinations is resolved and created once.
        var valueIds = combinations.SelectMany(combination => PrestashopJson.AssocIds(combination, "product_option_values"))
            .Distinct().ToList();
        var valueMaps = await _services.MapService.GetManyAsync(context.StoreId,
            valueIds.Select(id => PrestashopId.For(PrestashopEntityType.ProductOptionValue, id)));
        // Values are checked against their extra JSON because the name, color and position are
        // read from it below; one missing value stops the whole product.
        if (valueIds.Any(id => !valueMaps.TryGetValue(PrestashopId.For(PrestashopEntityType.ProductOptionValue, id), out var map) ||
            string.IsNullOrEmpty(map?.ExtraJson)))
        {
            await WarnOnceAsync(context, "product-option-values",
                "Product combination options can only be applied after option values have been imported.");
            return false;
        }

        // With no combination flagged default_on, FirstOrDefault returns a default element whose
        // ValueKind is Undefined, so the set stays empty and no value is preselected.
        var defaultCombination = combinations.FirstOrDefault(combination =>
            PrestashopJson.Bool(combination, "default_on", false));
        var defaultValueIds = defaultCombination.ValueKind == System.Text.Json.JsonValueKind.Object
            ? PrestashopJson.AssocIds(defaultCombination, "product_option_values").ToHashSet()
            : new HashSet<long>();

        var optionMaps = new Dictionary<int, MigrationMap>();
        // A value map's ParentNopEntityId is the nop attribute id. The option map is found by that
        // nop id so its extra JSON can supply position and group data.
        foreach (var attributeId in valueMaps.Values.Select(map => map.ParentNopEntityId).Distinct())
        {
            optionMaps[attributeId] = await _services.MapService.GetByNopIdAsync(context.StoreId,
                PrestashopEntityType.ProductOption, attributeId);
        }

        // Reads the option's position from its extra JSON, and 0 when the map or field is missing.
        // It orders the attributes and also becomes the mapping's DisplayOrder.
        int OptionPosition(int attributeId) =>
            optionMaps.TryGetValue(attributeId, out var positionMap) && !string.IsNullOrEmpty(positionMap?.ExtraJson)
                ? PrestashopJson.Int(PrestashopJson.Parse(positionMap.ExtraJson), "position") ?? 0
                : 0;

        var mappings = (await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id)).ToList();
        var mappingsByAttribute = new Dictionary<int, ProductAttributeMapping>();
        var valuesById = new Dictionary<long, (ProductAttributeMapping Mapping, ProductAttributeValue Value)>();
        foreach (int attributeId in valueMaps.Values.Select(map => map.ParentNopEntityId).Distinct()
                     .OrderBy(OptionPosition))
        {
            var optionJson = optionMaps.TryGetValue(attributeId, out var optionMap) && !string.IsNullOrEmpty(optionMap?.ExtraJson)
                ? PrestashopJson.Parse(optionMap.ExtraJson)
                : default;
            // Color squares need both a color group and the setting. Otherwise "radio", in any
            // case, gives a radio list, and every other group type, or none, gives a dropdown.
            bool useColorSquares = optionJson.ValueKind == System.Text.Json.JsonValueKind.Object &&
                PrestashopJson.Bool(optionJson, "is_color_group", false) && settings.UseColorSquaresForColorGroups;
            string optionType = optionJson.ValueKind == System.Text.Json.JsonValueKind.Object
                ? PrestashopJson.Str(optionJson, "group_type")
                : null;
            var control = useColorSquares ? AttributeControlType.ColorSquares :
                string.Equals(optionType, "radio", StringComparison.OrdinalIgnoreCase)
                    ? AttributeControlType.RadioList
                    : AttributeControlType.DropdownList;
            // A mapping already on the product for this attribute is reused as it is; its control
            // type is not changed.
            var mapping = mappings.FirstOrDefault(candidate => candidate.ProductAttributeId == attributeId);
            if (mapping is null)
            {
                mapping = new ProductAttributeMapping
                {
                    ProductId = product.Id,
                    ProductAttributeId = attributeId,
                    AttributeControlType = control,
                    IsRequired = true,
                    DisplayOrder = OptionPosition(attributeId)
                };
                await _productAttributeService.InsertProductAttributeMappingAsync(mapping);
                mappings.Add(mapping);
            }
            mappingsByAttribute[attributeId] = mapping;

            var existingValues = (await _productAttributeService.GetProductAttributeValuesAsync(mapping.Id)).ToList();
            // Only the values whose parent attribute is the current one are handled in this pass.
            foreach (long valueId in valueIds.Where(id => valueMaps[PrestashopId.For(
                PrestashopEntityType.ProductOptionValue, id)].ParentNopEntityId == attributeId))
            {
                var valueMap = valueMaps[PrestashopId.For(PrestashopEntityType.ProductOptionValue, valueId)];
                var valueJson = !string.IsNullOrEmpty(valueMap.ExtraJson)
                    ? PrestashopJson.Parse(valueMap.ExtraJson)
                    : default;
                // The name comes from the default language key in the extra JSON, for example
                // "name.1", then from the map handle. It is made single-line, replaced by the
                // value id if empty, and cut to 400 characters.
                string name = CommonHelper.EnsureMaximumLength(
                    HtmlHelper.SingleLine((valueJson.ValueKind == System.Text.Json.JsonValueKind.Object
                        ? PrestashopJson.Str(valueJson, "name." + context.DefaultPsLanguageId.ToString(CultureInfo.InvariantCulture))
                        : null) ?? valueMap.Handle) is { Length: > 0 } parsedName
                        ? parsedName : valueId.ToString(CultureInfo.InvariantCulture), 400)!;
                string color = valueJson.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? PrestashopJson.Str(valueJson, "color")
                    : null;
                int valuePosition = valueJson.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? PrestashopJson.Int(valueJson, "position") ?? 0
                    : 0;
                // The handle joins product and value, so one global Prestashop value gets its own
                // ProductAttributeValue mapping for each product.
                string productValueHandle = string.Format(PrestashopMigrationDefaults.ProductValueIdFormat, PrestashopResources.ProductOptionValues, productPsId, valueId);
                var productValueMap = await _services.MapService.GetAsync(context.StoreId, productValueHandle);
                // A value is found first through its per-product map, then by a case-insensitive
                // name match, so a rerun or a same-named value reuses the row instead of adding a
                // duplicate.
                var value = productValueMap is null
                    ? null
                    : existingValues.FirstOrDefault(candidate => candidate.Id == productValueMap.NopEntityId);
                value ??= existingValues.FirstOrDefault(candidate => candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (value is null)
                {
                    value = new ProductAttributeValue
                    {
                        ProductAttributeMappingId = mapping.Id,
                        AttributeValueType = AttributeValueType.Simple,
                        Name = name,
                        DisplayOrder = valuePosition,
                        IsPreSelected = defaultValueIds.Contains(valueId),
                        ColorSquaresRgb = control == AttributeControlType.ColorSquares && !string.IsNullOrWhiteSpace(color)
                            ? color.Trim()
                            : null
                    };
                    await _productAttributeService.InsertProductAttributeValueAsync(value);
                    existingValues.Add(value);
                }
                else if (value.IsPreSelected != defaultValueIds.Contains(valueId))
                {
                    value.IsPreSelected = defaultValueIds.Contains(valueId);
                    await _productAttributeService.UpdateProductAttributeValueAsync(value);
                }
                
                if (valueJson.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    PrestashopJson.TryGet(valueJson, "name", out var names))
                {
                    foreach (var (psLanguageId, language) in LocalizedHelper.GetTranslationLanguages(context))
                    {
                        await _services.LocalizedHelper.SaveValueAsync(value, x => x.Name,
                            PrestashopJson.Str(names, psLanguageId.ToString(CultureInfo.InvariantCulture)),
                            language.Id, HtmlHelper.SingleLine);
                    }
                }
                // valuesById lets the combination loop turn Prestashop value ids into the mapping
                // and value pair needed for attributes XML.
                valuesById[valueId] = (mapping, value);
                await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.ProductOptionValue, productValueHandle,
                    "ProductAttributeValue", value.Id, context.Run.Id, true, null, product.Id);
            }
        }

        var existingCombinations = (await _productAttributeService
            .GetAllProductAttributeCombinationsAsync(product.Id)).ToList();
        // Only with a single attribute can a combination's weight go onto its one value as an
        // adjustment. With several attributes the weight is noted in the admin comment instead.
        bool hasSingleAttribute = mappingsByAttribute.Count == 1;
        var skipped = new List<string>();
        decimal basePrice = PrestashopJson.Dec(json, "price") ?? 0;
        long taxGroupId = PrestashopJson.Long(json, "id_tax_rules_group") ?? 0;
        int imported = 0;
        foreach (var combination in combinations)
        {
            long combinationPsId = PrestashopJson.Id(combination);
            string combinationHandle = PrestashopId.For(PrestashopEntityType.Combination, combinationPsId);
            string attributesXml = string.Empty;
            ProductAttributeValue lastValue = null;
            // Values not handled above are ignored; a combination left with none gets a warning
            // and is not saved.
            foreach (long valueId in PrestashopJson.AssocIds(combination, "product_option_values"))
            {
                if (!valuesById.TryGetValue(valueId, out var item))
                    continue;
                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml, item.Mapping, item.Value.Id.ToString(CultureInfo.InvariantCulture));
                lastValue = item.Value;
            }
            if (string.IsNullOrEmpty(attributesXml))
            {
                await WarnAsync(context, $"Combination {combinationPsId} of product {product.Name} has no valid option values.",
                    PrestashopEntityType.Combination, combinationHandle, product.Id);
                continue;
            }

            // The stock row's quantity wins; without one, the combination's own quantity field is
            // used, and 0 if that is absent.
            var stockJson = StockRules.PickStockRow(context, stockRows, combinationPsId);
            int psQuantity = stockJson.ValueKind != System.Text.Json.JsonValueKind.Object
                ? PrestashopJson.Int(combination, "quantity") ?? 0
                : PrestashopJson.Int(stockJson, "quantity") ?? 0;
            // The mapped combination is used only when the map names a
            // ProductAttributeCombination; otherwise a combination with the same attributes XML is
            // looked up.
            var combinationMap = await _services.MapService.GetAsync(context.StoreId, combinationHandle);
            var existing = combinationMap?.NopEntityName == "ProductAttributeCombination"
                ? existingCombinations.FirstOrDefault(candidate => candidate.Id == combinationMap.NopEntityId)
                : null;
            existing ??= await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
            bool isNew = existing is null;
            // A new combination counts as having had 0 in stock, so its history entry records the
            // full quantity.
            int previousQuantity = existing?.StockQuantity ?? 0;
            existing ??= new ProductAttributeCombination
            {
                ProductId = product.Id,
                AttributesXml = attributesXml
            };
            string gtin = GetBarcodes(combination).Gtin;
            existing.Sku = CommonHelper.EnsureMaximumLength(
                HtmlHelper.Code(PrestashopJson.Str(combination, "reference")), 400);
            existing.Gtin = CommonHelper.EnsureMaximumLength(gtin, 400);
            existing.ManufacturerPartNumber = CommonHelper.EnsureMaximumLength(
                HtmlHelper.Code(PrestashopJson.Str(combination, "supplier_reference")), 400);
            decimal adjustment = PrestashopJson.Dec(combination, "price") ?? 0;
            // The combination's ecotax is used only when it is above zero; otherwise the product's
            // ecotax applies.
            decimal ecotax = PrestashopJson.Dec(combination, "ecotax") is > 0m
                ? PrestashopJson.Dec(combination, "ecotax")!.Value : PrestashopJson.Dec(json, "ecotax") ?? 0;
            // With no adjustment the override is cleared and the combination follows the product
            // price. Otherwise the full price is converted; for example base 20, ecotax 0.5 and
            // adjustment 5 pass 25.5.
            if (adjustment == 0)
            {
                existing.OverriddenPrice = null;
            }
            else
            {
                // When a sale element exists, the specific-price calculation supplies the price;
                // otherwise the plain price conversion with the product's tax group is used.
                decimal nopPrice = sale.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? (await GetSpecificPriceAsync(context, sale, basePrice + ecotax + adjustment, ecotax,
                        taxGroupId, adjustment)).price
                    : await ToNopPriceAsync(context, basePrice + ecotax + adjustment, taxGroupId);
                // A converted price of zero or less is not stored as an override. The combination
                // keeps the product price and a warning shows the value.
                if (nopPrice <= 0)
                {
                    existing.OverriddenPrice = null;
                    await WarnAsync(context, $"Combination {combinationPsId} of product {product.Name} has a source final price of {nopPrice.ToString("F2", CultureInfo.InvariantCulture)}. The price adjustment could not be migrated, product added without that adjustment.",
                        PrestashopEntityType.Combination, combinationHandle, product.Id);
                }
                else
                {
                    existing.OverriddenPrice = nopPrice;
                }
            }
            existing.StockQuantity = psQuantity;
            existing.AllowOutOfStockOrders = StockRules.AllowsOutOfStockOrders(context, stockJson);
            // A negative minimal_quantity is clamped to 0.
            existing.MinStockQuantity = Math.Max(0, PrestashopJson.Int(combination, "minimal_quantity") ?? 0);
            existing.NotifyAdminForQuantityBelow = 1;
            if (isNew)
            {
                await _productAttributeService.InsertProductAttributeCombinationAsync(existing);
                existingCombinations.Add(existing);
            }
            else
            {
                await _productAttributeService.UpdateProductAttributeCombinationAsync(existing);
            }
            imported++;
            // A history entry is written only when the quantity changed and stock management is
            // not off; with no shop, it is treated as on. For example, 3 going to 8 records +5.
            if (psQuantity != previousQuantity && (context.Shop?.StockManagement ?? true))
            {
                await _productService.AddStockQuantityHistoryEntryAsync(product, psQuantity - previousQuantity,
                    psQuantity, 0, "ps_migration", existing.Id);
            }
            if (settings.ImportCombinationImagesAsCombinationPictures)
            {
                var existingPictures = await _productAttributeService
                    .GetProductAttributeCombinationPicturesAsync(existing.Id);
                // Only images that map to a migrated picture and are not already attached are
                // added, so a rerun adds no duplicates.
                foreach (long imageId in PrestashopJson.AssocIds(combination, "images"))
                {
                    if (!pictures.TryGetValue(imageId, out int pictureId) ||
                        existingPictures.Any(item => item.PictureId == pictureId))
                        continue;
                    await _productAttributeService.InsertProductAttributeCombinationPictureAsync(new ProductAttributeCombinationPicture
                    {
                        ProductAttributeCombinationId = existing.Id,
                        PictureId = pictureId
                    });
                }
            }
            if (hasSingleAttribute && lastValue is not null)
            {
                // The source weight goes through GetWeightAsync, and the value is written only
                // when its adjustment differs.
                decimal weightDelta = await GetWeightAsync(context, PrestashopJson.Dec(combination, "weight") ?? 0);
                if (lastValue.WeightAdjustment != weightDelta)
                {
                    lastValue.WeightAdjustment = weightDelta;
                    await _productAttributeService.UpdateProductAttributeValueAsync(lastValue);
                }
            }
            var comments = new List<string>();
            // A missing minimal_quantity counts as 1 here, so only real minimums above 1 are
            // noted.
            int minimalQuantity = PrestashopJson.Int(combination, "minimal_quantity") ?? 1;
            if (minimalQuantity > 1)
                comments.Add($"minimum order quantity: {PrestashopJson.Int(combination, "minimal_quantity")}");
            if ((PrestashopJson.Dec(combination, "wholesale_price") ?? 0) != 0)
                comments.Add($"wholesale price: {PrestashopJson.Str(combination, "wholesale_price")}");
            if ((PrestashopJson.Dec(combination, "unit_price_impact") ?? 0) != 0)
                comments.Add($"unit price impact: {PrestashopJson.Str(combination, "unit_price_impact")}");
            if (context.PsDate(combination, "available_date") is { } available)
                comments.Add($"availability: {available:yyyy-MM-dd}");
            if (!string.IsNullOrWhiteSpace(PrestashopJson.Str(combination, "isbn")))
                comments.Add($"isbn: {PrestashopJson.Str(combination, "isbn")}");
            // Ecotax is noted whenever its raw string is not blank, whatever the number.
            if (!string.IsNullOrWhiteSpace(PrestashopJson.Str(combination, "ecotax")))
                comments.Add($"eco tax: {PrestashopJson.Str(combination, "ecotax")}");
            if (!hasSingleAttribute && (PrestashopJson.Dec(combination, "weight") ?? 0) != 0)
                comments.Add($"weight: {PrestashopJson.Str(combination, "weight")}");
            // Each line is labelled by the reference, or by the combination id when there is none,
            // followed by its noted details.
            if (comments.Any())
                skipped.Add($"{PrestashopJson.Str(combination, "reference") ?? combinationPsId.ToString(CultureInfo.InvariantCulture)} - {string.Join(", ", comments)}");
            // The extra JSON keeps the raw reference, price and ean13 strings on the map row.
            var combinationJson = new System.Text.Json.Nodes.JsonObject
            {
                ["reference"] = PrestashopJson.Str(combination, "reference"),
                ["price"] = PrestashopJson.Str(combination, "price"),
                ["ean13"] = PrestashopJson.Str(combination, "ean13")
            };
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Combination, combinationHandle,
                "ProductAttributeCombination", existing.Id, context.Run.Id, true,
                PrestashopJson.Str(combination, "reference") ?? string.Empty, product.Id,
                extraJson: combinationJson.ToJsonString());
        }

        if (skipped.Any())
        {
            // The notes are appended after the existing admin comment, and the result is cut to
            // 4000 characters.
            product.AdminComment = CommonHelper.EnsureMaximumLength(
                $"{product.AdminComment}{Environment.NewLine}{string.Join(Environment.NewLine, skipped)}", 4000);
        }
        // The result is false when every combination was skipped for lacking valid option values.
        return imported > 0;
    }
}
