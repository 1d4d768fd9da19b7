/*
 * Groups the store, smart card, dialog, date and signing operations behind one contract, so
 * X509CertificateService can be given a substitute through its two-argument constructor.
 */
using System.Security.Cryptography.X509Certificates;

namespace NativeDsqSignatureApp
{
    public interface IX509CryptographyWrapper
    {
        X509Certificate2Collection GetStoreCertificates();

        string GetCertificateContainer(X509Certificate2 certificate2);

        bool IsCertificateExpired(X509Certificate2 certificate2);

        bool IsCertificateInactive(X509Certificate2 certificate2);

        bool IsSmartCardConnected(string containerName);

        /// <summary>
        /// Returns the user's pick as a collection, and SelectCertificate treats an empty
        /// collection as a cancel.
        /// </summary>
        X509Certificate2Collection SelectSingleCertificateFromCollection(X509Certificate2Collection certificates, string language);

        string SignAsPKCS7Signature(string content, X509Certificate2 certificate2);

        string SignAsXMLSignature(string content, X509Certificate2 certificate2, string signatureType);
    }
}
