// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Factories, Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions):
// the admin model factory that fills store lists (the store-scope selector of settings pages), and
// the mapping of a settings object onto a settings page model.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Configuration;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IBaseAdminModelFactory
    {
        /// <summary>Adds the stores (value = id), after an item "0" for all stores when withSpecialDefaultItem.</summary>
        Task PrepareStoresAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
    }

    public class BaseAdminModelFactory : IBaseAdminModelFactory
    {
        private readonly ILocalizationService _localizationService;
        private readonly IStoreService _storeService;

        public BaseAdminModelFactory(ILocalizationService localizationService, IStoreService storeService)
        {
            _localizationService = localizationService;
            _storeService = storeService;
        }

        public async Task PrepareStoresAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            ArgumentNullException.ThrowIfNull(items);
            if (withSpecialDefaultItem)
                items.Add(new SelectListItem(defaultItemText ?? await _localizationService.GetResourceAsync("Admin.Common.All"), "0"));
            foreach (var store in await _storeService.GetAllStoresAsync())
                items.Add(new SelectListItem(store.Name, store.Id.ToString()));
        }
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        /// <summary>A new model whose properties take the values of the settings' properties of the
        /// same name and type.</summary>
        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : BaseNopModel, new()
        {
            var model = new TModel();
            foreach (var target in typeof(TModel).GetProperties().Where(p => p.CanWrite))
            {
                var source = settings.GetType().GetProperty(target.Name);
                if (source != null && source.CanRead && source.PropertyType == target.PropertyType)
                    target.SetValue(model, source.GetValue(settings));
            }
            return model;
        }
    }
}
