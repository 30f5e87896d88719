/*
 * Hosts the SignalR server as a Windows service. OnStart prepares the machine by installing and
 * binding the certificate and adding the hosts entry. It then starts an HTTP and an HTTPS OWIN
 * server, each on its own thread with its port from App.config. OnStop undoes the hosts entry,
 * certificate and binding, and disposes whichever servers started.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Owin.Hosting;
using Syvilor.WebDocuScan.SignalR2.Services;

namespace Syvilor.WebDocuScan.SignalR2
{
    public class WindowsService : ServiceBase
    {
        private IDisposable _signalR;
        private IDisposable _signalRSSL;
        private readonly CertificateManager _certManager = new CertificateManager();
 
        public WindowsService()
        {
            ServiceName = Resources.WindowsServiceName;
        }

        public static void Main(string[] args)
        {
            // Register the service and run it.
            var servicesToRun = new ServiceBase[] 
                                  { 
                                      new WindowsService() 
                                  };
            // Blocks and hands control to the service control manager until the service stops.
            Run(servicesToRun);
        }

        protected override void OnStart(string[] args)
        {
            // Runs before the server threads start, so the SSL port's certificate binding is in
            // place before the HTTPS server is up.
            _certManager.CleanupAndInstallCertificate(Resources.CertificateSubjectName);
            _certManager.AddHostnames();
            var port = ConfigurationManager.AppSettings[Resources.PortNumberSettingName];
            var sslPort = ConfigurationManager.AppSettings[Resources.SSLPortNumberSettingName];
            var signalRUrl = @"{0}://" + Resources.Hostname + ":{1}/";
            new Thread(ServerThread).Start(new ServerStartupParameters { Port = port, Protocol = "http", URL = signalRUrl});
            new Thread(ServerThread).Start(new ServerStartupParameters { Port = sslPort, Protocol = "https", URL = signalRUrl});
        }

        //Create a thread to host the signalr server in.
        private void ServerThread(object startupParameters)
        {
            var parameters = (ServerStartupParameters) startupParameters;
            var signalRUrl = string.Format(parameters.URL, parameters.Protocol, parameters.Port);
            // A server that can't start, e.g. on a port in use, is reported and leaves the service
            // and the other server running.
            try
            {
                // The protocol decides which handle field receives the server, so OnStop can
                // dispose each one.
                if (parameters.Protocol == "http")
                    _signalR = WebApp.Start(signalRUrl);
                else if (parameters.Protocol == "https")
                    _signalRSSL = WebApp.Start(signalRUrl);
                Console.WriteLine("Server running on {0}", signalRUrl);
            }
            catch (Exception e)
            {
                Console.WriteLine("Server on {0} failed to start: {1}", signalRUrl, e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// A handle stays null if its server failed to start, hence the null checks.
        /// </summary>
        protected override void OnStop()
        {
            _certManager.RemoveHostnames();
            _certManager.CleanupCertificate();
            _certManager.UnregisterCertForSSL();
            if (_signalR != null) _signalR.Dispose();
            if (_signalRSSL != null) _signalRSSL.Dispose();
        }
    }

    /// <summary>
    /// Carries one server's settings through Thread.Start's single object argument; URL still holds
    /// the {0} and {1} placeholders.
    /// </summary>
    public class ServerStartupParameters
    {
        public string Protocol { get; set; }
        public string Port { get; set; }
        public string URL { get; set; }
    }
}
