/*
 * Runs the first migration step, which reads the source shop, stops the step when the source
 * cannot be used, and logs warnings for any gaps it finds. ExtractAsync stores the results on the
 * shared MigrationContext: the shop, the language map, the default language id, the time zone, the
 * row counts and the shop currency. ExtractAsync calls MatchLanguagesAsync after the version and
 * resource checks and before resolving the time zone. The currency branch may insert an
 * unpublished currency when the settings allow it.
 */
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Services.Directory;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Reads the selected shop and prepares language and currency mappings for all later steps.
/// </summary>
public class ShopMigrator : EntityMigratorBase
{
    #region Fields

    /// <summary>
    /// Looks up the shop currency by its code and, in create mode, inserts a missing one.
    /// </summary>
    protected readonly ICurrencyService _currencyService;

    #endregion

    #region Ctor

    /// <summary>
    /// Creates a new shop migrator.
    /// </summary>
    /// <param name="services">Shared services.</param>
    /// <param name="currencyService">Currency service.</param>
    public ShopMigrator(MigrationServices services, ICurrencyService currencyService)
        : base(services)
    {
        _currencyService = currencyService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Matches the source languages against languages available in the target store.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="shop">Shop information.</param>
    protected async Task MatchLanguagesAsync(MigrationContext context, ShopInfo shop)
    {
        // A new map replaces any earlier one. Keys are PrestaShop language ids and values are
        // target languages.
        context.LanguageMap = new Dictionary<int, Language>();
        context.DefaultPsLanguageId = shop.DefaultLanguageId;

        foreach (var language in shop.Languages)
        {
            var matched = MigrationSettingsService.MatchLanguage(language, context.Languages);
            // Unmatched languages that are inactive and not the default are dropped without a
            // warning.
            if (matched is not null)
                context.LanguageMap[language.Id] = matched;
            else if (language.Active || language.Id == shop.DefaultLanguageId)
                await WarnAsync(context, $"PrestaShop language {language.IsoCode} ({language.Name}) was not matched to a nopCommerce language; its localized content will be skipped.",
                    entityType: PrestashopEntityType.Language, prestashopId: PrestashopId.For("id", language.Id));

            // A mapping row is saved whether or not a match was found. An unmatched language is
            // stored with target id 0 and its ISO code as handle, or an empty handle when the code
            // is null.
            if (!context.IsDryRun)
                await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Language,
                    PrestashopId.For("id", language.Id), "Language", matched?.Id ?? 0, context.Run.Id, false, handle: language.IsoCode ?? string.Empty);
        }

        // If the shop default language found no match, it falls back to the target default
        // language. For example, unmatched default id 1 becomes map[1] = context.DefaultLanguage.
        // Ids of 0 or below are never added.
        if (!context.LanguageMap.ContainsKey(shop.DefaultLanguageId) && context.DefaultLanguage is not null && shop.DefaultLanguageId > 0)
            context.LanguageMap[shop.DefaultLanguageId] = context.DefaultLanguage;
    }

    #endregion

    #region Properties

    public override MigrationStepType StepType => MigrationStepType.Shop;

    #endregion

    #region Methods

    /// <inheritdoc />
    public override Task<int?> CountAsync(MigrationContext context)
    {
        // The step handles exactly one item, the shop itself.
        return Task.FromResult<int?>(1);
    }

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var settings = context.Settings;

