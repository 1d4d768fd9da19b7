/*
 * Sends one request over a local named pipe and returns the reply. In both directions, a 4-byte
 * length prefix in the machine's byte order comes before each UTF-8 body. A new connection is
 * opened for each call and disposed afterwards. Failures are turned into a small JSON error string
 * rather than thrown.
 */
using System.IO.Pipes;
using System.Text;

namespace NativeDsqSignatureApp
{
    public class PipeClientService : IPipeClientService
    {
        private static readonly int CONNECTION_TIMEOUT = 5000;
        private static readonly string GENERIC_ERROR_MESSAGE = "Error communicating with Sidecar";
        private static readonly string TIMEOUT_ERROR_MESSAGE = "Sidecar not running";
        private readonly string _pipeName;

        public PipeClientService(string pipeName)
        {
            _pipeName = pipeName;
        }

        public async Task<string> SendRequestAsync(string rawRequest)
        {
            try
            {
                using var pipeClient = new NamedPipeClientStream(
                            ".",
                            _pipeName,
                            PipeDirection.InOut,
                            PipeOptions.Asynchronous);

                // The timeout is in milliseconds: if nothing accepts within 5 seconds, the
                // TimeoutException yields the "Sidecar not running" reply.
                await pipeClient.ConnectAsync(CONNECTION_TIMEOUT);

                byte[] reqBytes = Encoding.UTF8.GetBytes(rawRequest);
                // For example, the 2-byte request {} gets the prefix 02 00 00 00 on a
                // little-endian machine.
                byte[] reqLenBytes = BitConverter.GetBytes(reqBytes.Length);
                await pipeClient.WriteAsync(reqLenBytes, 0, 4);
                await pipeClient.WriteAsync(reqBytes, 0, reqBytes.Length);
                await pipeClient.FlushAsync();

                byte[] respLenBytes = new byte[4];
                await ReadFullAsync(pipeClient, respLenBytes, 0, 4);
                int respLen = BitConverter.ToInt32(respLenBytes, 0);

                // A negative length makes this allocation throw, which ends in the generic error
                // reply.
                byte[] respBytes = new byte[respLen];
                await ReadFullAsync(pipeClient, respBytes, 0, respLen);

                return Encoding.UTF8.GetString(respBytes);
            }
            catch (TimeoutException)
            {
                return @"{""status"": ""error"", ""message"": """ + TIMEOUT_ERROR_MESSAGE + @"""}";
            }
            catch (Exception)
            {
                return @"{""status"": ""error"", ""message"": """ + GENERIC_ERROR_MESSAGE + @"""}";
            }
        }

        /// <summary>
        /// Loops because a read may return fewer bytes than asked for. A zero-byte read means the
        /// peer closed early, so it throws.
        /// </summary>
        private async Task ReadFullAsync(Stream stream, byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = await stream.ReadAsync(buffer, offset + totalRead, count - totalRead);
                if (read == 0) throw new EndOfStreamException();
                totalRead += read;
            }
        }
    }
}
