// Stand-in for nopCommerce (Nop.Web.Framework): area names, route providers and the URL helper.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework
{
    /// <summary>
    /// Names the admin area, declares the route provider contract and builds route URLs that carry
    /// the request's path base; a URL is absolute only when both protocol and host are given.
    /// </summary>
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null);
    }

    /// <summary>Builds URLs of named routes.</summary>
    public class NopUrlHelper : INopUrlHelper
    {
        private readonly LinkGenerator _linkGenerator;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NopUrlHelper(LinkGenerator linkGenerator, IHttpContextAccessor httpContextAccessor)
        {
            _linkGenerator = linkGenerator;
            _httpContextAccessor = httpContextAccessor;
        }

        public string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null)
        {
            var pathBase = _httpContextAccessor.HttpContext?.Request.PathBase ?? PathString.Empty;
            var path = _linkGenerator.GetPathByRouteValues(routeName, values, pathBase,
                fragment == null ? default : new FragmentString("#" + fragment));
            return protocol == null || host == null ? path : $"{protocol}://{host}{path}";
        }
    }
}
