/*
 * Represents an authentication failure as an HttpException carrying an HTTP status code, with an
 * optional short reason string kept apart from the message text.
 */
using System;
using System.Web;

namespace Telerik.Security.Authentication
{
    public class AuthenticationException : HttpException
    {
        public AuthenticationException() : base() { }

        public AuthenticationException(string message) : base(message) { }

        public AuthenticationException(string message, Exception innerException) : base(message, innerException) { }

        public AuthenticationException(int httpCode, string message, Exception innerException) : base(httpCode, message, innerException) { }

        public AuthenticationException(int httpCode, string message) : base(httpCode, message) { }

        public AuthenticationException(int httpCode, string message, int hr) : base(httpCode, message, hr) { }

        /// <summary>
        /// The message is the description when one is given and otherwise the reason. For example,
        /// (401, "invalid_token", null) gives the message "invalid_token" and also sets ErrorReason
        /// to "invalid_token".
        /// </summary>
        public AuthenticationException(int httpCode, string reason, string description) : base(httpCode, description ?? reason)
        {
            ErrorReason = reason;
        }

        public AuthenticationException(int httpCode, string reason, string description, int hr) : base(httpCode, description ?? reason, hr)
        {
            ErrorReason = reason;
        }

        private string errorReason;
        /// <summary>
        /// Only the two reason-taking constructors set this value, so it stays null after the other
        /// constructors unless it is assigned.
        /// </summary>
        public string ErrorReason { get { return this.errorReason; } set { this.errorReason = value; } }
    }
}
