/*
 * Saves only the debug-info flag, and always for store 0, whatever store scope the form was posted
 * in.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers
{
    public partial class PrestashopMigrationSettingsController : Nop.Web.Areas.Admin.Controllers.BaseAdminController
    {
        protected async Task SaveDebugSettingsAsync(ConfigurationModel model)
        {
            var migrationSettings = await _migrationSettingsService.LoadAsync(0);
            migrationSettings.showDebugInfo = model.showDebugInfo;
            // Only the showDebugInfo property is written, for store 0, with cache clearing turned
            // off in this call. ClearSettingsCacheAsync then clears the cache once, so later reads
            // see the new flag.
            await _settingService.SaveSettingAsync(
                migrationSettings,
                settings => settings.showDebugInfo,
                0,
                false
);
            await ClearSettingsCacheAsync();
        }
    }
}
