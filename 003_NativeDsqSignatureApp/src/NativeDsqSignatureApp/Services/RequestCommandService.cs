using NativeDsqSignatureApp;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace NativeDsqSignatureApp
{
    /// <summary>
    /// Handle JSON request command
    /// </summary>
    public class RequestCommandService : IRequestCommandService
    {
        public IX509CertificateService x509CertificateService;
        public ICngKeyService cngKeyService;
        public ILoggerService loggerService;

        /// <summary>
        /// The parameterless path builds its own CngKeyService. Its key and lock are static, so
        /// they are still shared with every other instance.
        /// </summary>
        public RequestCommandService()
        {
            x509CertificateService = new X509CertificateService();
            cngKeyService = new CngKeyService();
            loggerService = new LoggerService();
        }

        public RequestCommandService(IX509CertificateService x509CertificateService, ICngKeyService cngKeyService, ILoggerService? loggerService = null)
        {
            this.x509CertificateService = x509CertificateService;
            this.cngKeyService = cngKeyService;
            this.loggerService = loggerService ?? new LoggerService();
        }

        /// <summary>
        /// Detect if the smart card is plugged-in on USB.
        /// </summary>
        /// <param name="commandData">Command data used for the execution</param>
        /// <param name="commandResultData">Return value(s)</param>
        public bool DetectSmartCard(string[] commandData, ref string[] commandResultData)
        {
            var isConnected = false;

            // Replaced before validation, so a rejected command leaves a fresh one-slot array
            // rather than the caller's data.
            commandResultData = new string[1];

            // Validate that the received command contains the right number of parameters...!!!
            if (commandData == null || commandData.Length != 1 || string.IsNullOrEmpty(commandData[0]))
                throw new NativeMessageException(NativeMessageErrorCode.INVALID_COMMAND_DATA);

            // A ref parameter cannot be captured by a lambda, so results are built here and copied
            // out after the lock is released.
            var tempResultData = new string[1];

            // The lookup runs under the key lock so it never overlaps a heartbeat probe or a
            // signature.
            this.cngKeyService.ExecuteLocked(() =>
            {
                isConnected = this.x509CertificateService.IsSmartCardConnected(commandData[0]);
                tempResultData[0] = isConnected.ToString();
            });

            commandResultData = tempResultData;

            return true;
        }

        public bool SelectCertificate(string[] commandData, ref string[] commandResultData)
        {
            X509Certificate2? certificate = null;

            // Validate that the received command contains the right number of parameters...!!!
            if (commandData == null || commandData.Length != 1 || (!commandData[0].Equals("en") && !commandData[0].Equals("fr")))
            {
                throw new NativeMessageException(NativeMessageErrorCode.INVALID_COMMAND_DATA);
            }

            var tempResultData = new string[3];

            // Selection, validation and reading of the certificate fields all happen under one
            // lock hold, so a heartbeat cannot interleave.
            this.cngKeyService.ExecuteLocked(() =>
            {
                // User Selection from Store
                certificate = this.x509CertificateService.SelectCertificate(commandData[0]);

                // We are valid...
                this.x509CertificateService.ValidateCertificate(certificate);

                // Subject
                tempResultData[0] = this.x509CertificateService.FindSubject(certificate);

                // Sam Account Login
                tempResultData[1] = this.x509CertificateService.FindUsername(certificate);

                // DSQ's Thumbprint
                tempResultData[2] = this.x509CertificateService.FindContainer(certificate);
            });

            commandResultData = tempResultData;

            return true;
        }

        public bool SignMessage(string[] commandData, ref string[] commandResultData)
        {
            X509Certificate2? certificate = null;

            commandResultData = new string[2];

            // Validate that the received command contains the right number of parameters...!!!
            if (commandData == null || commandData.Length != 3 || string.IsNullOrEmpty(commandData[0]) || string.IsNullOrEmpty(commandData[1]) || string.IsNullOrEmpty(commandData[2]))
                throw new NativeMessageException(NativeMessageErrorCode.INVALID_COMMAND_DATA);

            // Filled inside the lock and copied out afterwards, for the same ref-capture reason as
            // the other commands.
            var tempResultData = new string[2];

            this.cngKeyService.ExecuteLocked(() =>
            {
                // Retrieve the user certificate
                certificate = this.x509CertificateService.FindUserCertificate(commandData[0]);

                // We are valid...
                this.x509CertificateService.ValidateCertificate(certificate);

                // Capture the two Base64 signatures
                tempResultData[0] = this.x509CertificateService.Sign(commandData[1], certificate, commandData[2], false);
                // Same data, certificate and third argument as the previous call; only the final
                // flag passed to Sign differs.
                tempResultData[1] = this.x509CertificateService.Sign(commandData[1], certificate, commandData[2], true);

                // Force the sidecar's process to initialize the CNG Key handle
                var containerName = this.x509CertificateService.FindContainer(certificate);
                // Reached only when validation and both signatures succeeded. An open failure is
                // logged inside SetSingletonKey and does not fail the request.
                this.cngKeyService.SetSingletonKey(containerName);
            });

            commandResultData = tempResultData;

            return true;
        }
    }
}
