// Stand-in for WIF 3.5's Microsoft.IdentityModel.Web.HttpModuleBase: only the members this project calls.
using System.Web;
using Microsoft.IdentityModel.Configuration;

namespace Microsoft.IdentityModel.Web
{
    /// <summary>
    /// Base of the identity HTTP modules: Init hands the application to InitializeModule.
    /// </summary>
    public abstract class HttpModuleBase : IHttpModule
    {
        public ServiceConfiguration ServiceConfiguration
        {
            get { return FederatedAuthentication.ServiceConfiguration; }
        }

        public void Init(HttpApplication context)
        {
            this.InitializeModule(context);
        }

        public virtual void Dispose()
        {
        }

        protected abstract void InitializeModule(HttpApplication context);
    }
}