        ShopInfo shop;
        try
        {
            shop = await _services.SettingsService.GetShopInfoAsync(settings, context.CancellationToken);
        }
        catch (NotSupportedException ex)
        {
            // Reading an unsupported source stops the step and keeps the original message.
            throw new MigrationStepAbortedException(ex.Message);
        }
        // The shop is stored on the context before the version check, so it is kept even when the
        // next check aborts.
        context.Shop = shop;
        context.Run.ShopUrl = MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl);

        if (!shop.IsSupportedVersion)
            throw new MigrationStepAbortedException($"PrestaShop {shop.Version} was not detected. This plugin supports PrestaShop 1.7 and 1.6 only.");

        if (string.IsNullOrEmpty(shop.Version))
            await WarnAsync(context, "The PrestaShop version could not be determined; the Webservice client was used as a fallback.");

        // Each required resource the API key cannot reach gives its own warning, and extraction
        // continues.
        foreach (var missing in PrestashopMigrationDefaults.RequiredResources.Where(resource => !shop.HasResource(resource)))
            await WarnAsync(context, $"The PrestaShop Webservice resource '{missing}' is not accessible with this API key. Grant it the required permission.");

        foreach (var warning in shop.Warnings)
            await WarnAsync(context, warning);

        // A ShopId of 0 with multistore on means no store filter is applied.
        if (shop.MultishopEnabled && settings.ShopId == 0)
            await WarnAsync(context, "Multistore is enabled but no specific store was selected. Data is extracted across all stores.");

        // The info line is written only when friendly URLs are reported as off.
        if (shop.FriendlyUrls == false)
            await LogAsync(context, MigrationLogLevel.Info, "Friendly URLs are disabled in PrestaShop; SEO slugs are generated from product names.");

        await MatchLanguagesAsync(context, shop);

        // The time zone from the settings wins. The one reported by the shop is used only when the
        // settings value is not found.
        context.ShopTimeZone = PsDateHelper.FindTimeZone(settings.ShopTimeZoneId) ?? PsDateHelper.FindTimeZone(shop.TimeZoneId);
        if (context.ShopTimeZone is null)
        {
            // The warning names the settings id when one is set, otherwise the id reported by the
            // shop.
            var timeZoneId = string.IsNullOrWhiteSpace(settings.ShopTimeZoneId) ? shop.TimeZoneId : settings.ShopTimeZoneId;
            await WarnAsync(context, string.IsNullOrWhiteSpace(timeZoneId)
                ? "PrestaShop did not report a store time zone; store clock times are treated as store local time."
                : $"The shared PrestaShop store time zone '{timeZoneId}' was not recognized in the target server. Store clock times are treated as store local time; choose a detected Windows time zone to avoid that.");
        }

        try
        {
            // A failed count load only warns, and context.Counts keeps whatever value it had
            // before.
            context.Counts = await _services.SettingsService.GetCountsAsync(settings, shop, context.CancellationToken);
        }
        catch (PrestashopApiException ex)
        {
            await WarnAsync(context, $"Row counts could not be loaded: {ex.Message}");
        }

        // Stays null when the shop reports no currency code or when the lookup finds none.
        context.ShopCurrency = string.IsNullOrEmpty(shop.CurrencyCode)
            ? null
            : await _currencyService.GetCurrencyByCodeAsync(shop.CurrencyCode);

        // A missing currency matters only when the run includes orders, products or cart rules.
        var currencyNeeded = MigrationRunService.HasStep(context.Run, MigrationStepType.Orders)
            || MigrationRunService.HasStep(context.Run, MigrationStepType.Products)
            || MigrationRunService.HasStep(context.Run, MigrationStepType.CartRules);
        var currencyHandled = false;
        if (context.ShopCurrency is null && currencyNeeded && !string.IsNullOrEmpty(shop.CurrencyCode))
        {
            // A missing code equal to the primary currency code, ignoring case, is not treated
            // here. For example, "eur" against primary "EUR" is skipped.
            if (!string.Equals(shop.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                currencyHandled = true;
                switch (settings.UnknownCurrencyMode)
                {
                    // In a dry run, CreateCurrency falls through to the default branch, so it
                    // warns about 1:1 conversion instead of inserting.
                    case UnknownCurrencyMode.CreateCurrency when !context.IsDryRun:
                        // The new currency gets rate 1 and stays unpublished until an admin sets
                        // the real rate.
                        var currency = new Currency
                        {
                            Name = shop.CurrencyCode,
                            CurrencyCode = shop.CurrencyCode,
                            Rate = 1,
                            DisplayLocale = string.Empty,
                            CustomFormatting = string.Empty,
                            Published = false,
                            DisplayOrder = 99,
                            CreatedOnUtc = DateTime.UtcNow,
                            UpdatedOnUtc = DateTime.UtcNow,
                            RoundingType = RoundingType.Rounding001
                        };
                        await _currencyService.InsertCurrencyAsync(currency);
                        context.ShopCurrency = currency;
                        await WarnAsync(context, $"Currency {shop.CurrencyCode} was created automatically. Its exchange rate must be set under Configuration > Currencies for converted amounts to be correct.");
                        break;

                    // FailStep only warns here, and ShopCurrency stays null.
                    case UnknownCurrencyMode.FailStep:
                        await WarnAsync(context, $"Currency {shop.CurrencyCode} does not exist in nopCommerce; orders, products and vouchers using it will fail.");
                        break;

                    default:
                        await WarnAsync(context, $"Currency {shop.CurrencyCode} does not exist in nopCommerce; its prices and amounts were converted 1:1 to {context.PrimaryCurrency?.CurrencyCode}");
                        break;
                }
            }
        }

        // This info line is written only when an existing currency other than the primary one was
        // found and no missing-currency branch ran. A currency created above sets currencyHandled,
        // so it skips this line.
        if (!currencyHandled && context.ShopCurrency is not null && context.PrimaryCurrency is not null && context.ShopCurrency.Id != context.PrimaryCurrency.Id)
            await LogAsync(context, MigrationLogLevel.Info,
                $"Currency {shop.CurrencyCode} is mapped to nopCommerce currency {context.PrimaryCurrency.CurrencyCode} (latest-rate conversion). " +
                $"Prices are converted with the current store rate {context.ShopCurrency.Rate}");

        // An example summary is "My Shop, PrestaShop 1.7.8, EUR, kg/cm, 2 of 3 languages matched".
        // The matched count includes the default-language fallback.
        context.Step.Message = $"{shop.ShopName}, PrestaShop {(string.IsNullOrEmpty(shop.Version) ? "unknown" : shop.Version)}, {shop.CurrencyCode}, {shop.WeightUnit}/{shop.DimensionUnit}, {context.LanguageMap.Count} of {shop.Languages.Count} languages matched";
        // The single shop item is counted as succeeded before the extract ends with a total of 1.
        context.Step.Succeeded = 1;
        await EndExtractAsync(context, 1);
    }

    #endregion
}
