using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;

namespace Syvilor.WebDocuScan.SignalR2.Services
{
    public class CertificateManager
    {
        /// <summary>
        /// Set only by CleanupAndInstallCertificate; while it is null, CleanupCertificate does
        /// nothing.
        /// </summary>
        private X509Certificate2 _certificate;
        /// <summary>
        /// Each Root-store certificate that the subject-name search matches is removed first, so
        /// repeated service starts don't pile up copies. A new certificate is then created, trusted
        /// and bound to the port.
        /// </summary>
        public void CleanupAndInstallCertificate(string certName)
        {
            var machineRoot = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            machineRoot.Open(OpenFlags.ReadWrite);
            var certificates = machineRoot.Certificates.Find(X509FindType.FindBySubjectName, certName, false);
            Console.WriteLine("Removing {0} Certificates", certificates.Count);
            machineRoot.RemoveRange(certificates);
            Console.WriteLine("Installing and Registering Certificate");
            var certificate = CreateSelfSignedCertificate(certName);
            machineRoot.Add(certificate);
            // The netsh binding refers to the certificate by thumbprint, so it can only run once
            // the certificate exists.
            RegisterCertForSSL(certificate.Thumbprint);
            _certificate = certificate;
            machineRoot.Close();
        }

        public void CleanupCertificate()
        {
            if(_certificate == null) return;
            var machineRoot = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            machineRoot.Open(OpenFlags.ReadWrite);
            machineRoot.Remove(_certificate);
            machineRoot.Close();
        }

        /// <summary>
        /// Builds a 2048-bit machine key that allows plaintext export, and a request whose subject
        /// and issuer are the same CN, which makes it self-signed, with SHA512 and the
        /// server-authentication usage. The enrollment object then installs its own request as the
        /// response, allowing an untrusted chain. The result is exported as a PFX with an empty
        /// password and loaded back with an exportable key.
        /// </summary>
        public X509Certificate2 CreateSelfSignedCertificate(string subjectName)
        {
            var dn = new CX500DistinguishedName();
            dn.Encode("CN=" + subjectName, X500NameFlags.XCN_CERT_NAME_STR_NONE);

            var privateKey = new CX509PrivateKey
            {
                ProviderName = "Microsoft Base Cryptographic Provider v1.0",
                MachineContext = true,
                Length = 2048,
                KeySpec = X509KeySpec.XCN_AT_SIGNATURE,
                ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG
            };

            privateKey.Create();

            var hashobj = new CObjectId();
            hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID, ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY, AlgorithmFlags.AlgorithmFlagsNone, "SHA512");
            var serverauthoid = new CObjectId();
            serverauthoid.InitializeFromValue("1.3.6.1.5.5.7.3.1"); //http://msdn.microsoft.com/en-gb/library/windows/desktop/aa378132.aspx (Server Authentication)
            var oidlist = new CObjectIds { serverauthoid };

            var eku = new CX509ExtensionEnhancedKeyUsage();
            eku.InitializeEncode(oidlist);

            var certificate = new CX509CertificateRequestCertificate();
            certificate.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, "");
            certificate.Subject = dn;
            certificate.Issuer = dn;
            // NotBefore lies a day in the past, so the certificate is already valid when first
            // used; it expires 50 years from now.
            certificate.NotBefore = DateTime.Now.AddDays(-1);
            certificate.NotAfter = DateTime.Now.AddYears(50);
            certificate.X509Extensions.Add((CX509Extension)eku);
            certificate.HashAlgorithm = hashobj;
            certificate.Encode();

            var enrollment = new CX509Enrollment();
            enrollment.InitializeFromRequest(certificate);
            enrollment.CertificateFriendlyName = subjectName;
            var csr = enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            enrollment.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate, csr, EncodingType.XCN_CRYPT_STRING_BASE64, "");

            var base64Encoded = enrollment.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64);
            return new X509Certificate2(Convert.FromBase64String(base64Encoded), "", X509KeyStorageFlags.Exportable);
        }

        public void AddHostnames()
        {
            Console.WriteLine("Checking hosts file");
            var hostFileLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

            if (File.ReadAllText(hostFileLocation).Contains(Resources.Hostname))
            {
                var lines = File.ReadLines(hostFileLocation).Where(x => !x.Contains(Resources.Hostname) || (x.Contains("#") && x.IndexOf("#") > x.IndexOf(Resources.Hostname))).ToList();
                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines.Last())) lines.RemoveAt(lines.Count - 1);
                if (lines.All(x => !x.Contains(Resources.Hostname)))
                {
                    lines.Add("127.0.0.1 " + Resources.Hostname);
                    Console.WriteLine("Adding entry in hosts file");
                }
                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines.Last())) lines.RemoveAt(lines.Count - 1);
                File.WriteAllLines(hostFileLocation, lines);
            }
            else
            {
                Console.WriteLine("Adding entry in hosts file");
                // Trailing blank lines are trimmed so the new entry follows the last real line.
                var lines = File.ReadLines(hostFileLocation).ToList();
                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines.Last())) lines.RemoveAt(lines.Count - 1);
                lines.Add("127.0.0.1 " + Resources.Hostname);
                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines.Last())) lines.RemoveAt(lines.Count - 1);
                File.WriteAllLines(hostFileLocation, lines);
            }
        }

        /// <summary>
        /// Removes every line containing the hostname, commented or not, and leaves the file
        /// untouched if no line does.
        /// </summary>
        public void RemoveHostnames()
        {
            Console.WriteLine("Cleaning up hosts file");
            var hostFileLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
            if (File.ReadAllText(hostFileLocation).Contains(Resources.Hostname))
            {
                File.WriteAllLines(hostFileLocation, File.ReadLines(hostFileLocation).Where(x => !x.Contains(Resources.Hostname)).ToList());
            }
        }

        private void RegisterCertForSSL(string thumbprint)
        {
            RunCommand("http delete sslcert ipport=0.0.0.0:" + System.Configuration.ConfigurationManager.AppSettings[Resources.SSLPortNumberSettingName]);
            RunCommand("http add sslcert ipport=0.0.0.0:" + System.Configuration.ConfigurationManager.AppSettings[Resources.SSLPortNumberSettingName] + " appid={" + Guid.NewGuid() + "} certhash=" + thumbprint);
        }

        /// <summary>
        /// Only removes the port binding, whether or not this instance installed a certificate.
        /// </summary>
        public void UnregisterCertForSSL()
        {
            RunCommand("http delete sslcert ipport=0.0.0.0:" + System.Configuration.ConfigurationManager.AppSettings[Resources.SSLPortNumberSettingName]);
        }

        /// <summary>
        /// Runs netsh with the given arguments in a hidden window and waits for it; its output is
        /// not captured.
        /// </summary>
        private void RunCommand(string command)
        {
            Console.WriteLine("Running Command: netsh " + command);
            var processInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "netsh.exe",
                Arguments = command
            };
            // Each command ends before the next starts, so a binding's delete can't land after its add.
            using (var p = new Process { StartInfo = processInfo })
            {
                p.Start();
                p.WaitForExit();
            }
        }

    }
}
