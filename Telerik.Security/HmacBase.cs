/*
 * Keyed hash (HMAC, RFC 2104) computed with the two hash objects a subclass assigns: m_hash1
 * hashes the inner padded key and the data, m_hash2 the outer padded key and the inner digest.
 */
using System;
using System.Security.Cryptography;

namespace Telerik.Security
{
    /// <summary>
    /// A subclass must assign two separate hash objects to m_hash1 and m_hash2, and call
    /// InitializeKey, before any data is hashed.
    /// </summary>
    internal abstract class HmacBase : KeyedHashAlgorithm
    {
        /// <summary>
        /// The 64-byte block size matches hashes such as MD5, SHA-1 and SHA-256.
        /// </summary>
        private const int BlockSize = 64;

        protected string m_hashName;
        protected HashAlgorithm m_hash1;
        protected HashAlgorithm m_hash2;

        private byte[] innerPad;
        private byte[] outerPad;
        private bool hashing;

        protected void InitializeKey(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            // A key longer than 64 bytes is first hashed with m_hash1; for example, a 100-byte key
            // becomes a 32-byte SHA-256 digest. A shorter key is cloned, so later changes to the
            // caller's array have no effect.
            this.KeyValue = key.Length > BlockSize ? this.m_hash1.ComputeHash(key) : (byte[])key.Clone();
            this.innerPad = new byte[BlockSize];
            this.outerPad = new byte[BlockSize];
            for (int i = 0; i < BlockSize; i++)
            {
                // Key bytes past its end count as zero; with a 20-byte key, bytes 20 to 63 of the
                // pads become 0x36 and 0x5C.
                byte b = i < this.KeyValue.Length ? this.KeyValue[i] : (byte)0;
                this.innerPad[i] = (byte)(b ^ 0x36);
                this.outerPad[i] = (byte)(b ^ 0x5C);
            }
            this.Initialize();
        }

        public override void Initialize()
        {
            this.m_hash1.Initialize();
            this.m_hash2.Initialize();
            this.hashing = false;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // The flag makes the inner pad go into m_hash1 exactly once, ahead of the first data
            // block of each computation.
            this.StartInner();
            this.m_hash1.TransformBlock(array, ibStart, cbSize, null, 0);
        }

        protected override byte[] HashFinal()
        {
            // This call is needed for empty input, so that the HMAC of no data still covers the
            // inner pad.
            this.StartInner();
            this.m_hash1.TransformFinalBlock(new byte[0], 0, 0);
            this.m_hash2.TransformBlock(this.outerPad, 0, BlockSize, null, 0);
            this.m_hash2.TransformFinalBlock(this.m_hash1.Hash, 0, this.m_hash1.Hash.Length);
            // Clearing the flag makes the next computation start again with the inner pad.
            this.hashing = false;
            return this.m_hash2.Hash;
        }

        private void StartInner()
        {
            if (!this.hashing)
            {
                this.m_hash1.TransformBlock(this.innerPad, 0, BlockSize, null, 0);
                this.hashing = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.m_hash1.Dispose();
                this.m_hash2.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
