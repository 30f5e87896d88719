// Stand-in for Windows' certificate enrolment COM library (CertEnroll), which can't be had here:
// the members that CertificateManager calls, handing the RSA key, the signed self-signed
// certificate and the PKCS#12 export to BouncyCastle.
namespace CERTENROLLLib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;

    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE }
    public enum X509KeySpec { XCN_AT_SIGNATURE }
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG }
    public enum ObjectIdGroupId { XCN_CRYPT_HASH_ALG_OID_GROUP_ID }
    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY }
    public enum AlgorithmFlags { AlgorithmFlagsNone }
    public enum X509CertificateEnrollmentContext { ContextMachine }
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 }
    public enum InstallResponseRestrictionFlags { AllowUntrustedCertificate }
    public enum PFXExportOptions { PFXExportChainWithRoot }

    public class CX500DistinguishedName
    {
        internal X509Name Name;

        public void Encode(string name, X500NameFlags flags)
        {
            Name = new X509Name(name);
        }
    }

    public class CX509PrivateKey
    {
        internal AsymmetricCipherKeyPair KeyPair;

        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }

        /// <summary>
        /// Makes the RSA key in memory only and ignores ProviderName, MachineContext, KeySpec and
        /// ExportPolicy, whereas CertEnroll creates the key in the named provider's key storage.
        /// </summary>
        public void Create()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), Length));
            KeyPair = generator.GenerateKeyPair();
        }
    }

    public class CObjectId
    {
        internal string AlgorithmName;
        internal string Value;

        public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algorithmFlags, string algorithmName)
        {
            // Keeps the name as given and ignores the flags, without resolving it to an OID as
            // CertEnroll does; the name is only used later to pick the signature algorithm.
            AlgorithmName = algorithmName;
        }

        public void InitializeFromValue(string value)
        {
            Value = value;
        }
    }

    public class CObjectIds : List<CObjectId>
    {
    }

    public class CX509Extension
    {
        internal DerObjectIdentifier Oid;
        internal Asn1Encodable Value;
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds usages)
        {
            Oid = X509Extensions.ExtendedKeyUsage;
            Value = new ExtendedKeyUsage(usages.Select(usage => new DerObjectIdentifier(usage.Value)));
        }
    }

    public class CX509CertificateRequestCertificate
    {
        internal CX509PrivateKey PrivateKey;
        internal X509Certificate Certificate;

        public CX509CertificateRequestCertificate()
        {
            X509Extensions = new List<CX509Extension>();
        }

        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public List<CX509Extension> X509Extensions { get; private set; }
        public CObjectId HashAlgorithm { get; set; }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey privateKey, string templateName)
        {
            PrivateKey = privateKey;
        }

        /// <summary>Builds the certificate and signs it with the private key.</summary>
        public void Encode()
        {
            var random = new SecureRandom();
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random));
            generator.SetSubjectDN(Subject.Name);
            generator.SetIssuerDN(Issuer.Name);
            generator.SetNotBefore(NotBefore.ToUniversalTime());
            generator.SetNotAfter(NotAfter.ToUniversalTime());
            generator.SetPublicKey(PrivateKey.KeyPair.Public);
            // Every extension is added as non-critical, whereas CertEnroll follows each
            // extension's own Critical setting.
            foreach (var extension in X509Extensions)
                generator.AddExtension(extension.Oid, false, extension.Value);
            Certificate = generator.Generate(new Asn1SignatureFactory(HashAlgorithm.AlgorithmName + "WITHRSA", PrivateKey.KeyPair.Private, random));
        }
    }

    public class CX509Enrollment
    {
        private CX509CertificateRequestCertificate _request;
        private X509Certificate _installed;

        public string CertificateFriendlyName { get; set; }

        public void InitializeFromRequest(CX509CertificateRequestCertificate request)
        {
            _request = request;
        }

        /// <summary>A self-signed request is the signed certificate itself.</summary>
        public string CreateRequest(EncodingType encoding)
        {
            return Convert.ToBase64String(_request.Certificate.GetEncoded());
        }

        public void InstallResponse(InstallResponseRestrictionFlags restrictions, string response, EncodingType encoding, string password)
        {
            // Only parses the certificate, ignoring restrictions and password; unlike CertEnroll's
            // InstallResponse, nothing is put into a Windows certificate store.
            _installed = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(response));
        }

        /// <summary>The installed certificate with its private key, as base-64 PKCS#12.</summary>
        public string CreatePFX(string password, PFXExportOptions options, EncodingType encoding)
        {
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(CertificateFriendlyName, new AsymmetricKeyEntry(_request.PrivateKey.KeyPair.Private),
                              new[] { new X509CertificateEntry(_installed) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, password.ToCharArray(), new SecureRandom());
                return Convert.ToBase64String(pfx.ToArray());
            }
        }
    }
}
