/*
 * Loads PrestaShop products into nopCommerce in batches and holds the helpers that product loading
 * shares. LoadAsync preloads the maps of the entity types that product fields point at, then feeds
 * each staged product row through LoadRootsAsync into LoadProductAsync. PostLoadAsync runs after
 * loading to save related products and log skipped specific prices. The helpers match a product to
 * an existing nop product by SKU or slug and decide its published state. They also convert prices
 * for tax and currency, split barcodes into a GTIN and extras, and convert weight and dimensions.
 * Unconvertible data produces one warning per key.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Seo;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
	public override async Task LoadAsync(MigrationContext context)
	{
		foreach (PrestashopEntityType type in new[]
		{
			PrestashopEntityType.TaxRuleGroup,
			PrestashopEntityType.Manufacturer,
			PrestashopEntityType.Supplier,
			PrestashopEntityType.Category,
			PrestashopEntityType.FeatureValue,
			PrestashopEntityType.ProductOption,
			PrestashopEntityType.ProductOptionValue,
			PrestashopEntityType.CustomerGroup
		})
		{
			// Each listed type is preloaded because product loading resolves tax groups,
			// suppliers, categories, features, options and customer groups by PrestaShop id.
			await _services.MapService.PreloadAsync(context.StoreId, type);
		}

		// PrepareBatchAsync runs once per batch, sized by LoadBatchProducts, before that batch's
		// rows reach LoadProductAsync.
		await LoadRootsAsync(context, new[] { PrestashopEntityType.Product }, PrestashopMigrationDefaults.LoadBatchProducts,
			batch => PrepareBatchAsync(context, batch),
			(row, json) => LoadProductAsync(context, row, json));
	}

	/// <summary>
	/// These steps run after the load, when the product rows have been processed and have their map
	/// entries.
	/// </summary>
	public override async Task PostLoadAsync(MigrationContext context)
	{
		await SaveRelatedProductsAsync(context);
		await LogSkippedSpecificPricesAsync(context);
	}

	/// <summary>
	/// Returns the first non-deleted match, or null when the match mode is neither Sku nor Slug.
	/// </summary>
	protected async Task<Product?> FindExistingProductAsync(MigrationContext context, JsonElement json, IList<JsonElement> combinations)
	{
		if (context.Settings.MatchExistingProductsBy == MatchExistingProductsBy.Sku)
		{
			// The candidates are the product reference followed by each combination reference.
			// Each is normalised with HtmlHelper.Code, empty values are dropped, and duplicates
			// are removed case-insensitively, so "AB-1" and "ab-1" are checked once.
			IEnumerable<string> identities = new[] { PrestashopJson.Str(json, "reference") }
				.Concat(combinations.Select(combination => PrestashopJson.Str(combination, "reference")))
				.Select(sku => HtmlHelper.Code(sku))
				.Where(sku => !string.IsNullOrEmpty(sku))
				.Distinct(StringComparer.OrdinalIgnoreCase);

			foreach (string sku in identities)
			{
				// For each candidate, a product SKU is tried first, then a combination SKU that
				// leads to its parent product.
				Product? existing = await _productService.GetProductBySkuAsync(sku);
					if (existing != null && !existing.Deleted)
					{
						return existing;
					}

				ProductAttributeCombination? combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(sku);
					if (combination != null)
					{
						existing = await _productService.GetProductByIdAsync(combination.ProductId);
						if (existing != null && !existing.Deleted)
						{
							return existing;
						}
					}
				}

			return null;
		}

		if (context.Settings.MatchExistingProductsBy != MatchExistingProductsBy.Slug)
		{
			return null;
		}

		// slug
		string slug = context.Lang(json, "link_rewrite");
		if (string.IsNullOrWhiteSpace(slug))
		{
			return null;
		}

		// The slug is trimmed and lowercased before lookup. A record is only accepted if it
		// belongs to a Product, since other entity types can own slugs too.
		UrlRecord? record = await _services.UrlRecordService.GetBySlugAsync(slug.Trim().ToLowerInvariant());
		if (record == null || record.EntityName != nameof(Product))
		{
			return null;
		}

		Product? slugged = await _productService.GetProductByIdAsync(record.EntityId);
			return slugged == null || slugged.Deleted ? null : slugged;
		}

	/// <summary>
	/// The publish mode can force a state; otherwise the product follows active, and a missing
	/// active counts as published.
	/// </summary>
	protected static bool IsPublished(MigrationContext context, JsonElement json) =>
		context.Settings.ProductPublishMode switch
		{
			ProductPublishMode.AllUnpublished => false,
			ProductPublishMode.AllPublished => true,
			_ => PrestashopJson.Bool(json, "active", true)
		};

	/// <summary>
	/// Converts a tax-exclusive Prestashop price to the nop price. When prices are to include tax and the source
	/// shop applies tax, the tax rule group's rate is added; the result is converted to the primary currency.
	/// </summary>
	protected async Task<decimal> ToNopPriceAsync(MigrationContext context, decimal priceExclTax, long taxGroupId)
	{
		decimal price = priceExclTax;

		// Tax is added only when all four conditions hold. For example, net 10 with a 20% rate
		// becomes 12; a zero price skips the rate lookup.
		if (IncludesTax(context) && taxGroupId > 0 && priceExclTax != 0 && await IsTaxAppliedAsync(context))
		{
			decimal? rate = await TaxRuleGroupMigrator.GetRateAsync(context, _services, taxGroupId);
			if (rate.HasValue)
			{
				price = priceExclTax * (1 + rate.Value / 100m);
			}
			else
			{
				// The warning key includes the group id, so each group without a rate is reported
				// once.
				await WarnOnceAsync(context, $"taxrate{taxGroupId}", $"Tax rule group {taxGroupId} has no active rule with a rate; its prices are kept tax-exclusive.");
			}
		}

		return await ToPrimaryAsync(context, price);
			}

	/// <summary>
	/// Returns false, warning once, when taxes are disabled in the source shop.
	/// </summary>
	protected async Task<bool> IsTaxAppliedAsync(MigrationContext context)
	{
		// When no source shop information is available, taxes are assumed to apply.
		if (context.Shop != null && !context.Shop.TaxEnabled)
		{
			await WarnOnceAsync(context, "taxdisabled", "Taxes are disabled in the source store; product and combination prices are kept tax-exclusive.");
			return false;
		}

		return true;
	}

	/// <summary>
	/// Returns the first non-empty code as the GTIN and the remaining codes as labelled barcodes.
	/// </summary>
	protected static (string? Gtin, IList<string> Barcodes) GetBarcodes(JsonElement json)
	{
		// A code of "0" counts as empty. If ean13 is empty and both upc and isbn are set, upc
		// becomes the GTIN and the barcodes list holds "isbn: " followed by the code.
		List<(string Label, string Code)> found = new (string Label, string Code)[]
			{
				("ean13", PrestashopJson.Str(json, "ean13")!),
				("upc", PrestashopJson.Str(json, "upc")!),
				("isbn", PrestashopJson.Str(json, "isbn")!)
			}
			.Select(item => (item.Label, Code: HtmlHelper.Code(item.Code)))
			.Where(item => !string.IsNullOrEmpty(item.Code) && item.Code != "0")
			.ToList();

		return found.Any()
			? (found[0].Code, found.Skip(1).Select(item => $"{item.Label}: {item.Code}").ToList())
			: (null, new List<string>());
	}

	/// <summary>
	/// Converts a weight from the shop's weight unit to the store's base weight, warning once when the unit is unknown.
	/// </summary>
	protected async Task<decimal> GetWeightAsync(MigrationContext context, decimal value)
	{
		// The unit is null when the shop is unknown. Because the warning key includes the unit,
		// each distinct unrecognised unit is reported once.
		string? unit = context.Shop?.WeightUnit;
			(decimal weight, bool converted) = await _services.WeightHelper.ToBaseWeightAsync(value, unit);
			if (!converted)
			{
				await WarnOnceAsync(context, "weightunit" + unit, $"Unrecognised shop weight unit \"{unit}\"; product weights are imported unconverted.");
			}

			return weight;
	}

	/// <summary>
	/// Converts a dimension from the shop's dimension unit to the store's base dimension, warning once when the unit is unknown.
	/// </summary>
	protected async Task<decimal> GetDimensionAsync(MigrationContext context, decimal value)
	{
		string? unit = context.Shop?.DimensionUnit;
			(decimal dimension, bool converted) = await _services.DimensionHelper.ToBaseDimensionAsync(value, unit);
			if (!converted)
			{
				await WarnOnceAsync(context, "dimunit" + unit, $"Unrecognised shop dimension unit \"{unit}\"; product dimensions are imported unconverted.");
			}

			return dimension;
	}
}
