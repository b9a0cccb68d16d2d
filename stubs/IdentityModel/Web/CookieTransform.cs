// Stand-in for WIF 3.5's Microsoft.IdentityModel.Web.CookieTransform: only the members this project calls.
namespace Microsoft.IdentityModel.Web
{
    /// <summary>
    /// One reversible step applied to the session cookie's bytes.
    /// </summary>
    public abstract class CookieTransform
    {
        public abstract byte[] Encode(byte[] value);

        public abstract byte[] Decode(byte[] encoded);
    }
}
