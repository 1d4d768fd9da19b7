/*
 * Builds three self-signed RSA certificates with openssl (one valid now, one already expired, one
 * not yet valid) and imports each with its key into the current user's My store through certmgr.
 * xUnit's class fixture makes these once and shares them across all tests in CertificateJobTests,
 * then removes the certificates and their key pairs on Dispose. The tests drive a
 * RequestCommandService built from the real X509CertificateService and CngKeyService, and check
 * what the select, sign and detect commands answer or which error they throw. PickingWrapper
 * optionally answers the certificate picker so that no dialog opens.
 */
using System;
using System.Diagnostics;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using NativeDsqSignatureApp;
using Xunit;

namespace NativeDsqSignature.Tests
{
    /// <summary>
    /// Certificates made with openssl and imported with their keys into Mono's user store (certmgr), removed afterwards.
    /// </summary>
    public sealed class TestCertificates : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own temporary folder, and Run uses it as the working directory, so
        /// every relative file name passed to openssl lands here.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dsq-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Eight hex characters go into each certificate's common name and user name, which keeps
        /// this run's certificates apart from any others in the store.
        /// </summary>
        private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        public TestCertificates()
        {
            Directory.CreateDirectory(_dir);
            // openssl ca refuses to run without its database file, so an empty index.txt is
            // created first.
            File.WriteAllText(Path.Combine(_dir, "index.txt"), "");
            // The minimal CA config points at index.txt, writes new certificates to the working
            // folder, uses random serials and SHA-256, and requires only a commonName.
            // copy_extensions = copy carries the subjectAltName from the request into the signed
            // certificate.
            File.WriteAllText(Path.Combine(_dir, "ca.cnf"), "[ca]\ndefault_ca = d\n[d]\ndatabase = index.txt\nnew_certs_dir = .\nrand_serial = yes\n"
                + "default_md = sha256\npolicy = p\ncopy_extensions = copy\n[p]\ncommonName = supplied\n");
            // The windows are GeneralizedTime strings (YYYYMMDDHHMMSSZ): Expired ends in the past
            // and Inactive begins in the future, while Valid spans today.
            Valid = Import("valid", "20240101000000Z", "20991231000000Z");
            Expired = Import("expired", "20200101000000Z", "20210101000000Z");
            Inactive = Import("inactive", "20990101000000Z", "20991231000000Z");
        }

        public X509Certificate2 Valid { get; }
        public X509Certificate2 Expired { get; }
        public X509Certificate2 Inactive { get; }

        /// <summary>
        /// The name, a dot and the tag form the local part under the example.org domain; Import
        /// writes this same value into the certificate.
        /// </summary>
        public string Upn(string name) => $"{name}.{_tag}@example.org";

        private X509Certificate2 Import(string name, string notBefore, string notAfter)
        {
            // Mono leaves a store certificate without its key when a private number of the key is a byte short.
            do Run("openssl", $"genrsa -traditional -out {name}.key 2048");
            while (!FullLengthKey(name + ".key"));
            // The subjectAltName carries Upn(name) both as an otherName and as an email entry; the
            // select test expects that value back as the user name.
            Run("openssl", $"req -new -key {name}.key -subj \"/CN={name} {_tag}\" -out {name}.csr "
                + $"-addext \"subjectAltName=otherName:1.3.6.1.4.1.311.20.2.3;UTF8:{Upn(name)},email:{Upn(name)}\"");
            // Self-signs the request with its own key and sets the given start and end dates.
            // -batch suppresses prompts, and -notext keeps the PEM free of a text dump.
            Run("openssl", $"ca -selfsign -batch -notext -config ca.cnf -keyfile {name}.key -in {name}.csr -startdate {notBefore} -enddate {notAfter} -out {name}.pem");
            // OpenSSL 3 defaults to AES-based PBES2 encryption; these options choose the older
            // SHA1-3DES algorithms and a SHA-1 MAC instead. The password must match certmgr's -p
            // test.
            Run("openssl", $"pkcs12 -export -in {name}.pem -inkey {name}.key -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out {name}.pfx");
            Run("certmgr", $"-add -c -p test My {name}.pfx");
            // The PEM has no private key. The tests need only its subject and thumbprint, and a
            // public key to check signatures against.
            return new X509Certificate2(Path.Combine(_dir, name + ".pem"));
        }

