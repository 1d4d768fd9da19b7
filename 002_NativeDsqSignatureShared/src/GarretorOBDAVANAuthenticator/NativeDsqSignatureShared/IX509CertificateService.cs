/*
 * Defines the command and error codes for native messages and the certificate operations that
 * serve them. The error codes travel inside NativeMessageException, which the service
 * implementation throws when an operation fails.
 */
using System.Security.Cryptography.X509Certificates;

namespace NativeDsqSignatureApp
{
    /// <summary>
    /// Members take numbers 0 upward in declaration order, so inserting one mid-list shifts the
    /// number of every later member.
    /// </summary>
    public enum NativeMessageCommandCode : int
    {
        SELECT_CERTIFICATE = 0,
        SIGN_MESSAGE,
        KILL_NATIVE_APP,
        NO_OP,
        UPDATE_APP,
        DETECTED_SMART_CARD,
    }

    /// <summary>
    /// SUCCESS is 0 and failures start at 10 with explicit values, so reordering members leaves
    /// their numbers unchanged.
    /// </summary>
    public enum NativeMessageErrorCode : int
    {
        SUCCESS = 0,
        CERTIFICATE_NOT_FOUND = 10,
        CERTIFICATE_EXPIRED = 11,
        CERTIFICATE_INACTIVE = 12,
        INVALID_COMMAND_DATA = 13,
        INVALID_REQUEST = 14,
        UNABLE_TO_PROCESS_COMMAND = 15,
        UNABLE_TO_PRODUCE_RESPONSE = 16,
        UNABLE_TO_SIGN = 17,
        UNKNOWN_COMMAND_CODE = 18,
        USER_CANCELED = 19,
        UNABLE_TO_READ_CONNECTED_SMART_CARDS = 20,
        UNABLE_TO_READ_CONTAINER = 21
    }

    public interface IX509CertificateService
    {
        string FindContainer(X509Certificate2 certificate2);

        string FindSubject(X509Certificate2 certificate2);

        X509Certificate2? FindUserCertificate(string username);

        string FindUsername(X509Certificate2 certificate2);

        bool IsSmartCardConnected(string containerName);

        X509Certificate2 SelectCertificate(string language);

        /// <summary>
        /// isLegacySignature defaults to false, which selects the XML signature path in the
        /// implementation.
        /// </summary>
        string Sign(string content, X509Certificate2 certificate2, string signatureType, bool isLegacySignature = false);

        void ValidateCertificate(X509Certificate2 certificate2);
    }
}
