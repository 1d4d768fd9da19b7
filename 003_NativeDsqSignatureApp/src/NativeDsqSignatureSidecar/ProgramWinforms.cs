/*
 * Starts the tray sidecar. A session-wide named mutex allows only one instance. Static fields
 * build one shared object graph in which the tray, logger and key service are passed into the
 * command service, the request processor and the pipe server. Main installs the UI synchronization
 * context, initializes the tray, then starts the pipe server and the key heartbeat on the thread
 * pool with one cancellation token. It runs a message loop with no form until the Close or Restart
 * menu item cancels that token and ends the loop.
 */
using NativeDsqSignatureApp;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NativeDsqSignatureSidecar
{
    internal static class Program
    {
        /// <summary>
        /// The pipe name includes the current user name, so each user gets a separate pipe.
        /// </summary>
        public static readonly string PIPE_NAME = $"GarretorDsqSignaturePipe_{Environment.UserName}";

        private static SynchronizationContext? _uiContext;

        private static readonly ITrayStateService _trayStateService = new NativeDsqSignatureApp.TrayStateService();
        private static readonly ILoggerService _loggerService = new NativeDsqSignatureApp.LoggerService();

        /// <summary>
        /// Static initializers run in text order, so every service is built before the next one
        /// uses it; moving a field above its dependency would pass null.
        /// </summary>
        private static readonly ICngKeyService _cngKeyService = new NativeDsqSignatureApp.CngKeyService(
            _trayStateService, _loggerService);
        private static readonly IRequestCommandService _requestCommandService = new NativeDsqSignatureApp.RequestCommandService(
            new NativeDsqSignatureApp.X509CertificateService(), _cngKeyService);
        private static readonly IRequestProcessorService _requestProcessorService = new NativeDsqSignatureApp.RequestProcessorService(
            _requestCommandService, _loggerService, _trayStateService);

        private static readonly IPipeServerService _pipeServerService = new NativeDsqSignatureApp.PipeServerService(
            _requestProcessorService, _loggerService, _trayStateService, PIPE_NAME);
        private static CancellationTokenSource _cts = new CancellationTokenSource();

        [STAThread]
        static void Main()
        {
            string clientGuid = "{4726397F-9554-438C-A494-8096277750C6}";
            // The mutex is requested as owned at creation; createdNew is false when another
            // process in the same session already holds the name.
            var mutex = new Mutex(true, $@"Local\{{{clientGuid}}}", out var createdNew);

            try
            {
                if (!createdNew)
                {
                    // A second instance exits here, and the finally block still releases its mutex
                    // handle.
                    return; // Normal duplicate
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Before Application.Run the current context can be null, so a WinForms context is
                // created and installed to let tray updates be posted back to this thread.
                _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(_uiContext);

                _trayStateService.Initialize(_uiContext, 
                    onExit: () => {
                        _cts.Cancel();
                        Application.Exit();
                    }, 
                    onRestart: () => {
                        _cts.Cancel();
                        mutex.Dispose(); // let the new instance take the single-instance mutex
                        Application.Restart();
                    });

                // Both loops run on thread-pool threads and their tasks are discarded, so
                // exceptions from them are not seen here.
                _ = Task.Run(() => _pipeServerService.StartAsync(_cts.Token));
                _ = Task.Run(() => _cngKeyService.RunHeartbeatAsync(_cts.Token));

                // With no main form, the loop runs until Application.Exit or a restart ends it.
                Application.Run();

                // Reached only after the message loop ends; the tray icon is removed and the
                // cached card key is released.
                _trayStateService.Dispose();
                _cngKeyService.Dispose();
            }
            finally
            {
                mutex?.Dispose();
            }
        }
    }
}
