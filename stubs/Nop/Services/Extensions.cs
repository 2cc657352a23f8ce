// Stand-in for nopCommerce (Nop.Services, Nop.Services.Extensions): select lists of enum values,
// their texts from the localization service.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services
{
    public static class EnumSelectListExtensions
    {
        /// <summary>Lists every value of the enum (value = its number, text = its localized name);
        /// the given value is selected when markCurrentAsSelected.</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true)
            where TEnum : struct
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
                items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt64(value).ToString()));
            return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
                markCurrentAsSelected ? Convert.ToInt64(enumObj).ToString() : null);
        }
    }
}

namespace Nop.Services.Extensions
{
    public static class EnumSelectListExtensions
    {
        /// <summary>Same as <see cref="Nop.Services.EnumSelectListExtensions.ToSelectListAsync{TEnum}"/>.</summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true)
            where TEnum : struct =>
            Nop.Services.EnumSelectListExtensions.ToSelectListAsync(enumObj, markCurrentAsSelected);
    }
}
