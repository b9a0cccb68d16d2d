// Stand-in for WIF 3.5's Microsoft.IdentityModel.Web.DeflateCookieTransform: only the members this project calls.
using System.IO;
using System.IO.Compression;

namespace Microsoft.IdentityModel.Web
{
    /// <summary>
    /// Compresses the cookie's bytes with deflate.
    /// </summary>
    public class DeflateCookieTransform : CookieTransform
    {
        public override byte[] Encode(byte[] value)
        {
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress))
                {
                    // A null array throws NullReferenceException here, while WIF's transform
                    // throws ArgumentNullException.
                    deflate.Write(value, 0, value.Length);
                }

                return output.ToArray();
            }
        }

        public override byte[] Decode(byte[] encoded)
        {
            using (var deflate = new DeflateStream(new MemoryStream(encoded), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
