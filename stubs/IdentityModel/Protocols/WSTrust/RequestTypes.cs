// Stand-in for WIF 3.5's Microsoft.IdentityModel.Protocols.WSTrust.RequestTypes: only the members this project calls.
namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    public static class RequestTypes
    {
        public const string Issue = "http://schemas.microsoft.com/idfx/requesttype/issue";
    }
}
