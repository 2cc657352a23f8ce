using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// The Prestashop connection info model.
    /// </summary>
    public record ConnectionInfoModel : BaseNopModel
    {
        /// <summary>
        /// Gets or sets whether the connection check succeeded.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string? Error { get; set; }
        /// <summary>
        /// Gets or sets the connector source identifier.
        /// </summary>
        public string? Source { get; set; }
        /// <summary>
        /// Gets or sets the shop name reported by Prestashop.
        /// </summary>
        public string? ShopName { get; set; }
        /// <summary>
        /// Gets or sets the shop base URL.
        /// </summary>
        public string? StoreUrl { get; set; }
        /// <summary>
        /// Gets or sets the admin e-mail reported by Prestashop.
        /// </summary>
        public string? Email { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop core version string.
        /// </summary>
        public string? Version { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop core version family.
        /// </summary>
        public string? VersionFamily { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the detected Prestashop version is verified-supported.
        /// </summary>
        public bool VersionSupported { get; set; } = true;
        /// <summary>
        /// Gets or sets the HTTP auth mode used for this connection.
        /// </summary>
        public string? AuthMode { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether multistore is enabled in Prestashop.
        /// </summary>
        public bool MultishopEnabled { get; set; }
        /// <summary>
        /// Gets or sets the list of Prestashop shops.
        /// </summary>
        public IList<ConnectionShopModel> Shops { get; set; } = new List<ConnectionShopModel>();
        /// <summary>
        /// Gets or sets the identifier of the Prestashop shop currently selected for migration.
        /// </summary>
        public int SelectedShopId { get; set; }
        /// <summary>
        /// Gets or sets the default Prestashop language identifier.
        /// </summary>
        public string? DefaultLanguage { get; set; }
        /// <summary>
        /// Gets or sets the list of Prestashop languages active on the selected shop.
        /// </summary>
        public IList<ConnectionLanguageModel> Languages { get; set; } = new List<ConnectionLanguageModel>();
        /// <summary>
        /// Gets or sets the Prestashop shop default currency iso code.
        /// </summary>
        public string? CurrencyCode { get; set; }
        /// <summary>
        /// Gets or sets the nop primary store currency iso code.
        /// </summary>
        public string? NopPrimaryCurrencyCode { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the Prestashop currency exists in nop and is published.
        /// </summary>
        public bool CurrencyExistsInNop { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop weight unit.
        /// </summary>
        public string? WeightUnit { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop dimension unit.
        /// </summary>
        public string? DimensionUnit { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop time zone identifier.
        /// </summary>
        public string? TimeZoneId { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether friendly URLs are enabled in Prestashop.
        /// </summary>
        public bool? FriendlyUrls { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop product URL pattern.
        /// </summary>
        public string? ProductRoute { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop default out-of-stock behavior.
        /// </summary>
        public string? OutOfStockDefault { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether store configuration is readable.
        /// </summary>
        public bool ConfigurationReadable { get; set; }
        /// <summary>
        /// Gets or sets the list of resources granted by the Prestashop webservice key.
        /// </summary>
        public IList<string> GrantedResources { get; set; } = new List<string>();
        /// <summary>
        /// Gets or sets the list of missing required resources.
        /// </summary>
        public IList<string> MissingRequiredResources { get; set; } = new List<string>();
        /// <summary>
        /// Gets or sets the list of missing recommended resources.
        /// </summary>
        public IList<string> MissingRecommendedResources { get; set; } = new List<string>();
        /// <summary>
        /// Gets or sets the counts of source entities.
        /// </summary>
        public IList<ConnectionCountModel> Counts { get; set; } = new List<ConnectionCountModel>();
        /// <summary>
        /// Gets or sets the list of warnings.
        /// </summary>
        public IList<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// Gets or sets the UTC timestamp of the last check.
        /// </summary>
        public DateTime CheckedOnUtc { get; set; }
    }

    /// <summary>
    /// The Prestashop shop model used in the connection check result.
    /// </summary>
    public record ConnectionShopModel : BaseNopModel
    {
        /// <summary>
        /// Gets or sets the shop identifier.
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Gets or sets the shop name.
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// Gets or sets the shop base URL.
        /// </summary>
        public string? Url { get; set; }
    }

    /// <summary>
    /// The Prestashop language model used in the connection check result.
    /// </summary>
    public record ConnectionLanguageModel : BaseNopModel
    {
        /// <summary>
        /// Gets or sets the Prestashop language identifier.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop ISO code.
        /// </summary>
        public string? IsoCode { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop locale.
        /// </summary>
        public string? Locale { get; set; }
        /// <summary>
        /// Gets or sets the Prestashop language display name.
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// Gets or sets the corresponding nop language display name.
        /// </summary>
        public string? NopLanguageName { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the language is the default one on Prestashop.
        /// </summary>
        public bool IsDefault { get; set; }
    }
}
