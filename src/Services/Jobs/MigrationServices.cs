/*
 * Bundles the services the migrators share into one object, so a migrator takes a single argument
 * instead of sixteen. The constructor stores each argument in a get-only property of the same
 * role: the PrestaShop source, the staging, map, settings, run and log services, the entity reader
 * and inserter, the helpers for localized values, slugs, addresses, weights and dimensions, and
 * the URL record, picture, generic attribute and store mapping services. It holds no other state
 * and adds no behaviour of its own. LookupService returns the same MigrationDataService instance
 * as DataService, so lookups and inserts both go through one object.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Media;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// The services every migrator uses, handed over as one.
/// </summary>
public class MigrationServices
{
    #region Ctor

    /// <summary>
    /// Takes every shared service as a parameter and keeps it for the object's lifetime; none of
    /// the arguments is checked or wrapped, so a null argument is stored as null.
    /// </summary>
    public MigrationServices(IPrestashopSource source,
        MigrationStagingService stagingService,
        MigrationMapService mapService,
        MigrationSettingsService settingsService,
        MigrationRunService runService,
        MigrationLogService logService,
        MigrationDataService dataService,
        LocalizedHelper localizedHelper,
        SlugHelper slugHelper,
        AddressHelper addressHelper,
        WeightHelper weightHelper,
        DimensionHelper dimensionHelper,
        IUrlRecordService urlRecordService,
        IPictureService pictureService,
        IGenericAttributeService genericAttributeService,
        IRepository<StoreMapping> storeMappingRepository)
    {
        // The properties are get-only, so these assignments are the only place the shared services
        // are set.
        Source = source;
        StagingService = stagingService;
        MapService = mapService;
        SettingsService = settingsService;
        RunService = runService;
        LogService = logService;
        // LookupService reads this same field, so replacing DataService here also changes what
        // lookups use.
        DataService = dataService;
        LocalizedHelper = localizedHelper;
        SlugHelper = slugHelper;
        AddressHelper = addressHelper;
        WeightHelper = weightHelper;
        DimensionHelper = dimensionHelper;
        UrlRecordService = urlRecordService;
        PictureService = pictureService;
        GenericAttributeService = genericAttributeService;
        // The raw StoreMapping repository is exposed directly, so store mapping rows are handled
        // without a service layer in between.
        StoreMappingRepository = storeMappingRepository;
    }

    #endregion

    #region Properties

    /// <summary>The PrestaShop shop being read.</summary>
    public IPrestashopSource Source { get; }

    /// <summary>Staged rows.</summary>
    public MigrationStagingService StagingService { get; }

    /// <summary>PrestaShop id to nopCommerce id map.</summary>
    public MigrationMapService MapService { get; }

    /// <summary>Plugin settings and shop information.</summary>
    public MigrationSettingsService SettingsService { get; }

    /// <summary>Runs and steps.</summary>
    public MigrationRunService RunService { get; }

    /// <summary>Run log.</summary>
    public MigrationLogService LogService { get; }

    /// <summary>Inserts entities of any type.</summary>
    public MigrationDataService DataService { get; }

    /// <summary>Finds entities of any type.</summary>
    public MigrationDataService LookupService => DataService;

    /// <summary>Localized values and slugs.</summary>
    public LocalizedHelper LocalizedHelper { get; }

    /// <summary>Slugs.</summary>
    public SlugHelper SlugHelper { get; }

    /// <summary>Addresses.</summary>
    public AddressHelper AddressHelper { get; }

    /// <summary>Weights.</summary>
    public WeightHelper WeightHelper { get; }

    /// <summary>Dimensions.</summary>
    public DimensionHelper DimensionHelper { get; }

    /// <summary>URL records.</summary>
    public IUrlRecordService UrlRecordService { get; }

    /// <summary>Pictures.</summary>
    public IPictureService PictureService { get; }

    /// <summary>Generic attributes.</summary>
    public IGenericAttributeService GenericAttributeService { get; }

    /// <summary>Store mappings.</summary>
    public IRepository<StoreMapping> StoreMappingRepository { get; }

    #endregion
}
