namespace Telerik.Security
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using Telerik.Configuration;
    using Telerik.Platform.Core;
    using Telerik.Security.Configuration;
    using Microsoft.IdentityModel;

    /// <summary>
    /// Provides the functionality for cryptography in the project. 
    /// It is central place for all security needs.
    /// </summary>
    public static class SecurityManager
    {
        #region Private Members
        private static TripleDESCryptoServiceProvider tripleDes;
        private readonly static RNGCryptoServiceProvider rng;
        #endregion

        static SecurityManager()
        {
            rng = new RNGCryptoServiceProvider();

            var config = Config.Get<SecurityConfig>();
            if (config.ValidationKey == "Auto" || config.DecryptionKey == "Auto")
            {
                var manager = ConfigManager.GetManager();
                config = manager.GetSection<SecurityConfig>();
                if (config.ValidationKey == "Auto")
                    config.ValidationKey = GetRandomKey(64);
                if (config.DecryptionKey == "Auto")
                    config.DecryptionKey = GetRandomKey(32);
                manager.SaveSection(config);
            }
        }
        /// <summary>
        /// Generates new encryption key using crypto library.
        /// </summary>
        /// <param name="byteLength">Length of the key to be generated.</param>
        /// <returns>The result is hex string.</returns>
        public static string GetRandomKey(int byteLength)
        {
            var data = new byte[byteLength];
            rng.GetBytes(data);

            var sb = new StringBuilder(byteLength * 2);
            for (int i = 0; i < data.Length; i++)
                sb.Append(string.Format("{0:X2}", data[i]));
            return sb.ToString();
        }

        public static byte[] GetRandomByteKey(int byteLength)
        {
            var data = new byte[byteLength];
            rng.GetBytes(data);

            return data;
        }

        public static byte[] HexToByte(string hexString)
        {
            var returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
            {
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return returnBytes;
        }

        #region SHA256
        /// <summary>
        /// Generates SHA256 hash element.
        /// </summary>
        /// <param name="data">String to hash.</param>
        /// <returns>Hashed string.</returns>
        internal static String ComputeSha256Hash(String data)
        {
            return Convert.ToBase64String(ComputeSha256Hash(Encoding.Unicode.GetBytes(data)));
        }

        internal static byte[] ComputeSha256Hash(byte[] data)
        {
            using (var mac = new HmacSha256Unmanaged(HexToByte(Config.Get<SecurityConfig>().ValidationKey)))
            {
                return mac.ComputeHash(data);
            }
        }
        #endregion

        /// <summary>
        /// Generates SHA1 hash element.
        /// </summary>
        /// <param name="data">String to hash.</param>
        /// <returns>Hashed string.</returns>
        internal static String ComputeSha1Hash(String data)
        {
            return Convert.ToBase64String(ComputeSha1Hash(Encoding.Unicode.GetBytes(data)));
        }

        /// <summary>
        /// Generates SHA1 hash element.
        /// </summary>
        /// <param name="data">Bytes to hash.</param>
        /// <returns>Hashed bytes.</returns>
        public static byte[] ComputeSha1Hash(byte[] data)
        {
            using (var mac = new HMACSHA1())
            {
                mac.Key = HexToByte(Config.Get<SecurityConfig>().ValidationKey);
                return mac.ComputeHash(data);
            }
        }

        /// <summary>
        /// Encrypts string using Triple DES encryption providers. The encryption key is taken from web.config.
        /// </summary>
        /// <param name="data">String to encrypt.</param>
        /// <returns>Base64 string with encrypted value.</returns>
        public static String EncryptData(String data)
        {
            return Convert.ToBase64String(EncryptData(Encoding.Unicode.GetBytes(data)));
        }        

        /// <summary>
        /// Encrypts array of bytes using Triple DES encryption providers. The encryption key is taken from web.config.
        /// </summary>
        /// <param name="data">Bytes to encrypt.</param>
        /// <returns>Encrypted bytes.</returns>
        public static byte[] EncryptData(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                var salt = GetRandomByteKey(8);

                using (var cs = new CryptoStream(ms, TripleDes.CreateEncryptor(TripleDes.Key, salt), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    cs.FlushFinalBlock();
                    var len = ms.Length;
                    var lenBytes = BitConverter.GetBytes(data.Length);
                    var buff = new byte[len + 12];
                    Array.Copy(ms.ToArray(), buff, len);
                    Array.Copy(salt, 0, buff, len,     8);
                    Array.Copy(lenBytes, 0, buff, len + 8, 4);
                    return buff;
                }
            }
        }

        /// <summary>
        /// Decryptes string using Triple DES encryption providers and issuer encryption key.
        /// </summary>
        /// <param name="data">String to decrypt in Base64 format.</param>
        /// <returns>Decrypted string</returns>
        public static String DecryptData(String data)
        {
            return Encoding.Unicode.GetString(DecryptData(Convert.FromBase64String(data)));
        }

        /// <summary>
        /// Decryptes byte array using Triple DES encryption providers and issuer encryption key.
        /// </summary>
        /// <param name="data">Byte array to decrypt.</param>
        /// <returns>Decrypted bytes.</returns>
        public static byte[] DecryptData(byte[] data)
        {
            
            var salt = new byte[8];
            Array.Copy(data, data.Length - 12, salt, 0, 8);
            int len = BitConverter.ToInt32(data,data.Length - 4);
            var buffer = new byte[len];
            using (var ms = new MemoryStream(data, 0, data.Length - 12))
            {
                using (var cs = new CryptoStream(ms, TripleDes.CreateDecryptor(TripleDes.Key, salt), CryptoStreamMode.Read))
                {
                    cs.Read(buffer, 0, len);
                    return buffer;
                }
            }
        }
        #region Helper Members

        private static TripleDESCryptoServiceProvider TripleDes
        {
            get
            {
                if (tripleDes == null)
                {
                    var provider = new TripleDESCryptoServiceProvider();
                    int len = provider.Key.Length;
                    String key = Config.Get<SecurityConfig>().DecryptionKey;
                    while (key.Length / 2 < len) key += key;

                    provider.Key = HexToByte(key.Left(len * 2));
                    tripleDes = provider;
                }
                return tripleDes;
            }
        }

       
        #endregion
    }
}
