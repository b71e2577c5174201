using System.Collections.Generic;
using System.IO;
using System.Linq;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PRSServer
{
    /// <summary>
    /// Keys, certificate requests and archives for the certificate engine. Keys and certificates
    /// are read and written as PEM; the archive is PKCS#12 without a password.
    /// </summary>
    public static class CertHelper
    {
        /// <summary>
        /// Each call seeds a new SecureRandom. For EC, bits selects the curve size, for example
        /// 256.
        /// </summary>
        private static CertPrivateKey Generate(IAsymmetricCipherKeyPairGenerator generator, int bits)
        {
            generator.Init(new KeyGenerationParameters(new SecureRandom(), bits));
            return new CertPrivateKey { KeyPair = generator.GenerateKeyPair() };
        }

        public static CertPrivateKey GenerateRsaPrivateKey(int bits) => Generate(new RsaKeyPairGenerator(), bits);

        public static CertPrivateKey GenerateEcPrivateKey(int bits) => Generate(new ECKeyPairGenerator(), bits);

        public static byte[] GenerateRsaCsr(IEnumerable<string>? dnsNames, CertPrivateKey key) => GenerateCsr(dnsNames, key, "SHA256WITHRSA");

        public static byte[] GenerateEcCsr(IEnumerable<string>? dnsNames, CertPrivateKey key) => GenerateCsr(dnsNames, key, "SHA256WITHECDSA");

        /// <summary>
        /// The first name is the subject; every name is a subject alternative name. Returns the
        /// DER-encoded request.
        /// </summary>
        private static byte[] GenerateCsr(IEnumerable<string>? dnsNames, CertPrivateKey key, string algorithm)
        {
            // A null name list is treated as empty.
            var names = (dnsNames ?? []).ToArray();
            var extensions = new X509ExtensionsGenerator();
            // The SAN extension is marked non-critical. The extension request attribute carries it
            // so the issuer can copy the names into the certificate.
            extensions.AddExtension(X509Extensions.SubjectAlternativeName, false,
                new GeneralNames(names.Select(x => new GeneralName(GeneralName.DnsName, x)).ToArray()));
            var attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));
            return new Pkcs10CertificationRequest(new Asn1SignatureFactory(algorithm, key.KeyPair.Private),
                new X509Name($"CN={names.FirstOrDefault()}"), key.KeyPair.Public, attributes).GetDerEncoded();
        }

        private static void CheckPem(EncodingFormat format)
        {
            if (format != EncodingFormat.PEM)
                throw new NotSupportedException($"{format} is not supported");
        }

        public static void ExportPrivateKey(CertPrivateKey key, EncodingFormat format, Stream target)
        {
            CheckPem(format);
            // leaveOpen keeps the caller's stream usable. Disposing the writer here flushes the
            // PEM before returning.
            using var writer = new StreamWriter(target, leaveOpen: true);
            new PemWriter(writer).WriteObject(key.KeyPair);
        }

        public static CertPrivateKey ImportPrivateKey(EncodingFormat format, Stream? source)
        {
            CheckPem(format);
            // A null source throws FileNotFoundException. The reader closes the source stream when
            // it is done.
            using var reader = new StreamReader(source ?? throw new FileNotFoundException("No private key"));
            // Only PEM that reads back as a full key pair passes this cast. Anything else throws
            // InvalidCastException.
            return new CertPrivateKey { KeyPair = (AsymmetricCipherKeyPair)new PemReader(reader).ReadObject() };
        }

        /// <summary>The first certificate of the PEM chain.</summary>
        public static X509Certificate ImportCertificate(EncodingFormat format, Stream source)
        {
            CheckPem(format);
            // Reads the first certificate only, and returns null when the stream holds none.
            return new X509CertificateParser().ReadCertificate(source);
        }

        public static void ExportArchive(CertPrivateKey key, X509Certificate[] certificates, ArchiveFormat format, Stream target)
        {
            var store = new Pkcs12StoreBuilder().Build();
            // The key and its chain share the alias "certificate". Certificates keep the order
            // they are given.
            store.SetKeyEntry("certificate", new AsymmetricKeyEntry(key.KeyPair.Private),
                certificates.Select(x => new X509CertificateEntry(x)).ToArray());
            // An empty password is used, so any reader opens the archive without one.
            store.Save(target, [], new SecureRandom());
        }
    }
}
