/*
 * Maps each migration step to the resource names it needs, lists the steps a user can choose, and
 * decides from the settings whether a step is switched on. GetRequiredResources copies its list
 * from a static table and adds "combinations" for the Products step. GetSelectableSteps leaves out
 * Shop, Undo and Clear. IsSelectedBySettings returns false for those three, and for any step that
 * has no arm of its own.
 */
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

public static class MigrationSteps
{
    /// <summary>
    /// Shop, Redirects, Undo and Clear map to empty arrays, so they need no resources. Stock uses
    /// the same "products" resource as Products.
    /// </summary>
    private static readonly Dictionary<MigrationStepType, string[]> _requiredResources = new()
    {
        [MigrationStepType.Shop] = [],
        [MigrationStepType.TaxRuleGroups] = ["tax_rule_groups", "taxes", "tax_rules"],
        [MigrationStepType.Manufacturers] = ["manufacturers"],
        [MigrationStepType.Suppliers] = ["suppliers"],
        [MigrationStepType.Categories] = ["categories"],
        [MigrationStepType.Features] = ["product_features", "product_feature_values"],
        [MigrationStepType.Attributes] = ["product_options", "product_option_values"],
        [MigrationStepType.Products] = ["products"],
        [MigrationStepType.Stock] = ["products"],
        [MigrationStepType.CustomerGroups] = ["groups"],
        [MigrationStepType.Customers] = ["customers"],
        [MigrationStepType.CartRules] = ["cart_rules"],
        [MigrationStepType.Orders] = ["orders", "order_details", "order_carriers"],
        [MigrationStepType.CmsPages] = ["cms"],
        [MigrationStepType.Redirects] = [],
        [MigrationStepType.Undo] = [],
        [MigrationStepType.Clear] = [],
    };

    public static IEnumerable<string> GetRequiredResources(MigrationStepType stepType, PrestashopMigrationSettings? settings = null)
    {
        // The array is copied into a new list, so adding "combinations" later never changes the
        // shared table. A step that is missing from the table gives an empty list.
        var resources = _requiredResources.TryGetValue(stepType, out var values)
            ? values.ToList()
            : [];

        // settings?.ImportCombinations != false is true when settings is null or the flag is true.
        // Only an explicit false leaves combinations out. For example,
        // GetRequiredResources(Products) with no settings returns "products" and then
        // "combinations".
        if (stepType == MigrationStepType.Products && settings?.ImportCombinations != false)
            resources.Add("combinations");

        return resources;
    }

    /// <summary>
    /// The steps are sorted by their underlying integer value, so the order does not depend on how
    /// Enum.GetValues lists them.
    /// </summary>
    public static IList<MigrationStepType> GetSelectableSteps()
        => Enum.GetValues<MigrationStepType>()
            .Where(type => type is not (
                MigrationStepType.Shop or
                MigrationStepType.Undo or
                MigrationStepType.Clear))
            .OrderBy(type => (int)type)
            .ToList();

    public static bool IsSelectedBySettings(PrestashopMigrationSettings settings, MigrationStepType stepType)
    {
        // Stock is selected only when stock import is on and product import is off. ImportStock
        // true with ImportProducts true gives false. Suppliers counts as selected for any
        // SupplierMode other than Ignore.
        return stepType switch
        {
            MigrationStepType.TaxRuleGroups => settings.ImportTaxRuleGroups,
            MigrationStepType.Manufacturers => settings.ImportManufacturers,
            MigrationStepType.Suppliers => settings.SupplierMode != SupplierMode.Ignore,
            MigrationStepType.Categories => settings.ImportCategories,
            MigrationStepType.Features => settings.ImportFeatures,
            MigrationStepType.Attributes => settings.ImportAttributes,
            MigrationStepType.Products => settings.ImportProducts,
            MigrationStepType.Stock => settings.ImportStock && !settings.ImportProducts,
            MigrationStepType.CustomerGroups => settings.ImportCustomerGroups,
            MigrationStepType.Customers => settings.ImportCustomers,
            MigrationStepType.CartRules => settings.ImportCartRules,
            MigrationStepType.Orders => settings.ImportOrders,
            MigrationStepType.CmsPages => settings.ImportCmsPages,
            MigrationStepType.Redirects => settings.ImportRedirects,
            _ => false,
        };
    }
}
