/*
 * Turns one JSON request into one JSON response. Process deserializes the request, picks an
 * IRequestCommandService method from commandCode, and copies that method's result array and a
 * success code into a NativeMessageResponse. Any exception becomes an error response that carries
 * the error name or message, moves the tray to Error and is logged. A successful SIGN_MESSAGE
 * moves the tray to Ok. Serialization runs after either outcome, and if it fails,
 * GetDefaultErrorResponse builds the JSON by hand. The returned bool is the command's own status;
 * errors travel in errorCode.
 */
using NativeDsqSignatureApp;
using System;
using System.Reflection;
using System.Resources;

namespace NativeDsqSignatureApp
{
    public class RequestProcessorService : IRequestProcessorService
    {
        public IRequestCommandService requestCommandService;
        public ILoggerService loggerService;
        public ITrayStateService trayStateService;

        /// <summary>
        /// Builds its own tray, logger, certificate and key services. The tray service here is not
        /// initialized, so its SetState calls return without effect unless Initialize is called on
        /// it.
        /// </summary>
        public RequestProcessorService()
        {
            this.loggerService = new LoggerService();

            this.trayStateService = new TrayStateService();

            // Map Smart Card services at runtime...
            var x509CertificateService = new X509CertificateService();

            // CngKey singleton
            var cngKeyService = new CngKeyService(this.trayStateService, this.loggerService);

            // Map request command to use.
            this.requestCommandService = new RequestCommandService(x509CertificateService, cngKeyService, this.loggerService);
        }

        // Constructor for dependency injection in tests
        public RequestProcessorService(IRequestCommandService requestCommandService, ILoggerService loggerService, ITrayStateService trayStateService)
        {
            this.requestCommandService = requestCommandService;
            this.loggerService = loggerService;
            this.trayStateService = trayStateService;
        }

