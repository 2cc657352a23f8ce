// Stand-in for nopCommerce (Nop.Core.Domain.Addresses): a namespace the plugin imports; no type of it is called.
namespace Nop.Core.Domain.Addresses;

internal static class NamespaceMarker
{
}