        /// <summary>
        /// Converts the key to PKCS#1 DER and checks that no private number is shorter than
        /// expected. Leading zero bytes, such as DER's sign byte, are dropped before counting. For
        /// a 2048-bit key, the modulus and private exponent must be 256 bytes each, and the primes,
        /// exponents and coefficient 128 each. A private exponent of 255 bytes returns false, and
        /// the loop above then generates a new key.
        /// </summary>
        private bool FullLengthKey(string keyFile)
        {
            Run("openssl", $"rsa -in {keyFile} -traditional -outform DER -out key.der");
            AsnReader key = new AsnReader(File.ReadAllBytes(Path.Combine(_dir, "key.der")), AsnEncodingRules.DER).ReadSequence();
            key.ReadInteger(); // version
            int[] lengths = Enumerable.Range(0, 8).Select(i => key.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).Count()).ToArray();
            // modulus, public exponent, private exponent, two primes, two exponents, coefficient
            return lengths[2] == lengths[0] && lengths.Skip(3).All(length => length == lengths[0] / 2);
        }

        private void Run(string program, string arguments)
        {
            // Standard output and standard error are both captured so that a failure can report
            // them in its exception message.
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException($"{program} {arguments}: {output}");
        }

        /// <summary>
        /// Removes each certificate from the store, then deletes its key pair as well, since
        /// certmgr stored the key separately.
        /// </summary>
        public void Dispose()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var certificate in new[] { Valid, Expired, Inactive })
            {
                store.Remove(certificate);
                // Mono keeps the key pair under the hex SHA-256 of the certificate's to-be-signed part.
                byte[] toBeSigned = new AsnReader(certificate.RawData, AsnEncodingRules.DER).ReadSequence().ReadEncodedValue().ToArray();
                // BitConverter gives uppercase pairs separated by dashes, for example "AB-CD";
                // removing the dashes leaves 64 hex characters.
                string container = BitConverter.ToString(SHA256.Create().ComputeHash(toBeSigned)).Replace("-", "");
                using var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container, Flags = CspProviderFlags.UseExistingKey });
                // UseExistingKey makes opening fail if the container is absent. With
                // PersistKeyInCsp false, disposing the provider at the end of each pass deletes
                // the stored key pair.
                key.PersistKeyInCsp = false;
            }
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// Every test shares the one TestCertificates fixture, so the openssl and certmgr work runs
    /// once for the whole class.
    /// </summary>
    public class CertificateJobTests : IClassFixture<TestCertificates>
    {
        private readonly TestCertificates _certificates;
        private readonly ILoggerService _logger = new LoggerService();

        public CertificateJobTests(TestCertificates certificates)
        {
            _certificates = certificates;
        }

        // The request commands as the sidecar joins them, the certificate picker answered by pick.
        private RequestCommandService Commands(Func<X509Certificate2Collection, X509Certificate2Collection>? pick = null)
        {
            var tray = new TrayStateService();
            IX509CryptographyWrapper wrapper = new X509CryptographyWrapper();
            // Only the picker is replaced; store access, validity checks and signing still go
            // through the real wrapper.
            if (pick != null) wrapper = new PickingWrapper(wrapper, pick);
            return new RequestCommandService(new X509CertificateService(wrapper, _logger), new CngKeyService(tray, _logger), _logger);
        }

        [Fact]
        public void SelectAnswersSubjectUserNameAndContainer()
        {
            string[] result = null!;

            // The picker keeps only the Valid certificate, found by thumbprint in whatever
            // collection it is offered, so the command proceeds without a dialog.
            Commands(store => store.Find(X509FindType.FindByThumbprint, _certificates.Valid.Thumbprint, false)).SelectCertificate(new[] { "en" }, ref result);

            // The third entry is the container name; its value is not checked here.
            Assert.Equal(3, result.Length);
            Assert.Equal(_certificates.Valid.Subject, result[0]);
            Assert.Equal(_certificates.Upn("valid"), result[1]);
        }

        [Fact]
        public void SignAnswersXmlAndPkcs7SignaturesThatVerify()
        {
            string[] result = null!;

            // The arguments are the user name that locates the certificate, the content to sign,
            // and the signature type.
            Commands().SignMessage(new[] { _certificates.Upn("valid"), "hello", "DSQ" }, ref result);

            // Whitespace is kept as received, because any change would alter the canonical form
            // and break the digest check.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(result[0]);
            var signedXml = new SignedXml(document);
            signedXml.LoadXml(document.DocumentElement);
            // Passing true checks only the signature value, without validating the chain, which a
            // self-signed certificate would fail.
            Assert.True(signedXml.CheckSignature(_certificates.Valid, true));
            Assert.Equal(SignedXml.XmlDsigRSASHA256Url, signedXml.SignatureMethod);
            Assert.Equal(SignedXml.XmlDsigSHA256Url, ((Reference)signedXml.SignedInfo.References[0]!).DigestMethod);
            Assert.Contains(">hello<", result[0]);

            var signedCms = new SignedCms();
            signedCms.Decode(Convert.FromBase64String(result[1]));
            // As with the XML signature, true skips chain validation and checks only the signature
            // itself.
            signedCms.CheckSignature(true);
            // 2.16.840.1.101.3.4.2.1 is the OID of SHA-256, the same digest the XML signature
            // uses.
            Assert.Equal("2.16.840.1.101.3.4.2.1", signedCms.SignerInfos[0].DigestAlgorithm.Value);
            Assert.Equal(_certificates.Valid.Thumbprint, signedCms.SignerInfos[0].Certificate.Thumbprint);
            // The content is embedded in the PKCS#7 message rather than detached, so it can be
            // read back here.
            Assert.Equal("hello", Encoding.UTF8.GetString(signedCms.ContentInfo.Content));
        }

        [Fact]
        public void DetectAnswersWhetherTheKeyContainerIsThere()
        {
            // A key pair in Mono's key store acts as the card here. CngKey.Open reads it by
            // container name, and a name with nothing under it fails the way a removed card does.
            string container = "dsq-test-card-" + Guid.NewGuid().ToString("N");
            using var card = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container });
            card.ExportParameters(false); // makes and keeps the key pair
            string[] present = null!, absent = null!;
            try
            {
                Commands().DetectSmartCard(new[] { container }, ref present);
                Commands().DetectSmartCard(new[] { container + "-removed" }, ref absent);
            }
            finally
            {
                // Deletes the made key pair once the provider is disposed, whether or not the
                // detections succeeded.
                card.PersistKeyInCsp = false;
            }

            Assert.Equal(new[] { "True" }, present);
            Assert.Equal(new[] { "False" }, absent);
        }

        [Fact]
        public void DetectRunsOnTheCommandServiceBuiltWithoutArguments()
        {
            string[] result = null!;

            // The parameterless constructor must build working services of its own for detection
            // to answer.
            new RequestCommandService().DetectSmartCard(new[] { "dsq-test-card-" + Guid.NewGuid().ToString("N") }, ref result);

            Assert.Equal(new[] { "False" }, result);
        }

        [Theory]
        [InlineData("nobody", NativeMessageErrorCode.CERTIFICATE_NOT_FOUND)]
        [InlineData("expired", NativeMessageErrorCode.CERTIFICATE_EXPIRED)]
        [InlineData("inactive", NativeMessageErrorCode.CERTIFICATE_INACTIVE)]
        public void SignRejectsACertificateThatIsNotValid(string user, NativeMessageErrorCode errorCode)
        {
            string[] result = null!;

            var error = Assert.Throws<NativeMessageException>(() => Commands().SignMessage(new[] { _certificates.Upn(user), "hello", "DSQ" }, ref result));

            Assert.Equal(errorCode, error.NativeMessageErrorCode);
        }

        [Fact]
        public void SelectAnswersUserCanceledWhenThePickerIsCancelled()
        {
            string[] result = null!;

            // An empty collection from the picker is what cancelling the dialog returns, and the
            // command turns it into USER_CANCELED.
            var error = Assert.Throws<NativeMessageException>(() => Commands(store => new X509Certificate2Collection()).SelectCertificate(new[] { "fr" }, ref result));

            Assert.Equal(NativeMessageErrorCode.USER_CANCELED, error.NativeMessageErrorCode);
        }

        /// <summary>The real wrapper, with the certificate picker's dialog answered by the test.</summary>
        private sealed class PickingWrapper : IX509CryptographyWrapper
        {
            private readonly IX509CryptographyWrapper _inner;
            private readonly Func<X509Certificate2Collection, X509Certificate2Collection> _pick;

            public PickingWrapper(IX509CryptographyWrapper inner, Func<X509Certificate2Collection, X509Certificate2Collection> pick)
            {
                _inner = inner;
                _pick = pick;
            }

            /// <summary>
            /// Ignores the language and returns whatever the test's function picks from the offered
            /// certificates.
            /// </summary>
            public X509Certificate2Collection SelectSingleCertificateFromCollection(X509Certificate2Collection certificates, string language) => _pick(certificates);
            /// <summary>
            /// Every member other than the picker passes straight through to the real wrapper.
            /// </summary>
            public X509Certificate2Collection GetStoreCertificates() => _inner.GetStoreCertificates();
            public string GetCertificateContainer(X509Certificate2 certificate2) => _inner.GetCertificateContainer(certificate2);
            public bool IsCertificateExpired(X509Certificate2 certificate2) => _inner.IsCertificateExpired(certificate2);
            public bool IsCertificateInactive(X509Certificate2 certificate2) => _inner.IsCertificateInactive(certificate2);
            public bool IsSmartCardConnected(string containerName) => _inner.IsSmartCardConnected(containerName);
            public string SignAsPKCS7Signature(string content, X509Certificate2 certificate2) => _inner.SignAsPKCS7Signature(content, certificate2);
            public string SignAsXMLSignature(string content, X509Certificate2 certificate2, string signatureType) => _inner.SignAsXMLSignature(content, certificate2, signatureType);
        }
    }
}
