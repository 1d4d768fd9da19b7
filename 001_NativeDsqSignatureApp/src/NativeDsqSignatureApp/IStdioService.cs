namespace NativeDsqSignatureApp
{
    /// <summary>
    /// A service used to communicate over StdIn and StdOut, to be compatible with native app requirements.
    /// </summary>
    public interface IStdioService
    {
        /// <summary>
        /// Reads the incoming stdin message into a string.
        /// </summary>
        /// <param name="token">A token that may be used to cancel the native read operation.</param>
        /// <returns>A task that returns a string which represents the native message that was read. Returns null in the event of EOF.</returns>
        public Task<string?> ReadInputMessageAsync(CancellationToken token);

        /// <summary>
        /// Asynchronously writes out a string to stdout.
        /// </summary>
        /// <param name="outputMessage">The message contents as a string.</param>
        public Task WriteOutputMessageAsync(string outputMessage);
    }
}
