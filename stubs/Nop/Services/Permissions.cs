// Stand-in for nopCommerce (Nop.Services.Security): the permission names the plugin checks.
namespace Nop.Services.Security;

public static partial class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
    }
}
