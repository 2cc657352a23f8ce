/*
 * Returns the given string unchanged and ignores the integer argument.
 */
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Normalization;

public static class c
{
    public static string a(string s, int n) => s;
}
