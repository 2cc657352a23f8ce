// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Controllers, Nop.Web.Framework.Controllers,
// Nop.Web.Framework.Mvc.Filters): the admin base controller, the plugin list's uninstall action, the
// submit-button action selector and the permission filter. Sign-in is the built-in administrator, who
// holds every permission.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base of the admin-area controllers: area "Admin", antiforgery token checked on posts.</summary>
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public abstract class BaseAdminController : Controller
    {
    }

    /// <summary>The admin plugin list's uninstall: POST /Admin/Plugin/Uninstall with the plugin's
    /// system name; the next start of the host installs the plugin again.</summary>
    public class PluginController : BaseAdminController
    {
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Uninstall(string systemName)
        {
            var descriptor = await HttpContext.RequestServices.GetRequiredService<IPluginService>()
                .GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName ?? string.Empty);
            if (descriptor == null)
                return NotFound($"No installed plugin {systemName}.");

            await NopHost.UninstallAsync(HttpContext.RequestServices, descriptor);
            return Content($"The plugin {descriptor.SystemName} was uninstalled.");
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Selects the action only for a posted form that carries a non-empty value under the
    /// name (the submit button that was pressed).</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string _submitButtonName;

        public FormValueRequiredAttribute(string submitButtonName)
        {
            _submitButtonName = submitButtonName;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && !string.IsNullOrEmpty(request.Form[_submitButtonName]);
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the request through when the current customer holds the permission: every
    /// permission belongs to the active Administrators role; others get 403.</summary>
    public class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            Arguments = [permissionSystemName];
        }

        private class CheckPermissionFilter : IAsyncAuthorizationFilter
        {
            private readonly ICustomerService _customerService;
            private readonly IWorkContext _workContext;

            public CheckPermissionFilter(string permissionSystemName, ICustomerService customerService, IWorkContext workContext)
            {
                _customerService = customerService;
                _workContext = workContext;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                var customer = await _workContext.GetCurrentCustomerAsync();
                if (customer == null || !await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName))
                    context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }
}
