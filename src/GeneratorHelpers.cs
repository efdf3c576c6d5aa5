/*
 * Builds identifiers, timestamps and the session number for outgoing requests.
 */
using System;
using st = Brarovo.Front.Api.CcvPaymentPlugin.Properties.Settings;

namespace Brarovo.Front.Api.CcvPaymentPlugin
{
    internal static class GeneratorHelpers
    {
        public static string GenerateUniqId()
        {
            // Whole seconds since the Unix epoch in lowercase hex, e.g. 1700000000 gives
            // "6553f100"; calls within one second repeat.
            return ((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString("x");
        }

        public static string GeneratePOSTimeStamp()
        {
            return DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz") ;
        }

        public static int SessionNumber()
        {
            // Requires CcvContext to be set first.
            return PluginHelpers.CcvContext.GetOpenedSession().Id;
        }
    }
}
