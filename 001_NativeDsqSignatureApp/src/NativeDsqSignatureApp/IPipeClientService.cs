namespace NativeDsqSignatureApp
{
    /// <summary>
    /// A pipe client used to communicate with the sidecar running on the system.
    /// </summary>
    public interface IPipeClientService
    {
        /// <summary>
        /// Connects to a pipe on the local system, sends the request, and awaits a response.
        /// </summary>
        /// <param name="rawRequest">The request to be sent to the pipe.</param>
        /// <returns>A task that carries the response.</returns>
        public Task<string> SendRequestAsync(string rawRequest);
    }
}
