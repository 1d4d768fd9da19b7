using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace NativeDsqSignatureApp
{
    public class X509CryptographyWrapper : IX509CryptographyWrapper
    {
        private static string DIALOG_MESSAGE_ENGLISH = "Please select a certificate";
        private static string DIALOG_MESSAGE_FRENCH = "Veuillez choisir un certificat";
        private static string DIALOG_TITLE_ENGLISH = "Certificate Selection";
        private static string DIALOG_TITLE_FRENCH = "Sélection d'un certificat";
        private static string PROVIDER_NAME = "Microsoft Base Smart Card Crypto Provider";

        private static string CNG_SMART_CARD_KSP = "Microsoft Smart Card Key Storage Provider";

        private const int PROV_RSA_FULL = 1;

        public string GetCertificateContainer(X509Certificate2 certificate2)
        {
            if (!certificate2.HasPrivateKey) return null;

            string container = null;
            using (RSA rsaPrivateKey = certificate2.GetRSAPrivateKey())
            {
                if (rsaPrivateKey is RSACryptoServiceProvider capiKey)
                {
                    if (capiKey.CspKeyContainerInfo != null)
                        container = capiKey.CspKeyContainerInfo.UniqueKeyContainerName;
                }
                else if (rsaPrivateKey is RSACng cngKey)
                {
                    if (cngKey.Key != null)
                        container = cngKey.Key.UniqueName;
                }
            }
            return container;
        }

        public bool IsSmartCardConnected(string containerName)
        {
            // ── Attempt 1: CNG via Smart Card KSP ─────────────────────────────────
            int cngRetries = 3;
            while (cngRetries > 0)
            {
                try
                {
                    using (CngKey.Open(containerName, new CngProvider(CNG_SMART_CARD_KSP), CngKeyOpenOptions.Silent))
                    {
                        return true;
                    }
                }
                catch (CryptographicException ex)
                {
                    var logger = new LoggerService();
                    logger.Log($"[IsSmartCardConnected] CNG CryptographicException (Retries left: {cngRetries - 1}): {ex.Message}");

                    string msg = ex.Message.ToLower();
                    if (msg.Contains("keyset does not exist") || msg.Contains("cannot find a smart card reader"))
                    {
                        cngRetries--;
                        if (cngRetries > 0) { System.Threading.Thread.Sleep(300); continue; }
                        return false;
                    }
                    break; // Unexpected CNG error — fall through to CAPI
                }
            }

            // ── Attempt 2: CAPI fallback with the base smart card provider ────────
            int capiRetries = 3;
            while (capiRetries > 0)
            {
                try
                {
                    var csp = new CspParameters(
                        PROV_RSA_FULL,
                        PROVIDER_NAME,
                        containerName);
                    csp.Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt;
                    using (new RSACryptoServiceProvider(csp))
                    {
                        return true;
                    }
                }
                catch (CryptographicException ex)
                {
                    var logger = new LoggerService();
                    logger.Log($"[IsSmartCardConnected] CAPI CryptographicException (Retries left: {capiRetries - 1}): {ex.Message}");

                    string msg = ex.Message.ToLower();
                    if (msg.Contains("keyset does not exist") || msg.Contains("cannot find a smart card reader"))
                    {
                        capiRetries--;
                        if (capiRetries > 0) { System.Threading.Thread.Sleep(300); continue; }
                        return false;
                    }
                    throw;
                }
            }

            return false;
        }

        public X509Certificate2Collection GetStoreCertificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            X509Certificate2Collection certificates = null;
            try
            {
                store.Open(OpenFlags.ReadOnly);
                certificates = new X509Certificate2Collection(store.Certificates);
            }
            catch (Exception)
            {
                certificates = new X509Certificate2Collection();
            }
            finally
            {
                if (store != null)
                {
                    store.Close();
                }
            }
            return certificates;
        }

        public bool IsCertificateExpired(X509Certificate2 certificate2)
        {
            return DateTime.Now.ToUniversalTime() > certificate2.NotAfter.ToUniversalTime();
        }

        public bool IsCertificateInactive(X509Certificate2 certificate2)
        {
            return DateTime.Now.ToUniversalTime() < certificate2.NotBefore.ToUniversalTime();
        }

        public X509Certificate2Collection SelectSingleCertificateFromCollection(X509Certificate2Collection certificates, string language)
        {
            string dialogTitle = language.Equals("en") ? DIALOG_TITLE_ENGLISH : DIALOG_TITLE_FRENCH;
            string dialogMessage = language.Equals("en") ? DIALOG_MESSAGE_ENGLISH : DIALOG_MESSAGE_FRENCH;

            return X509Certificate2UI.SelectFromCollection(certificates, dialogTitle, dialogMessage,
                X509SelectionFlag.SingleSelection);
        }

        public string SignAsPKCS7Signature(string content, X509Certificate2 certificate2)
        {
            string signedContent;

            ContentInfo contentInfo = new ContentInfo(Encoding.UTF8.GetBytes(content));
            SignedCms signedDocument = new SignedCms(contentInfo);

            var container = GetCertificateContainer(certificate2);
            using (var cngKey = TryGetRsaViaKsp(container))
            {
#if NETFRAMEWORK
                CmsSigner cmsSigner = new CmsSigner(certificate2);
#else
                CmsSigner cmsSigner = cngKey != null
                    ? new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate2, cngKey)
                    : new CmsSigner(certificate2);
#endif

                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                cmsSigner.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"); // SHA-256
                signedDocument.ComputeSignature(cmsSigner, false);
            }

            signedContent = Convert.ToBase64String(signedDocument.Encode());

            return signedContent;
        }

        public string SignAsXMLSignature(string content, X509Certificate2 certificate2, string signatureType)
        {
            DataObject data = null;
            KeyInfo keyInfoData = new KeyInfo();
            KeyInfoX509Data certData = new KeyInfoX509Data(certificate2, X509IncludeOption.EndCertOnly);
            Reference reference = new Reference();
            SignedXml signedXml = new SignedXml();

            XmlDocument doc = new XmlDocument();
            XmlElement signedElement = doc.CreateElement("Signature");
            signedElement.InnerText = content;
            doc.AppendChild(signedElement);

            data = new DataObject(signatureType, "", "", doc.DocumentElement);

            certData.AddSubjectName(certificate2.SubjectName.Name);

            keyInfoData.AddClause(certData);

            reference.AddTransform(new XmlDsigExcC14NTransform());
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            reference.Uri = "#" + signatureType;
            signedXml.KeyInfo = keyInfoData;
            signedXml.Signature.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";
            signedXml.Signature.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            signedXml.AddObject(data);
            signedXml.AddReference(reference);

            var container = GetCertificateContainer(certificate2);
            using (var cngKey = TryGetRsaViaKsp(container) ?? certificate2.GetRSAPrivateKey())
            {
                signedXml.SigningKey = cngKey;
                signedXml.ComputeSignature();
            }

            return signedXml.GetXml().OuterXml.Replace(Environment.NewLine, "");
        }

        // Tries to get an RSA instance directly from the named container via CNG KSP.
        // Returns null if the container cannot be opened.
        private RSA? TryGetRsaViaKsp(string containerName)
        {
            if (string.IsNullOrEmpty(containerName)) return null;
            try
            {
                var cngKey = CngKey.Open(containerName, new CngProvider(CNG_SMART_CARD_KSP), CngKeyOpenOptions.None);
                return new RSACng(cngKey);
            }
            catch
            {
                return null;
            }
        }
    }
}
