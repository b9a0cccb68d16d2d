/*
 * Resolves token keys by key name from a static, case-insensitive map that is filled on first use.
 * The map holds one symmetric key for each configured token issuer, stored under its issuer URI
 * without a trailing slash. It also holds the configured decryption key under "uri:localhost".
 * Only key-name identifier clauses are resolved, and any other clause type yields no key.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel.Security;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using Telerik.Configuration;
using Telerik.Platform.Core;
using Telerik.Security.Configuration;
using IssuerTokenResolver = Microsoft.IdentityModel.Tokens.IssuerTokenResolver;

namespace Telerik.Security.Authentication
{
    public class WrapIssuerTokenResolver : IssuerTokenResolver
    {
        /// <summary>
        /// All instances share this map, which also serves as the lock object. It is filled once
        /// and only read after that.
        /// </summary>
        private static readonly IDictionary<string, SecurityKey> keyMap = new Dictionary<string, SecurityKey>(StringComparer.OrdinalIgnoreCase);
        private static bool initialized;

        protected override bool TryResolveSecurityKeyCore(SecurityKeyIdentifierClause keyIdentifierClause, out SecurityKey key)
        {
            Initialize();
            var clause = keyIdentifierClause as KeyNameIdentifierClause;
            if (clause != null)
            {
                return keyMap.TryGetValue(clause.KeyName, out key);
            }

            key = null;
            return false;
        }

        private void Initialize()
        {
            // The initialized flag is set only after every key has been added.
            if (!initialized)
            {
                lock (keyMap)
                {
                    if (!initialized)
                    {
                        foreach (TokenIssuerElement issuer in Config.Get<SecurityConfig>().SecurityTokenIssuers.Values)
                        {
                            string keyName = issuer.IssuerUri.AbsoluteUri;
                            // An issuer URI ending in "/" is stored without the slash, so a
                            // clause's key name must match the URI minus that slash.
                            keyName = VirtualPathUtility.RemoveTrailingSlash(keyName);
                            byte[] keyBytes;
                            // The key text is decoded according to the issuer's Encoding:
                            // hexadecimal when it is set to Hexadecimal, and Base64 for anything
                            // else.
                            if (issuer.Encoding == BinaryEncoding.Hexadecimal)
                                keyBytes = SecurityManager.HexToByte(issuer.SymmetricKey);
                            else keyBytes = Convert.FromBase64String(issuer.SymmetricKey);

                            keyMap.Add(keyName, new InMemorySymmetricSecurityKey(keyBytes));
                        }
                        // The decryption key is always read as hexadecimal, whatever the issuers'
                        // encodings are.
                        byte[] decryptionKey = SecurityManager.HexToByte(Config.Get<SecurityConfig>().DecryptionKey);
                        keyMap.Add("uri:localhost", new InMemorySymmetricSecurityKey(decryptionKey));

                        initialized = true;
                    }
                }
            }
        }
    }
}
