// Stand-in for nopCommerce (Nop.Web.Framework.Models, .Models.Extensions, .Mvc.ModelBinding): the
// base records of admin models, the grid (DataTables) search and list models, and the attributes
// that label and bind model properties.
using System.ComponentModel;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Models
{
    /// <summary>Base of the admin page models.</summary>
    public record BaseNopModel
    {
    }

    /// <summary>Model of one stored entity.</summary>
    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>What a grid posts: the draw counter it wants echoed, the first row and the page length.</summary>
    public abstract record BaseSearchModel : BaseNopModel
    {
        public const int DefaultGridPageSize = 15;

        public string Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; } = DefaultGridPageSize;

        /// <summary>1-based page number.</summary>
        public int Page => Length > 0 ? Start / Length + 1 : 1;

        public int PageSize => Length;
    }

    /// <summary>What a grid gets back: one page of rows with the totals.</summary>
    public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int RecordsTotal { get; set; }
        public int RecordsFiltered { get; set; }
        public string Draw { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListModelExtensions
    {
        /// <summary>Sets the page length of a grid's first request.</summary>
        public static TSearchModel SetGridPageSize<TSearchModel>(this TSearchModel searchModel, int pageSize = BaseSearchModel.DefaultGridPageSize)
            where TSearchModel : BaseSearchModel
        {
            searchModel.Length = pageSize;
            return searchModel;
        }

        /// <summary>Fills the list model with the rows the function makes from the page and with
        /// the page's totals.</summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            listModel.Data = await dataFillFunction().ToListAsync();
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resource of the key (the key when there is none).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Method)]
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.ServiceProvider == null
                ? ResourceKey
                : EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }

    /// <summary>Marks a string property whose posted value keeps its spaces; the stand-in trims no
    /// posted strings, so the mark changes nothing here.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute
    {
    }
}
