using System.Text;

namespace NativeDsqSignatureApp
{
    public class StdioService : IStdioService
    {
        /// <summary>
        /// The lock is static, so concurrent request tasks never interleave their frames. Each
        /// length prefix stays directly followed by its own body on stdout.
        /// </summary>
        private static readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly Stream _stdin;
        private readonly Stream _stdout;

        public StdioService()
        {
            _stdin = Console.OpenStandardInput();
            _stdout = Console.OpenStandardOutput();
        }

        /// <summary>
        /// Receives a message over stdio.<br/>
        /// Reads the first 4 bytes which denote the length of the message, and then the message contents.
        /// </summary>
        /// <param name="token">A cancellation token</param>
        /// <returns>The string message contents.</returns>
        public async Task<string?> ReadInputMessageAsync(CancellationToken token)
        {
            byte[] lengthBytes = new byte[4];

            // Zero bytes before the first length byte means stdin closed between messages, which
            // is reported as EOF (null).
            if (await ReadFullAsync(_stdin, lengthBytes, 0, 4, token) == 0) return null;

            // The length is read in machine byte order, matching how WriteOutputMessageAsync
            // writes it.
            int messageLength = BitConverter.ToInt32(lengthBytes, 0);
            if (messageLength == 0) return string.Empty;

            byte[] messageBytes = new byte[messageLength];
            await ReadFullAsync(_stdin, messageBytes, 0, messageLength, token);

            return Encoding.UTF8.GetString(messageBytes);
        }

        /// <summary>
        /// Writes the output message back over native stdio.<br/>
        /// Writes the length of the output message, and then the message contents.
        /// </summary>
        public async Task WriteOutputMessageAsync(string outputMessage)
        {
            // An empty output produces no frame at all, not a zero-length frame.
            if (string.IsNullOrEmpty(outputMessage)) return;

            byte[] messageBytes = Encoding.UTF8.GetBytes(outputMessage);
            byte[] lengthBytes = BitConverter.GetBytes(messageBytes.Length);

            await _writeLock.WaitAsync();
            try
            {
                await _stdout.WriteAsync(lengthBytes, 0, 4);
                await _stdout.WriteAsync(messageBytes, 0, messageBytes.Length);
                // Flushing pushes the frame out right away instead of leaving it buffered.
                await _stdout.FlushAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Returns 0 only when the stream ends before the first byte. An end partway through
        /// throws.
        /// </summary>
        private async Task<int> ReadFullAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken token)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = await stream.ReadAsync(buffer, offset + totalRead, count - totalRead, token);
                if (read == 0)
                {
                    // If we read 0 bytes at the very beginning, it's a clean disconnect.
                    // Otherwise, the stream was closed unexpectedly mid-message.
                    if (totalRead == 0) return 0;
                    throw new EndOfStreamException($"Expected {count} bytes, but only read {totalRead} before stream closed.");
                }
                totalRead += read;
            }
            return totalRead;
        }
    }
}
