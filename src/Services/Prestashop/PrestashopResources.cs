/*
 * Holds the resource names used to address a shop webservice and builds the filter values, query
 * strings and relative paths sent to it. The filter helpers produce bracketed values that callers
 * put into a filters dictionary. BuildQuery then joins display, filters, sort and limit into one
 * query string, escaping each value. ImagePath and AttachmentFilePath build resource paths rather
 * than queries. No state is kept between calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

public static class PrestashopResources
{
    public const string Configurations = "configurations";
    public const string Languages = "languages";
    public const string Currencies = "currencies";
    public const string Countries = "countries";
    public const string States = "states";
    public const string Shops = "shops";
    public const string ShopUrls = "shop_urls";
    public const string TaxRuleGroups = "tax_rule_groups";
    public const string TaxRules = "tax_rules";
    public const string Taxes = "taxes";
    public const string Manufacturers = "manufacturers";
    public const string Suppliers = "suppliers";
    public const string Categories = "categories";
    public const string ProductFeatures = "product_features";
    public const string ProductFeatureValues = "product_feature_values";
    public const string ProductOptions = "product_options";
    public const string ProductOptionValues = "product_option_values";
    public const string Products = "products";
    public const string Combinations = "combinations";
    public const string StockAvailables = "stock_availables";
    public const string SpecificPrices = "specific_prices";
    public const string Tags = "tags";
    public const string Attachments = "attachments";
    public const string ProductCustomizationFields = "product_customization_fields";
    public const string Images = "images";

    public const string Groups = "groups";
    public const string Customers = "customers";
    public const string Addresses = "addresses";
    public const string CartRules = "cart_rules";

    public const string Orders = "orders";
    public const string OrderDetails = "order_details";
    public const string OrderHistories = "order_histories";
    public const string OrderStates = "order_states";
    public const string OrderCarriers = "order_carriers";
    public const string OrderPayments = "order_payments";
    public const string OrderSlips = "order_slips";
    public const string OrderCartRules = "order_cart_rules";

    public const string CustomerThreads = "customer_threads";
    public const string CustomerMessages = "customer_messages";
    public const string Messages = "messages";
    public const string Carriers = "carriers";
    public const string ContentManagementSystem = "content_management_system";

    /// <summary>
    /// These image constants hold the same strings as the matching entity resources, so passed to
    /// ImagePath as the image type they give paths such as "images/products/7".
    /// </summary>
    public const string ProductImages = "products";
    public const string CategoryImages = "categories";
    public const string ManufacturerImages = "manufacturers";
    public const string SupplierImages = "suppliers";

    /// <summary>
    /// Gets the fields asked for when rows are read with all their values
    /// </summary>
    public const string Fields = "full";

    /// <summary>
    /// Duplicates are dropped and numbers are formatted invariantly, so {3, 5, 3} gives "[3|5]",
    /// and an empty sequence gives "[]".
    /// </summary>
    public static string ListFilter(IEnumerable<long> values)
    {
        return "[" + string.Join("|", values.Distinct().Select(value => value.ToString(CultureInfo.InvariantCulture))) + "]";
    }

    /// <summary>
    /// Null and empty strings are skipped before the case-sensitive Distinct, so {"a", "", "a",
    /// "b"} gives "[a|b]"; nothing is escaped here.
    /// </summary>
    public static string ListFilter(IEnumerable<string> values)
    {
        return "[" + string.Join("|", values.Where(value => !string.IsNullOrEmpty(value)).Distinct()) + "]";
    }

    /// <summary>
    /// Both bounds are inserted as given, with no check that from is not greater than to.
    /// </summary>
    public static string IntervalFilter(string from, string to)
    {
        return $"[{from},{to}]";
    }

    /// <summary>
    /// The upper bound is int.MaxValue rather than long.MaxValue, so 100 gives "[100,2147483647]".
    /// </summary>
    public static string IdsFrom(long from)
    {
        return IntervalFilter(from.ToString(CultureInfo.InvariantCulture), int.MaxValue.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Wraps the value in percent signs, so "abc" gives "%abc%"; when this passes through
    /// BuildQuery, Uri.EscapeDataString turns each % into %25.
    /// </summary>
    public static string Literal(string value)
    {
        return "%" + value + "%";
    }

    /// <summary>
    /// Parts are emitted in a fixed order: display, filters in dictionary order, sort, multishop,
    /// then limit, joined by "&amp;". A null filters dictionary counts as empty, and with no inputs
    /// the result is an empty string.
    /// </summary>
    public static string BuildQuery(string display, IDictionary<string, string> filters, string sort, string limit)
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(display))
            parts.Add("display=" + Uri.EscapeDataString(display));

        var multiShop = false;
        foreach (var (key, value) in filters ?? new Dictionary<string, string>())
        {
            // Entries with an empty key or value are skipped, so an empty filter is never sent.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                continue;

            // A key may be given as "filter[id]" or as "id"; key[7..^1] strips the wrapper, so
            // both produce "filter[id]=". The field name itself is not escaped.
            var field = key.StartsWith("filter[", StringComparison.OrdinalIgnoreCase) && key.EndsWith(']') ? key[7..^1] : key;
            parts.Add("filter[" + field + "]=" + Uri.EscapeDataString(value));
            // Any filter field starting with id_shop, or a sort mentioning id_shop, sets the flag,
            // and "multishop=1" is then added only once.
            multiShop |= field.StartsWith("id_shop", StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrEmpty(sort))
        {
            parts.Add("sort=" + Uri.EscapeDataString(sort));
            multiShop |= sort.Contains("id_shop", StringComparison.OrdinalIgnoreCase);
        }

        if (multiShop)
            parts.Add("multishop=1");

        if (!string.IsNullOrEmpty(limit))
            parts.Add("limit=" + Uri.EscapeDataString(limit));

        return string.Join("&", parts);
    }

    /// <summary>
    /// A null, zero or negative imageId fails the lifted comparison, so ImagePath("products", 7,
    /// null, "x") gives "images/products/7". ImagePath("products", 7, 12, " small ") gives
    /// "images/products/7/12/small". The type name is used only when an image id is present.
    /// </summary>
    public static string ImagePath(string imageType, long objectId, long? imageId, string imageTypeName)
    {
        var path = $"{Images}/{imageType}/{objectId.ToString(CultureInfo.InvariantCulture)}";
        if (imageId > 0)
        {
            path += "/" + imageId.Value.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(imageTypeName))
                path += "/" + Uri.EscapeDataString(imageTypeName.Trim());
        }

        return path;
    }

    /// <summary>
    /// For 42 this returns "attachments/42", using the same text as the Attachments constant.
    /// </summary>
    public static string AttachmentFilePath(long attachmentId)
    {
        return "attachments/" + attachmentId.ToString(CultureInfo.InvariantCulture);
    }
}
