using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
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
            // The test passes only if the subject comes out as CN= followed by Resources.Hostname,
            // even though Resources.CertificateSubjectName is what is passed in.
            var certificate = new CertificateManager().CreateSelfSignedCertificate(Resources.CertificateSubjectName);
            Assert.Equal("CN=" + Resources.Hostname, certificate.Subject);
            // An issuer equal to the subject is what shows the certificate is self-signed.
            Assert.Equal(certificate.Subject, certificate.Issuer);
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal(2048, certificate.PublicKey.Key.KeySize);
            Assert.Equal("1.2.840.113549.1.1.13", certificate.SignatureAlgorithm.Value);
            // Single fails if there is no enhanced key usage extension or more than one, and the
            // next line likewise requires exactly one usage OID.
            var usage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single();
            Assert.Equal("1.3.6.1.5.5.7.3.1", usage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Single().Value);
        }

        [Fact]
        public void KeepsOneCertificateInTheMachineRootStoreUntilCleanup()
        {
            // Netsh runs before the install so its recording script is the netsh found on PATH,
            // and its commands file is read right after the first install.
            var commands = Netsh();
            var manager = new CertificateManager();
            manager.CleanupAndInstallCertificate(Resources.CertificateSubjectName);
            // The SSL binding is deleted and then added by the time the install returns.
            Assert.Equal(new[] { "delete", "add" }, File.ReadAllLines(commands));
            // A repeat install must still leave a single matching certificate in the root store,
            // not two.
            manager.CleanupAndInstallCertificate(Resources.CertificateSubjectName);
            Assert.Single(RootCertificates());
            manager.CleanupCertificate();
            Assert.Empty(RootCertificates());
        }

        /// <summary>Puts on PATH a netsh that writes each binding command it runs to a file.</summary>
        private static string Netsh()
        {
            var folder = TestMachine.NewFolder();
            // Each call appends its second argument to a commands file next to the script, and the
            // install test expects those lines to read delete then add.
            TestMachine.Script(Path.Combine(folder, "netsh.exe"), "echo \"$2\" >> \"$(dirname \"$0\")/commands\"");
            // Prepending makes this folder win over any real netsh. The change is never undone, so
            // later tests in the process keep it on PATH.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return Path.Combine(folder, "commands");
        }

        private static X509Certificate2Collection RootCertificates()
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so certificates are counted without any validity check. Close
            // still runs in the finally block after the return value is built.
            try { return store.Certificates.Find(X509FindType.FindBySubjectName, Resources.CertificateSubjectName, false); }
            finally { store.Close(); }
        }

        /// <summary>Runs the action in a folder holding drivers/etc/hosts, which it is given.</summary>
        private static void InHostsFolder(Action<string> action)
        {
            var folder = TestMachine.NewFolder();
            var hosts = Path.Combine(folder, "drivers", "etc", "hosts");
            Directory.CreateDirectory(Path.GetDirectoryName(hosts));
            // The file ends with an empty line, and the hosts test's expected lines no longer
            // contain it.
            File.WriteAllText(hosts, "# hosts\n127.0.0.1 localhost\n\n");
            var previous = Directory.GetCurrentDirectory();
            // The working directory is restored in finally, so a failing assertion doesn't leave
            // later tests running in this folder.
            Directory.SetCurrentDirectory(folder);
            try
            {
                action(hosts);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public void AddsTheHostEntryOnceKeepingOtherLinesAndRemovesIt()
        {
            InHostsFolder(hosts =>
            {
                var manager = new CertificateManager();
                manager.AddHostnames();
                // The second call checks that an entry already present isn't written again.
                manager.AddHostnames();
                Assert.Equal(new[] { "# hosts", "127.0.0.1 localhost", "127.0.0.1 " + Resources.Hostname }, File.ReadAllLines(hosts));
                manager.RemoveHostnames();
                Assert.Equal(new[] { "# hosts", "127.0.0.1 localhost" }, File.ReadAllLines(hosts));
            });
        }

        private class Service : WindowsService
        {
            /// <summary>
            /// OnStart and OnStop are protected on the base class, so this subclass exposes them to
            /// the test.
            /// </summary>
            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }
        }

        [Fact]
        public void ServesHttpsWhenTheHttpPortIsTakenAndStopsCleanly()
        {
            Netsh();
            // The ports are those in the tests' App.config.
            var taken = new TcpListener(IPAddress.Loopback, 18280);
            // Holding 18280 makes the service's HTTP server fail to start, which leaves HTTPS on
            // 18281 as the only listener.
            taken.Start();
            var previous = Console.Out;
            var output = new StringWriter();
            // The service reports its start failure on Console.Out, so output is captured here and
            // searched while the test waits.
            Console.SetOut(output);
            try
            {
                InHostsFolder(hosts =>
                {
                    var service = new Service();
                    service.Start();
                    var failure = "Server on http://" + Resources.Hostname + ":18280/ failed to start";
                    // Both conditions are polled until they hold or ten seconds pass, rather than
                    // being checked once after Start returns.
                    Assert.True(SpinWait.SpinUntil(() => Listening(18281) && output.ToString().Contains(failure), 10000));
                    service.Stop();
                    // This is checked straight after Stop returns, so Stop must already have
                    // closed the HTTPS listener.
                    Assert.False(Listening(18281));
                });
            }
            finally
            {
                Console.SetOut(previous);
                // The taken port is released only after the service has stopped, so 18280 stays
                // occupied for the whole service run.
                taken.Stop();
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                // A refused connection throws SocketException and counts as not listening. A
                // successful connection is closed at once by the using block.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
