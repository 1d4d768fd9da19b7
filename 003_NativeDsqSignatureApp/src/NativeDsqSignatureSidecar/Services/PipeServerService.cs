/*
 * Serves JSON requests over a named pipe, one request per connection. A client sends a 4-byte
 * length and then UTF-8 JSON; the request processor's reply goes back in the same framing. The
 * accept loop creates a new server instance for each client, hands it to a background task and at
 * once waits for the next client, so several requests can be in progress together. Accept errors
 * move the tray to Warning and retry after one second, and cancelling the token ends the loop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace NativeDsqSignatureApp
{
    /// <summary>
    /// Named pipe server forwarding length-prefixed JSON requests to the request processor.
    /// </summary>
    public class PipeServerService : IPipeServerService
    {
        readonly IRequestProcessorService _requestProcessorService;
        readonly ILoggerService _loggerService;
        readonly ITrayStateService _trayStateService;
        readonly string _pipeName;

        public PipeServerService(IRequestProcessorService requestProcessorService, ILoggerService loggerService, ITrayStateService trayStateService, string pipeName)
        {
            _requestProcessorService = requestProcessorService;
            _loggerService = loggerService;
            _trayStateService = trayStateService;
            _pipeName = pipeName;
        }

        /// <summary>
        /// Main entry of the Server's programme.
        /// </summary>
        public async Task StartAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // MaxAllowedServerInstances lets a new instance accept a client while earlier
                    // ones are still being served; the Asynchronous option makes the awaited
                    // connection wait cancellable.
                    var pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    await pipeServer.WaitForConnectionAsync(token);

                    // The handler takes ownership of the stream and disposes it; this loop never
                    // touches the stream again.
                    _ = Task.Run(() => HandleClientAsync(pipeServer, token), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _trayStateService.SetState(TrayState.Warning);
                    _loggerService.Log($"Pipe server error: {ex.Message}");
                    // When the token is cancelled during this delay, the cancellation exception is
                    // not caught here and ends StartAsync.
                    await Task.Delay(1000, token);
                }
            }
        }

        /// <summary>
        /// Handles exactly one request and one response on a connection, then disposes the pipe.
        /// The reader and writer leave the stream open so that the outer using block alone closes
        /// it.
        /// </summary>
        async Task HandleClientAsync(NamedPipeServerStream pipeServer, CancellationToken token)
        {
            try
            {
                using (pipeServer)
                using (var reader = new BinaryReader(pipeServer, Encoding.UTF8, leaveOpen: true))
                using (var writer = new BinaryWriter(pipeServer, Encoding.UTF8, leaveOpen: true))
                {
                    // 1. Read the 4-byte length prefix sent by the C# Native Host.
                    int messageLength = reader.ReadInt32();

                    // 2. Read the remaining bytes containing the JSON payload.
                    byte[] requestBytes = reader.ReadBytes(messageLength);
                    // BinaryReader.ReadInt32 reads the length as little-endian, so a 27-byte
                    // request starts with 1B 00 00 00. ReadBytes can return fewer bytes if the
                    // client closes early, and the shorter text is processed anyway.
                    string jsonRequest = Encoding.UTF8.GetString(requestBytes);

                    // 3. Process the request.
                    string jsonResponse = string.Empty;
                    // The bool status is ignored; success or failure reaches the client through
                    // the errorCode inside jsonResponse.
                    _ = _requestProcessorService.Process(jsonRequest, ref jsonResponse);

                    // 4. Write the 4-byte length prefix followed by the JSON response.
                    byte[] responseBytes = Encoding.UTF8.GetBytes(jsonResponse);
                    // The length is the UTF-8 byte count, not the character count, and is written
                    // little-endian to match the request framing.
                    writer.Write(responseBytes.Length);
                    writer.Write(responseBytes);
                    writer.Flush();
                }
            }
            catch (EndOfStreamException)
            {
                // The client disconnected cleanly after reading the response.
                _trayStateService.SetState(TrayState.Warning, "Client disconnected");
            }
            catch (Exception ex)
            {
                // Other failures, such as a broken pipe, are logged without a response, and the
                // tray moves to Warning.
                _trayStateService.SetState(TrayState.Warning, $"Client handler error");
                _loggerService.Log($"Client handler error: {ex.Message}");
            }
        }
    }
}
