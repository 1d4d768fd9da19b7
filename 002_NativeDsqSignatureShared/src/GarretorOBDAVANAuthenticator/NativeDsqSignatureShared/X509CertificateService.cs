/*
 * Carries out the certificate operations behind native message commands by passing store, smart
 * card, dialog and signing work to an IX509CryptographyWrapper. It turns failures into
 * NativeMessageException codes. A CryptographicException whose message contains "cancel" becomes
 * USER_CANCELED without being logged, and other failures are logged through the ILoggerService
 * before being mapped to a code for that operation. Usernames are read from the subject
 * alternative name extension and matched against the store certificates.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace NativeDsqSignatureApp
{
    public class X509CertificateService : MarshalByRefObject, IX509CertificateService
    {
        /// <summary>
        /// OID of the subject alternative name extension, where FindUsername looks for the
        /// principal name.
        /// </summary>
        public static string USERNAME_OID = "2.5.29.17";
        private IX509CryptographyWrapper x509CryptographyWrapper;
        private ILoggerService loggerService;

        /// <summary>
        /// Builds the real wrapper and the file logger; the other constructor lets the caller
        /// supply both.
        /// </summary>
        public X509CertificateService()
        {
            x509CryptographyWrapper = new X509CryptographyWrapper();
            loggerService = new LoggerService();
        }

        public X509CertificateService(IX509CryptographyWrapper x509CryptographyWrapper, ILoggerService loggerService)
        {
            this.x509CryptographyWrapper = x509CryptographyWrapper;
            this.loggerService = loggerService;
        }

        public string FindContainer(X509Certificate2 certificate2)
        {
            try
            {
                string container = x509CryptographyWrapper.GetCertificateContainer(certificate2);
                // The wrapper returns null when the certificate has no private key or no readable
                // key name, and that null becomes an empty string here.
                return container ?? string.Empty;
            }
            catch (CryptographicException ex)
            {
                // The test is case-sensitive on the message text, so a message spelled "Cancel"
                // falls through to UNABLE_TO_READ_CONTAINER.
                if (ex.Message.Contains("cancel"))
                {
                    throw new NativeMessageException(NativeMessageErrorCode.USER_CANCELED);
                }
                loggerService.Log(ex.ToString());
                throw new NativeMessageException(NativeMessageErrorCode.UNABLE_TO_READ_CONTAINER);
            }
            catch (Exception ex)
            {
                loggerService.Log(ex.ToString());
                throw new NativeMessageException(NativeMessageErrorCode.UNABLE_TO_READ_CONTAINER);
            }
        }

        public string FindSubject(X509Certificate2 certificate2)
        {
            return certificate2.Subject;
        }

        /// <summary>
        /// Collects every store certificate whose principal name equals username, then returns the
        /// one with the latest NotAfter, or null when none match. For example, with one match
        /// expiring in one year and another in three years, the three-year certificate is returned.
        /// </summary>
        public X509Certificate2? FindUserCertificate(string username)
        {
            X509Certificate2Collection validCertificates = new X509Certificate2Collection();

            X509Certificate2? foundCertificate = null;

            foreach (var certificate in x509CryptographyWrapper.GetStoreCertificates())
            {
                var currentUsername = FindUsername(certificate);
                // The comparison is ordinal and case-sensitive, and username must not be null.
                // Certificates without a principal name yield an empty string, which matches only
                // an empty username.
                if (username.Equals(currentUsername))
                {
                    validCertificates.Add(certificate);
                }
            }

            if (validCertificates.Count == 1)
            {
                foundCertificate = validCertificates[0];
            }
            else if (validCertificates.Count > 1)
            {
                foreach (var cert in validCertificates)
                {
                    // The strict greater-than keeps the earlier certificate when two share the
                    // same NotAfter.
                    if (foundCertificate == null || cert.NotAfter > foundCertificate.NotAfter)
                    {
                        foundCertificate = cert;
                    }
                }
            }
            return foundCertificate;
        }

        /// <summary>
        /// Formats the extension as one-line text and takes the value after the English or French
        /// principal name label, up to the next comma. Returns an empty string when the extension
        /// or the label is absent.
        /// </summary>
        public string FindUsername(X509Certificate2 certificate2)
        {
            string username = string.Empty;

            X509Extension? extension = certificate2.Extensions[USERNAME_OID];

            if (extension != null)
            {
                AsnEncodedData asnEncodedData = new AsnEncodedData(extension.Oid, extension.RawData);

                // Format(false) puts all names on a single line separated by commas, and the
                // regex's [^,]+ relies on those commas to end the value.
                string input = asnEncodedData.Format(false);
                Match match = Regex.Match(input, @"(?:Principal Name|Nom principal)=([^,]+)");
                if (match.Success)
                {
                    username = match.Groups[1].Value;
                }
            }

            return username;
        }

        public bool IsSmartCardConnected(string containerName)
        {
            try
            {
                return x509CryptographyWrapper.IsSmartCardConnected(containerName);
            }
            catch (Exception)
            {
                // Any wrapper failure, including a CAPI error it rethrows, is mapped here without
                // being logged.
                throw new NativeMessageException(NativeMessageErrorCode.UNABLE_TO_READ_CONNECTED_SMART_CARDS);
            }
        }

        /// <summary>
        /// An empty store gives CERTIFICATE_NOT_FOUND before any dialog opens. Closing the dialog
        /// without a pick gives USER_CANCELED, so a non-null certificate is the only normal return.
        /// </summary>
        public X509Certificate2 SelectCertificate(string language)
        {
            X509Certificate2 signingCertificate = null;

            X509Certificate2Collection storeCertificates = x509CryptographyWrapper.GetStoreCertificates();
            if (storeCertificates.Count > 0)
            {
                X509Certificate2Collection selectedCertificates =
                    x509CryptographyWrapper.SelectSingleCertificateFromCollection(storeCertificates, language);
                if (selectedCertificates.Count > 0)
                {
                    signingCertificate = selectedCertificates[0];
                }
                else
                {
                    throw new NativeMessageException(NativeMessageErrorCode.USER_CANCELED);
                }
            }
            else
            {
                throw new NativeMessageException(NativeMessageErrorCode.CERTIFICATE_NOT_FOUND);
            }

            return signingCertificate;
        }

        /// <summary>
        /// isLegacySignature selects a base64 PKCS#7 signature instead of an XML signature.
        /// signatureType is used only on the XML path, as the object id and the reference URI.
        /// </summary>
        public string Sign(string content, X509Certificate2 certificate2, string signatureType, bool isLegacySignature = false)
        {
            string signedContent = string.Empty;

            try
            {
                if (isLegacySignature)
                {
                    signedContent = x509CryptographyWrapper.SignAsPKCS7Signature(content, certificate2);
                }
                else
                {
                    signedContent = x509CryptographyWrapper.SignAsXMLSignature(content, certificate2, signatureType);
                }
            }
            catch (CryptographicException ex)
            {
                // Cancellations skip the log; every other failure is logged before being mapped to
                // UNABLE_TO_SIGN.
                if (ex.Message.Contains("cancel"))
                {
                    throw new NativeMessageException(NativeMessageErrorCode.USER_CANCELED);
                }
                loggerService.Log(ex.ToString());
                throw new NativeMessageException(NativeMessageErrorCode.UNABLE_TO_SIGN);
            }
            catch (Exception ex)
            {
                loggerService.Log(ex.ToString());
                throw new NativeMessageException(NativeMessageErrorCode.UNABLE_TO_SIGN);
            }

            return signedContent;
        }

        /// <summary>
        /// Checks run in order: null, then not yet valid, then expired. A null certificate
        /// therefore never reaches the wrapper, and only the first failing check is reported.
        /// </summary>
        public void ValidateCertificate(X509Certificate2? certificate2)
        {
            if (certificate2 == null)
            {
                throw new NativeMessageException(NativeMessageErrorCode.CERTIFICATE_NOT_FOUND);
            }

            // Both date checks compare in UTC against NotBefore and NotAfter, so a certificate
            // still counts as valid at the exact NotAfter instant.
            if (x509CryptographyWrapper.IsCertificateInactive(certificate2))
            {
                throw new NativeMessageException(NativeMessageErrorCode.CERTIFICATE_INACTIVE);
            }

            if (x509CryptographyWrapper.IsCertificateExpired(certificate2))
            {
                throw new NativeMessageException(NativeMessageErrorCode.CERTIFICATE_EXPIRED);
            }
        }
    }
}
