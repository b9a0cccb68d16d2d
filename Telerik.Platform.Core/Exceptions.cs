using System;
using Telerik.Platform.Core.Logging;

namespace Telerik.Platform.Core
{
    public static class Exceptions
    {
        /// <summary>
        /// Applies an exception policy and tells whether the caller should rethrow (newException,
        /// when not null, is what to throw instead). "IgnoreAndLog" logs the exception and
        /// swallows it; any other policy rethrows.
        /// </summary>
        public static bool HandleException(Exception ex, string policyName, out Exception newException)
        {
            newException = null;
            if (policyName != "IgnoreAndLog")
                return true;
            Log.Write(ex.ToString());
            return false;
        }
    }
}
