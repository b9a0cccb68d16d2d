/*
 * Sets up a keyed SHA-256 hash by giving the base class two separate SHA-256 providers and a
 * 256-bit output size, then passing it the key.
 */
using System.Security.Cryptography;

namespace Telerik.Security
{
    // Lightweight implementation of HMACSHA256 built on SHA256CryptoServiceProvider.
    // This class is intended only for internal use.
    internal class HmacSha256Unmanaged : HmacBase
    {
        public HmacSha256Unmanaged(byte[] key)
        {
            this.m_hashName = "SHA256";
            this.m_hash1 = new SHA256CryptoServiceProvider();
            this.m_hash2 = new SHA256CryptoServiceProvider();
            this.HashSizeValue = 256;

            // Key setup runs only after the providers and hash size are assigned.
            this.InitializeKey(key);
        }
    }
}
