namespace Syvilor.WebDocuScan.SignalR2
{
    /// <summary>
    /// The service's names, and the keys of its settings in App.config.
    /// </summary>
    public static class Resources
    {
        public const string WindowsServiceName = "SyvilorWebDocuScan";
        public const string WindowsServiceDescription = "Lets web pages use the document scanners of this PC through a SignalR hub.";
        /// <summary>A local name, mapped to 127.0.0.1 in the hosts file.</summary>
        public const string Hostname = "webdocuscan.localhost";
        /// <summary>The host name itself, so HTTPS clients can check the certificate.</summary>
        public const string CertificateSubjectName = Hostname;
        public const string PortNumberSettingName = "PortNumber";
        public const string SSLPortNumberSettingName = "SSLPortNumber";
        /// <summary>The origins of the web pages that may use the hub, separated by spaces.</summary>
        public const string AllowedOriginsSettingName = "AllowedOrigins";
    }
}
