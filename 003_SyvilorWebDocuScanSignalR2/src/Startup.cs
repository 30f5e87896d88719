using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;

namespace Syvilor.WebDocuScan.SignalR2
{
    class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // Allow cross-site requests
            app.UseCors(CorsOptions.AllowAll);

            // Create the map path for which requests the SignalR code should respond
            app.MapSignalR(new HubConfiguration { EnableJSONP = true });
        }
    }
}