        /// <summary>
        /// Main entry point to propcess browser's native host's JSON requests.
        /// </summary>
        /// <param name="jsonRequest">The request object to process</param>
        /// <param name="jsonResponse">The processed command</param>
        public bool Process(string jsonRequest, ref string jsonResponse)
        {
            // We will need to store data in that...
            string[] commandResultData = null;

            // Are we good?
            var status = true;

            // Create our response object
            var response = new NativeMessageResponse
            {
                version = typeof(RequestProcessorService).Assembly.GetName().Version.Major.ToString()
            };

            // Parsing, dispatch and result assignment share this try, so a failure at any step
            // still produces a response object.
            try
            {
                NativeMessageRequest request = null;

                // Deserialize the JSON request...
                try
                {
                    // A null or empty request is rejected before the deserializer is called.
                    if (!string.IsNullOrEmpty(jsonRequest))
                    {
                        request = JSON.Deserialize<NativeMessageRequest>(jsonRequest);
                    }
                    else
                    {
                        throw (new NativeMessageException(NativeMessageErrorCode.INVALID_REQUEST));
                    }
                }
                catch (Exception)
                {
                    // Every failure in this block, including the INVALID_REQUEST thrown just
                    // above, is replaced by a fresh INVALID_REQUEST exception, so the original
                    // error details are not kept.
                    throw (new NativeMessageException(NativeMessageErrorCode.INVALID_REQUEST));
                }

                // Store a copy of the original request...
                response.originalRequest = request;

                // 
                // Validate the received message
                //

                // Smart Card: Select Certificate
                if (request.commandCode == (int)NativeMessageCommandCode.SELECT_CERTIFICATE)
                {
                    // A command either returns its results through commandResultData or throws;
                    // the throw is handled by the catch clauses below.
                    status = this.requestCommandService.SelectCertificate(request.commandData, ref commandResultData);
                }

                // Smart Card: Sign message
                else if (request.commandCode == (int)NativeMessageCommandCode.SIGN_MESSAGE)
                {
                    status = this.requestCommandService.SignMessage(request.commandData, ref commandResultData);
                }

                // Ping Sidecar
                else if (request.commandCode == (int)NativeMessageCommandCode.NO_OP)
                {
                    // NO_OP leaves commandResultData null, so the response carries a null result
                    // array with SUCCESS.
                    status = true;
                }

                // Detect Smart Card Insertion
                else if (request.commandCode == (int)NativeMessageCommandCode.DETECTED_SMART_CARD)
                {
                    status = this.requestCommandService.DetectSmartCard(request.commandData, ref commandResultData);
                }

                else
                {
                    // An unrecognised code reaches the NativeMessageException handler and is
                    // reported as UNKNOWN_COMMAND_CODE.
                    throw (new NativeMessageException(NativeMessageErrorCode.UNKNOWN_COMMAND_CODE));
                }

                // Assign the results of the request
                response.commandResultData = commandResultData;
                // SUCCESS is set only after the command has returned without throwing.
                response.errorCode = (int)NativeMessageErrorCode.SUCCESS;
                // Only a successful signature moves the tray to Ok; the other successful commands
                // leave the current tray state as it is.
                if (request.commandCode == (int)NativeMessageCommandCode.SIGN_MESSAGE)
                {
                    this.trayStateService.SetState(TrayState.Ok);
                }
            }

            /* ---------------------------- [ NativeMessageException ] --------------------------- */
            catch (NativeMessageException ex)
            {
                // The result becomes a one-element array holding the error name, and errorCode
                // holds its number. For example, a failed argument check yields
                // ["INVALID_COMMAND_DATA"] together with that enum's integer value.
                response.commandResultData = new string[1];
                response.commandResultData[0] = ex.NativeMessageErrorCode.ToString();
                response.errorCode = (int)ex.NativeMessageErrorCode;
                this.trayStateService.SetState(TrayState.Error);
                this.loggerService.Log($"NativeMessageException during Process: {ex.ToString()}");
            }

            /* ------------------------------ [ System.Exception ] ------------------------------ */
            catch (Exception ex)
            {
                // Unexpected exceptions expose only their message to the caller; the full
                // exception text goes to the log.
                response.commandResultData = new string[1];
                response.commandResultData[0] = ex.Message;

                response.errorCode = (int)NativeMessageErrorCode.UNABLE_TO_PROCESS_COMMAND;
                this.trayStateService.SetState(TrayState.Error);
                this.loggerService.Log($"Exception during Process: {ex.ToString()}");
            }

            // Serialization is kept apart from the try above, so it runs after success and after
            // either error path.
            try
            {
                // Serialize the response message into JSON
                jsonResponse = JSON.Serialize(response);
            }
            catch (Exception ex)
            {
                // Reset the response to something sane...
                jsonResponse = GetDefaultErrorResponse(jsonRequest);
                // The tray moves to Error even when the command itself succeeded, because the
                // caller receives only the fallback text.
                this.trayStateService.SetState(TrayState.Error);
                this.loggerService.Log($"Exception during JSON Serialize: {ex.ToString()}");
            }

            // Stays true when an exception was caught, because status is assigned only by a
            // command that returned.
            return status;
        }

        /// <summary>
        /// Builds the response by string concatenation in the order commandResultData, errorCode,
        /// originalRequest, version. The raw jsonRequest is inserted as the originalRequest value
        /// without any quoting or escaping.
        /// </summary>
        private string GetDefaultErrorResponse(string jsonRequest)
        {
            // The version is the assembly's major version as a quoted string, as in Process; major
            // version 3 gives "version":"3".
            var version = $"\"version\":\"{typeof(RequestProcessorService).Assembly.GetName().Version.Major.ToString()}\"";
            var originalRequest = $"\"originalRequest\":{jsonRequest}";
            var errorCode = $"\"errorCode\":{((int)NativeMessageErrorCode.UNABLE_TO_PRODUCE_RESPONSE).ToString()}";
            var errorMessage = $"\"commandResultData\":[\"{NativeMessageErrorCode.UNABLE_TO_PRODUCE_RESPONSE.ToString()}\"]";

            return "{" + errorMessage + "," + errorCode + "," + originalRequest + "," + version + "}";
        }
    }
}
