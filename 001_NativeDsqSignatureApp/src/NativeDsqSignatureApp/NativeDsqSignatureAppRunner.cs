/*
 * Relays length-prefixed messages from stdin to a named pipe and writes each reply back to stdout.
 * RunAsync reads one message at a time and hands every non-empty one to a background task, so
 * several pipe round trips can run at once while the loop keeps reading. The services are either
 * built by the parameterless constructor or supplied through the other one. Main runs the loop
 * until it finishes.
 */
namespace NativeDsqSignatureApp
{
    public class NativeDsqSignatureAppRunner
    {
        /// <summary>
        /// Appending the current user name gives each user their own pipe name.
        /// </summary>
        private static readonly string PIPE_NAME = "GarretorDsqSignaturePipe_" + Environment.UserName;
        private IStdioService stdioService;
        private IPipeClientService pipeClientService;
        private ILoggerService loggerService;

        public NativeDsqSignatureAppRunner()
        {
            stdioService = new StdioService();
            pipeClientService = new PipeClientService(PIPE_NAME);
            loggerService = new LoggerService();
        }

        public NativeDsqSignatureAppRunner(
            IStdioService stdioService,
            IPipeClientService pipeClientService,
            ILoggerService loggerService)
        {
            this.stdioService = stdioService;
            this.pipeClientService = pipeClientService;
            this.loggerService = loggerService;
        }

        /// <summary>
        /// Tight message loop to read from Stdin and relay to Sidecar via Pipe.
        /// </summary>
        public async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    string? rawRequest = await stdioService.ReadInputMessageAsync(token);
                    // EOF
                    if (rawRequest == null) break;

                    // A zero-length frame comes back as an empty string and is skipped without any
                    // reply.
                    if (!string.IsNullOrEmpty(rawRequest))
                    {
                        // The relay is not awaited, so reading resumes at once. Each response is
                        // written when its own pipe call completes, and errors are logged rather
                        // than ending the loop.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                string rawResponse = await pipeClientService.SendRequestAsync(rawRequest);
                                await stdioService.WriteOutputMessageAsync(rawResponse);
                            }
                            catch (Exception ex)
                            {
                                loggerService.Log($"Error processing request: {ex}");
                            }
                        }, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    loggerService.Log($"Exception in NativeDsqSignatureAppRunner.RunAsync loop: {ex}");
                    await Task.Delay(100, token);
                }
            }
        }
    }

    class MainClass
    {
        public static void Main(string[] args)
        {
            var cts = new CancellationTokenSource();
            // The token source is never cancelled, so this returns when the input stream ends.
            new NativeDsqSignatureAppRunner().RunAsync(cts.Token).Wait();
        }
    }
}
