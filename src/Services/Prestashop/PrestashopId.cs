/*
 * Builds and splits the "resource/number" keys that identify Prestashop records in staging, and
 * maps webservice resource names to entity types. For builds a key, and Resource and NumericId
 * take one apart again. StagingId trims a key and swaps over-long ones for a hash. ToEntityType
 * reads the shared case-insensitive map forwards, while the typed For overload searches it
 * backwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>
/// Helpers for the composite Prestashop identifiers used as staging keys: "{resource}/{resourceRecordId}".
/// </summary>
public static class PrestashopId
{
    /// <summary>
    /// Invariant culture keeps the number free of locale separators, so products and 42 always give
    /// "products/42".
    /// </summary>
    public static string For(string resource, long id)
        => $"{resource}/{id.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Staging key of an entity type: its webservice resource name and the record id.
    /// </summary>
    public static string For(PrestashopEntityType entityType, long id)
        => For(_entityMap.First(pair => pair.Value == entityType).Key, id);

    /// <summary>
    /// Splits at the last slash, so nested resources keep their full prefix: "images/products/7"
    /// gives "images/products".
    /// </summary>
    public static string Resource(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return string.Empty;

        var slash = id.LastIndexOf('/');
        // A key with no slash (-1) or one starting with a slash (0) has no resource part and
        // yields an empty string.
        return slash > 0 ? id[..slash] : string.Empty;
    }

    public static long NumericId(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return 0;

        // Anything after "?" is dropped and empty segments are removed, so "products/42/?x=1"
        // splits to ["products","42"] and returns 42.
        var segments = id.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A non-numeric last segment, such as "products/abc", falls through to 0, the same as
        // blank input.
        return long.TryParse(segments.LastOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// Blank or whitespace-only ids become null rather than an empty string, so callers only have
    /// to test for one missing value.
    /// </summary>
    public static string Normalize(string id)
        => string.IsNullOrWhiteSpace(id) ? null : id.Trim();

    /// <summary>
    /// Stable short staging key. Prestashop ids are usually tiny ("product/42") but combination/translation
    /// selectors can be massively compounded (hundreds of bytes) and blow past the 255-char staging key.
    /// Over-long ids get a deterministic "#"+hash surrogate — same input always yields the same key, so
    /// cross-references (product ← its combinations) still resolve and resume identification still works.
    /// </summary>
    public static string StagingId(string id)
    {
        id = Normalize(id);
        // Null stays null, and ids at or under the limit pass through unchanged apart from
        // trimming.
        if (string.IsNullOrEmpty(id) || id.Length <= PrestashopMigrationDefaults.IdMaxLength)
            return id;

        // The hash is taken from the trimmed id, so surrounding spaces don't change the resulting
        // key.
        return "#" + PrestashopWebserviceClient.GetHash(id);
    }

    /// <summary>
    /// "customer_messages" and "messages" both map to CustomerMessage. The typed For uses the first
    /// matching pair, and it throws InvalidOperationException for an entity type that has no entry
    /// here.
    /// </summary>
    private static readonly Dictionary<string, PrestashopEntityType> _entityMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["shops"] = PrestashopEntityType.Shop,
        ["languages"] = PrestashopEntityType.Language,
        ["currencies"] = PrestashopEntityType.Currency,
        ["countries"] = PrestashopEntityType.Country,
        ["states"] = PrestashopEntityType.State,
        ["tax_rule_groups"] = PrestashopEntityType.TaxRuleGroup,
        ["tax_rules"] = PrestashopEntityType.TaxRule,
        ["taxes"] = PrestashopEntityType.Tax,
        ["manufacturers"] = PrestashopEntityType.Manufacturer,
        ["suppliers"] = PrestashopEntityType.Supplier,
        ["categories"] = PrestashopEntityType.Category,
        ["product_features"] = PrestashopEntityType.Feature,
        ["product_feature_values"] = PrestashopEntityType.FeatureValue,
        ["product_options"] = PrestashopEntityType.ProductOption,
        ["product_option_values"] = PrestashopEntityType.ProductOptionValue,
        ["products"] = PrestashopEntityType.Product,
        ["combinations"] = PrestashopEntityType.Combination,
        ["images/products"] = PrestashopEntityType.ProductImage,
        ["stock_availables"] = PrestashopEntityType.StockAvailable,
        ["specific_prices"] = PrestashopEntityType.SpecificPrice,
        ["tags"] = PrestashopEntityType.Tag,
        ["attachments"] = PrestashopEntityType.Attachment,
        ["customizations"] = PrestashopEntityType.CustomizationField,
        ["groups"] = PrestashopEntityType.CustomerGroup,
        ["customers"] = PrestashopEntityType.Customer,
        ["addresses"] = PrestashopEntityType.Address,
        ["cart_rules"] = PrestashopEntityType.CartRule,
        ["orders"] = PrestashopEntityType.Order,
        ["order_details"] = PrestashopEntityType.OrderDetail,
        ["order_histories"] = PrestashopEntityType.OrderHistory,
        ["order_carriers"] = PrestashopEntityType.OrderCarrier,
        ["order_payments"] = PrestashopEntityType.OrderPayment,
        ["order_slips"] = PrestashopEntityType.OrderSlip,
        ["order_cart_rules"] = PrestashopEntityType.OrderCartRule,
        ["customer_threads"] = PrestashopEntityType.CustomerThread,
        ["customer_messages"] = PrestashopEntityType.CustomerMessage,
        ["messages"] = PrestashopEntityType.CustomerMessage,
        ["carriers"] = PrestashopEntityType.Carrier,
        ["order_states"] = PrestashopEntityType.OrderState,
        ["cms"] = PrestashopEntityType.CmsPage,
    };

    /// <summary>
    /// A null or empty resource returns the fallback before the lookup, because TryGetValue throws
    /// on a null key. Matching ignores case, so "Products" also finds Product.
    /// </summary>
    public static PrestashopEntityType ToEntityType(string resource, PrestashopEntityType fallback)
        => !string.IsNullOrEmpty(resource) && _entityMap.TryGetValue(resource, out var type) ? type : fallback;
}
