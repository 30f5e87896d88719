using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Syvilor.WebDocuScan.SignalR2;
using Syvilor.WebDocuScan.SignalR2.Services;
using Xunit;

namespace Syvilor.WebDocuScan.Tests
{
    /// <summary>
    /// What the service's start sets up and its stop takes down. The hosts file path needs
    /// MONO_IOMAP=all, as the README's test command sets.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void CreatesASelfSignedServerCertificateWithItsKey()
        {
            var certificate = new CertificateManager().CreateSelfSignedCertificate(Resources.CertificateSubjectName);
            Assert.Equal("CN=" + Resources.Hostname, certificate.Subject);
            Assert.Equal(certificate.Subject, certificate.Issuer);
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal(2048, certificate.PublicKey.Key.KeySize);
            Assert.Equal("1.2.840.113549.1.1.13", certificate.SignatureAlgorithm.Value);
            var usage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single();
            Assert.Equal("1.3.6.1.5.5.7.3.1", usage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Single().Value);
        }

        [Fact]
        public void KeepsOneCertificateInTheMachineRootStoreUntilCleanup()
        {
            // The netsh stand-in in stubs/ takes the SSL port bindings.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var manager = new CertificateManager();
            manager.CleanupAndInstallCertificate(Resources.CertificateSubjectName);
            manager.CleanupAndInstallCertificate(Resources.CertificateSubjectName);
            Assert.Single(RootCertificates());
            manager.CleanupCertificate();
            Assert.Empty(RootCertificates());
        }

        private static X509Certificate2Collection RootCertificates()
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try { return store.Certificates.Find(X509FindType.FindBySubjectName, Resources.CertificateSubjectName, false); }
            finally { store.Close(); }
        }

        [Fact]
        public void AddsTheHostEntryOnceKeepingOtherLinesAndRemovesIt()
        {
            var folder = TestMachine.NewFolder();
            var hosts = Path.Combine(folder, "drivers", "etc", "hosts");
            Directory.CreateDirectory(Path.GetDirectoryName(hosts));
            File.WriteAllText(hosts, "# hosts\n127.0.0.1 localhost\n\n");
            var previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                var manager = new CertificateManager();
                manager.AddHostnames();
                manager.AddHostnames();
                Assert.Equal(new[] { "# hosts", "127.0.0.1 localhost", "127.0.0.1 " + Resources.Hostname }, File.ReadAllLines(hosts));
                manager.RemoveHostnames();
                Assert.Equal(new[] { "# hosts", "127.0.0.1 localhost" }, File.ReadAllLines(hosts));
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }
    }
}
