// Stand-in for nopCommerce (Nop.Services.Payments): a namespace the plugin imports; no type of it is called.
namespace Nop.Services.Payments;

internal static class NamespaceMarker
{
}
