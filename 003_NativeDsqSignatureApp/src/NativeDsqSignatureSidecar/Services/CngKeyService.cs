using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NativeDsqSignatureApp
{
    /// <summary>
    /// Smart Card (PIN + PC/SC) <c style="font-weight: bold">CNG (Cryptography API: Next Generation)</c>
    /// <example>
    /// <para>CNG Key Service</para>
    /// </example>
    /// </summary>
    public class CngKeyService : ICngKeyService
    {
        // In minutes...
        static readonly int HEARTBEAT_INTERVAL_MINUTES = 1;
        // In hours...
        static readonly int PIN_REENTRY_TIMEOUT_HOURS = 12;

        static readonly string CNG_SMART_CARD_KSP = "Microsoft Smart Card Key Storage Provider";
        static readonly string CAPI_SMART_CARD_CSP = "Microsoft Base Smart Card Crypto Provider";

        // Set to false to disable force-restart after smart card session inactivity timeout.
        static readonly bool ENABLE_RESTART_ON_TIMEOUT = false;

        /// <summary>
        /// 12 hours with the current constant.
        /// </summary>
        static readonly TimeSpan _pinReentryTimeout = TimeSpan.FromHours(PIN_REENTRY_TIMEOUT_HOURS);
        /// <summary>
        /// Static, so every instance shares this lock and the one key below.
        /// </summary>
        static readonly object _keyLock = new object();

        // Tracks last CAC activity while holding _keyLock, so no separate lock is needed.
        static DateTime _lastActivityTime = DateTime.UtcNow;

        // Singleton smart card key
        static CngKey _singletonKey = null;
        readonly ITrayStateService _trayStateService;
        readonly ILoggerService _loggerService;

        public CngKeyService()
        {
            _trayStateService = new TrayStateService();
            _loggerService = new LoggerService();
        }

        public CngKeyService(ITrayStateService trayStateService, ILoggerService loggerService)
        {
            _trayStateService = trayStateService;
            _loggerService = loggerService;
        }

        /// <summary>
        /// Opens (or switches to) the singleton <see cref="CngKey"/> by its container name.
        /// Must be called inside <see cref="ExecuteLocked(Action)"/>.
        /// </summary>
        /// <param name="containerName">The Smart Card container name (returned by FindContainer).</param>
        public void SetSingletonKey(string containerName)
        {
            // IsEntered checks that the current thread holds the lock, not merely that someone
            // does.
            if (!Monitor.IsEntered(_keyLock))
                throw new InvalidOperationException("SetSingletonKey must be called within ExecuteLocked.");
            
            // A handle for the same container is reused as is. A different container disposes the
            // old handle first.
            if (_singletonKey != null)
            {
                // Key is already open for the same container, nothing to do
                if (_singletonKey.UniqueName == containerName)
                    return;
                _singletonKey?.Dispose();
            }

            // The KSP is tried before the CAPI provider, and the first one that opens wins.
            CngProvider[] providersToTest = {
                new CngProvider(CNG_SMART_CARD_KSP),
                new CngProvider(CAPI_SMART_CARD_CSP)
            };

            // Cleared before trying, so failure on every provider leaves null rather than a
            // disposed handle.
            _singletonKey = null;
            foreach (var provider in providersToTest)
            {
                // Attempt to restore key via heartbeat.
                // We use CngKeyOpenOptions.Silent here because the heartbeat must NOT
                // trigger the Windows PIN dialog automatically in the background.
                // If the provider requires UI, it will throw, which is the intended
                // fallback (we just wait until the next user-initiated SignMessage).
                try
                {
                    _singletonKey = CngKey.Open(containerName, provider, CngKeyOpenOptions.Silent);
                }
                catch (Exception ex)
                {
                    _loggerService.Log($"Failed to open CngKey with provider '{provider.Provider}': {ex.Message}");
                    continue; // Silent failure.
                }
                break;
            }
        }

        /// <summary>
        /// Periodically checks the smart card key's health.
        /// If the key handle is lost (e.g. smart card removed), it silently
        /// resets the key handle. The next SignMessage request will re-trigger
        /// the PIN dialog from Windows automatically when needed.
        /// </summary>
        public async Task RunHeartbeatAsync(CancellationToken token)
        {
            // The first tick arrives after one full interval, not at start-up.
            using var heartbeatTimer = new PeriodicTimer(TimeSpan.FromMinutes(HEARTBEAT_INTERVAL_MINUTES));

            try
            {
                // Cancellation surfaces as OperationCanceledException from the wait and is caught
                // at the bottom.
                while (await heartbeatTimer.WaitForNextTickAsync(token))
                {
                    lock (_keyLock)
                    {
                        // If the singleton key is already gone, show the Launch state
                        // telling the user to tap their card again, do not attempt to reconnect
                        // unless they explicitly request a signature.
                        if (_singletonKey == null)
                        {
                            _trayStateService.SetState(TrayState.Launch);
                            // Leaving the lock block here releases the lock before the next wait.
                            continue;
                        }

                        // Inactivity guard: if no CAC operation occurred for PIN_REENTRY_TIMEOUT_HOURS,
                        // dispose the key and restart the application.
                        if (ENABLE_RESTART_ON_TIMEOUT && DateTime.UtcNow - _lastActivityTime > _pinReentryTimeout)
                        {
                            _singletonKey?.Dispose();
                            _singletonKey = null;
                            // RestartApplication posts the restart. Returning ends the heartbeat
                            // while the lock is released on the way out.
                            _trayStateService.RestartApplication();
                            return;
                        }

                        try
                        {
                            // Confirm handle is alive
                            byte[] hash = new byte[32]; // zero bytes, dummy hash

                            using (var rsa = new RSACng(_singletonKey))
                            {
                                _ = rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                            }
                            _trayStateService.SetState(TrayState.Ok);
                        }
                        catch (Exception ex)
                        {
                            // Handle is dead, smart card was removed or the process timed out.
                            // Reset the stale handle silently, the next CAC operation will
                            // call SetSingletonKey() again and re-open it.
                            _loggerService.Log($"Heartbeat failed: {ex.Message}");
                            _singletonKey?.Dispose();
                            _singletonKey = null;
                            // Warning shows until the next tick finds no key and switches to
                            // Launch.
                            _trayStateService.SetState(TrayState.Warning);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { /* Fine */ }
        }

        /// <summary>
        /// The lock is held for the whole action, including any user dialogs, so the heartbeat
        /// waits meanwhile. Activity is stamped even if the action throws.
        /// </summary>
        public void ExecuteLocked(Action action)
        {
            lock (_keyLock)
            {
                _lastActivityTime = DateTime.UtcNow;
                action();
            }
        }

        /// <summary>
        /// Disposes the shared static key, which affects every instance of this class.
        /// </summary>
        public void Dispose()
        {
            lock (_keyLock)
            {
                _singletonKey?.Dispose();
                _singletonKey = null;
            }
        }
    }
}
