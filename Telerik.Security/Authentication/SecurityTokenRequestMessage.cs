/*
 * Carries the fields of one token request as plain settable properties with no logic or
 * validation: user credentials, client id and secret, state, scope, callback and sign-in form
 * URIs, error reason, verification code, assertion and format, symmetric key and refresh token.
 */
using System;

namespace Telerik.Security.Authentication
{
    public class SecurityTokenRequestMessage
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public string ClientId { get; set; }
        public string ClientSicret { get; set; }

        public string ClientState { get; set; }
        public string Scope { get; set; }
        /// <summary>
        /// Every property starts as null, so a reader must check each value it needs before using
        /// it.
        /// </summary>
        public Uri Callback { get; set; }
        public string ErrorReason { get; set; }
        public string VerificationCode { get; set; }
        
        public string AssertionFormat { get; set; }
        public string Assertion { get; set; }
        public byte[] SymmetricKey { get; set; }        
        public string RefreshToken { get; set; }
        public Uri SignInForm { get; set; }
    }
}
