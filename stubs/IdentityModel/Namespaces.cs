// Stand-in for WIF 3.5's Microsoft.IdentityModel namespace: this project imports it but uses none
// of its types, so it only needs to exist.
namespace Microsoft.IdentityModel
{
    internal static class NamespaceMarker
    {
    }
}
