using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;

namespace Syvilor.WebDocuScan.SignalR2
{
    class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // Allow cross-site requests from the web pages whose origins App.config lists
            var policy = new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, SupportsCredentials = true };
            foreach (var origin in (ConfigurationManager.AppSettings[Resources.AllowedOriginsSettingName] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                policy.Origins.Add(origin);
            app.UseCors(new CorsOptions { PolicyProvider = new CorsPolicyProvider { PolicyResolver = request => Task.FromResult(policy) } });

            // Create the map path for which requests the SignalR code should respond; JSONP is off,
            // as it would let pages from any origin around that list
            app.MapSignalR(new HubConfiguration { EnableJSONP = false });
        }
    }
}
