/*
 * Checks the PrestaShop migration configuration form with FluentValidation rules that are all
 * registered in the constructor. Most rules run only when the form is in the all-stores scope
 * (ActiveStoreScopeConfiguration is 0) or when that field's override-for-store flag is set, so
 * values inherited in a store scope are not checked. The last four rules have no such condition
 * and run in every scope. Every error text is a localized resource fetched through the injected
 * localization service.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Validators;

/// <summary>
/// Represents validator for <see cref="ConfigurationModel"/>.
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    #region Ctor

    /// <summary>
    /// The localization service is used only to resolve the message text for each rule.
    /// </summary>
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // The URL is required only when a webservice key is filled in. Both may be left blank
        // together. In the all-stores scope, key "abc" with an empty URL fails.
        RuleFor(model => model.StoreUrl).NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.StoreUrl.Required"))
            .When(model => (model.ActiveStoreScopeConfiguration == 0 || model.StoreUrl_OverrideForStore)
                        && !string.IsNullOrWhiteSpace(model.WebserviceKey));
        // The pattern is matched against the URL after MigrationSettingsService.NormalizeStoreUrl
        // has processed it, ignoring case, not against the raw input. A blank URL skips this rule
        // and is left to the rule above.
        RuleFor(model => model.StoreUrl)
            .Must(url => System.Text.RegularExpressions.Regex.IsMatch(
                MigrationSettingsService.NormalizeStoreUrl(url),
                MigrationSettingsService.StoreUrlRegex,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.StoreUrl.Pattern"))
            .When(model => !string.IsNullOrWhiteSpace(model.StoreUrl) && (model.ActiveStoreScopeConfiguration == 0 || model.StoreUrl_OverrideForStore));
        // Unlike the URL rule, this one also needs Enabled. While the plugin is disabled, a URL
        // without a key passes.
        RuleFor(model => model.WebserviceKey).NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.WebserviceKey.Required"))
            .When(model => (model.ActiveStoreScopeConfiguration == 0 || model.WebserviceKey_OverrideForStore)
                        && !string.IsNullOrWhiteSpace(model.StoreUrl)
                        && model.Enabled);
        // The key is trimmed before matching, so surrounding spaces do not cause a failure. The
        // When condition excludes null or blank keys, so Trim always has a value.
        RuleFor(model => model.WebserviceKey)
            .Must(key => System.Text.RegularExpressions.Regex.IsMatch(key.Trim(), MigrationSettingsService.WebserviceKeyRegex))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.WebserviceKey.Pattern"))
            .When(model => !string.IsNullOrWhiteSpace(model.WebserviceKey) && (model.ActiveStoreScopeConfiguration == 0 || model.WebserviceKey_OverrideForStore));
        // Zero passes; only negative ids fail.
        RuleFor(model => model.ShopId).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.ShopId.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ShopId_OverrideForStore);
        // The time zone is optional. A non-blank id passes only if PsDateHelper.FindTimeZone
        // returns non-null for it.
        RuleFor(model => model.ShopTimeZoneId)
            .Must(timeZoneId => PsDateHelper.FindTimeZone(timeZoneId) != null)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.ShopTimeZoneId.Invalid"))
            .When(model => !string.IsNullOrWhiteSpace(model.ShopTimeZoneId) && (model.ActiveStoreScopeConfiguration == 0 || model.ShopTimeZoneId_OverrideForStore));
        // Inclusive range, so 1 and 16 pass while 0 and 17 fail.
        RuleFor(model => model.ImageDownloadParallelism).InclusiveBetween(1, 16)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.ImageDownloadParallelism.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ImageDownloadParallelism_OverrideForStore);
        RuleFor(model => model.SkipImagesLargerThanMb).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.SkipImagesLargerThanMb.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SkipImagesLargerThanMb_OverrideForStore);
        RuleFor(model => model.CategoriesParentCategoryId).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.CategoriesParentCategoryId.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.CategoriesParentCategoryId_OverrideForStore);
        RuleFor(model => model.DefaultWarehouseId).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.DefaultWarehouseId.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.DefaultWarehouseId_OverrideForStore);
        // WithMessageAwait attaches to MinimumLength, the last validator in the chain, so an empty
        // value gets the NotEmpty default message. The condition covers both checks and applies
        // only in the fixed-password mode. For example, "abc12" (5 characters) fails.
        RuleFor(model => model.FixedPassword).NotEmpty().MinimumLength(6)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.FixedPassword.MinLength"))
            .When(model => model.PasswordModeId == (int)Domain.PasswordMode.FixedPasswordFromSetting
                        && (model.ActiveStoreScopeConfiguration == 0 || model.FixedPassword_OverrideForStore));
        // Equal dates pass. If either date is missing, the rule is skipped, which allows an
        // open-ended range. Only the to-date override flag gates this rule.
        RuleFor(model => model.OrdersToDate).GreaterThanOrEqualTo(model => model.OrdersFromDate)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.OrdersToDate.RangeInvalid"))
            .When(model => model.OrdersFromDate.HasValue && model.OrdersToDate.HasValue
                        && (model.ActiveStoreScopeConfiguration == 0 || model.OrdersToDate_OverrideForStore));
        // The lower bound is fixed at 10 and the upper bound comes from
        // PrestashopMigrationDefaults.MaxPageSize, both inclusive.
        RuleFor(model => model.PageSize).InclusiveBetween(10, PrestashopMigrationDefaults.MaxPageSize)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.PageSize.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.PageSize_OverrideForStore);
        // Accepts 30 to 600 seconds inclusive.
        RuleFor(model => model.RequestTimeoutSeconds).InclusiveBetween(30, 600)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.RequestTimeoutSeconds.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.RequestTimeoutSeconds_OverrideForStore);
        // The percentage must lie between 0 and 100 inclusive.
        RuleFor(model => model.FailOnErrorThresholdPercent).InclusiveBetween(0, 100)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.FailOnErrorThresholdPercent.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.FailOnErrorThresholdPercent_OverrideForStore);
        // This rule and the three after it have no When clause, so they apply in every store scope
        // whatever the override flags are. Accepts 1 to 60 minutes.
        RuleFor(model => model.StaleAfterMinutes).InclusiveBetween(1, 60)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.StaleAfterMinutes.Range"));
        // Zero passes; only negative day counts fail.
        RuleFor(model => model.StagingRetentionDays).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.StagingRetentionDays.Range"));
        // Accepts 1 to 10,000 inclusive; 0 fails.
        RuleFor(model => model.PasswordRecoveryBatchSize).InclusiveBetween(1, 10_000)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.PasswordRecoveryBatchSize.Range"));
        // As with staging retention, 0 passes and only negative values fail.
        RuleFor(model => model.LogRetentionDays).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.LogRetentionDays.Range"));
    }

    #endregion
}
