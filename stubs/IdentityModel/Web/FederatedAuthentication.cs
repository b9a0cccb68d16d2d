// Stand-in for WIF 3.5's Microsoft.IdentityModel.Web.FederatedAuthentication: only the members this project calls.
using System;
using System.Web;
using Microsoft.IdentityModel.Configuration;

namespace Microsoft.IdentityModel.Web
{
    /// <summary>
    /// The application-wide service configuration, and the session module of the current application.
    /// </summary>
    public static class FederatedAuthentication
    {
        private static readonly object SyncLock = new object();
        private static ServiceConfiguration serviceConfiguration;

        public static ServiceConfiguration ServiceConfiguration
        {
            get
            {
                lock (SyncLock)
                {
                    if (serviceConfiguration == null)
                    {
                        // The configuration is built on first use without raising a
                        // ServiceConfigurationCreated event, unlike WIF, whose handlers of that
                        // event can adjust the configuration first.
                        serviceConfiguration = new ServiceConfiguration();
                    }

                    return serviceConfiguration;
                }
            }
        }

        /// <summary>
        /// The SessionAuthenticationModule among the current HttpApplication's modules.
        /// </summary>
        public static SessionAuthenticationModule SessionAuthenticationModule
        {
            get
            {
                var context = HttpContext.Current;
                if (context != null && context.ApplicationInstance != null)
                {
                    var modules = context.ApplicationInstance.Modules;
                    for (var i = 0; i < modules.Count; i++)
                    {
                        var module = modules[i] as SessionAuthenticationModule;
                        if (module != null)
                        {
                            return module;
                        }
                    }
                }

                throw new InvalidOperationException("The SessionAuthenticationModule is not registered in the application's HTTP modules.");
            }
        }
    }
}
