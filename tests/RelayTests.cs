/*
 * Runs the native host as a child mono process against an in-process pipe server built from the
 * sidecar's services, writes one length-prefixed JSON request to the host's input, and checks the
 * reply that comes back. A second test checks what the pipe client answers when no server listens
 * on its pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NativeDsqSignatureApp;
using Xunit;

namespace NativeDsqSignature.Tests
{
    public class RelayTests
    {
        [Fact]
        public void NativeHostRelaysPingToSidecarAndWritesReply()
        {
            // The sidecar's pipe server with the services that Program creates.
            var tray = new TrayStateService();
            var logger = new LoggerService();
            var cngKeyService = new CngKeyService(tray, logger);
            var processor = new RequestProcessorService(
                new RequestCommandService(new X509CertificateService(), cngKeyService), logger, tray);
            // The host names its pipe after the user; a user name of the test's own leaves a running sidecar's pipe alone.
            var server = new PipeServerService(processor, logger, tray, "GarretorDsqSignaturePipe_dsq-relay-test");
            using var cts = new CancellationTokenSource();
            // The server runs on a pool thread until the token below is cancelled in the finally
            // block.
            var serverTask = Task.Run(() => server.StartAsync(cts.Token));

            var host = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NativeDsqSignatureApp.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                EnvironmentVariables = { ["USER"] = "dsq-relay-test" },
            })!;
            try
            {
                byte[] request = Encoding.UTF8.GetBytes(@"{""commandCode"":3,""commandData"":[],""id"":""7""}");
                // Native messaging framing: a 4-byte length in the machine's byte order, then that
                // many bytes of UTF-8 JSON.
                host.StandardInput.BaseStream.Write(BitConverter.GetBytes(request.Length), 0, 4);
                host.StandardInput.BaseStream.Write(request, 0, request.Length);
                host.StandardInput.BaseStream.Flush();

                var stdout = host.StandardOutput.BaseStream;
                // Reads the 4-byte length first, then exactly that many bytes of reply.
                var reply = Encoding.UTF8.GetString(ReadExactly(stdout, BitConverter.ToInt32(ReadExactly(stdout, 4), 0)));

                Assert.Contains(@"""errorCode"":0", reply);
                // The reply echoes the request, which ties the answer to the request that was
                // sent.
                Assert.Contains(@"""originalRequest"":{""commandCode"":3,""commandData"":[],""id"":""7""}", reply);
            }
            finally
            {
                // Closing stdin ends the host's input. If it has not exited within 10 seconds it
                // is killed, and then the server is stopped.
                host.StandardInput.Close();
                if (!host.WaitForExit(10000)) host.Kill();
                cts.Cancel();
            }
        }

        [Fact]
        public async Task PipeClientAnswersSidecarNotRunningWhenNothingListens()
        {
            var client = new PipeClientService("GarretorDsqSignaturePipe_nobody_" + Guid.NewGuid().ToString("N"));

            // With no listener the client answers a fixed error JSON instead of throwing.
            Assert.Equal(@"{""status"": ""error"", ""message"": ""Sidecar not running""}", await client.SendRequestAsync("{}"));
        }

        /// <summary>
        /// A single Read may return fewer bytes than asked, so this loops until count bytes arrive;
        /// a read of zero means the stream ended too early and throws.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }
    }
}
