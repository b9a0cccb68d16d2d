/*
 * Sends each message to the listeners of System.Diagnostics.Trace.
 */
using System.Diagnostics;

namespace Telerik.Platform.Core.Logging
{
    public static class Log
    {
        public static void Write(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
