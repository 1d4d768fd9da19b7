/*
 * Shows the sidecar's status as a notification-area icon with a context menu, in French or English
 * based on the UI culture. Initialize must run first with the UI thread's SynchronizationContext,
 * because it creates the icon and menu; SetState calls made before it are ignored. SetState can be
 * called from any thread: it picks the icon and text on the caller's thread and posts only the
 * visual update to the UI context. The menu opens the log, runs certutil diagnostics into the log,
 * removes HKCU keys, and exits or restarts through the callbacks passed to Initialize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace NativeDsqSignatureApp
{
    /// <summary>
    /// Idle has no icon of its own; SetState shows it with the warning icon and the inactive text.
    /// </summary>
    public enum TrayState
    {
        Launch = 0,
        Idle = 1,
        Ok = 2,
        Warning = 3,
        Error = 4
    }

    public class TrayStateService : ITrayStateService
    {
        /// <summary>
        /// The static icons load during type initialization, so every named resource must exist in
        /// the assembly or the type cannot be used at all.
        /// </summary>
        private static readonly Icon ICON_OK = LoadIcon("dsq_ok.ico");
        private static readonly Icon ICON_ERROR = LoadIcon("dsq_error.ico");
        private static readonly Icon ICON_WARN = LoadIcon("dsq_warn.ico");
        private static readonly Icon ICON_LAUNCH = LoadIcon("dsq_launch.ico");
        /// <summary>
        /// Computed once per process; any UI language other than French gets the English strings.
        /// </summary>
        private static readonly bool IS_FRENCH = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("fr", StringComparison.OrdinalIgnoreCase);
        private static readonly string APP_NAME = IS_FRENCH ? "Authentificateur Garretor DSQ" : "Garretor QHR authenticator";
        private static readonly string MENU_EXIT = IS_FRENCH ? "Fermer" : "Close";
        private static readonly string MENU_RESTART = IS_FRENCH ? "Redémarrer" : "Restart";
        private static readonly string MENU_OPEN_LOGS = IS_FRENCH ? "Journaux" : "Logs";
        private static readonly string MENU_DIAGNOSTICS = IS_FRENCH ? "Diagnostics carte à puce" : "Smart Card Diagnostics";
        private static readonly string MENU_CLEANUP = IS_FRENCH ? "Nettoyage du registre" : "Registry Cleanup";
        private static readonly string TRAY_IDLE = IS_FRENCH ? "Inactif" : "Inactive";
        private static readonly string TRAY_OK = IS_FRENCH ? "Actif" : "Active";
        private static readonly string TRAY_ERROR = IS_FRENCH ? "En erreur" : "In error";

        /// <summary>
        /// These stay null until Initialize runs; SetState checks _uiContext and _notifyIcon before
        /// doing anything.
        /// </summary>
        private SynchronizationContext? _uiContext;
        private NotifyIcon? _notifyIcon;
        private Action? _onRestart;
        private readonly ILoggerService _loggerService = new LoggerService();

        /// <summary>
        /// Starts as Launch, the enum's zero value, which matches the initial launch icon. It
        /// changes only through SetState after Initialize.
        /// </summary>
        public TrayState CurrentState { get; private set; }

        /// <summary>
        /// The resource name is the fixed prefix plus the file name; "dsq_ok.ico" is looked up as
        /// "NativeDsqSignatureSidecar.Assets.dsq_ok.ico" in the assembly that contains this class.
        /// </summary>
        private static Icon LoadIcon(string name)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream($"NativeDsqSignatureSidecar.Assets.{name}");
            return new Icon(stream!);
        }

        /// <summary>
        /// onRestart is stored for RestartApplication, while onExit is only captured by the Close
        /// menu item.
        /// </summary>
        public void Initialize(SynchronizationContext uiContext, Action onExit, Action onRestart)
        {
            _uiContext = uiContext;
            _onRestart = onRestart;

            _notifyIcon = new NotifyIcon
            {
                Icon = ICON_LAUNCH, // -> initial state
                Visible = true,
                Text = APP_NAME
            };

            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add(MENU_OPEN_LOGS, null, (s, e) =>
            {
                // The log sits in the current user's temp folder and opens in the shell's default
                // program for .txt files.
                string logFilePath = Path.Combine(Path.GetTempPath(), "GarretorOBDAVANAuthenticatorLog.txt");
                if (File.Exists(logFilePath))
                {
                    Process.Start(new ProcessStartInfo(logFilePath) { UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show(IS_FRENCH ? "Le fichier journal n'existe pas encore." : "Log file does not exist yet.", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });
            // Menu handlers run on the UI thread, so the tray does not respond while all six
            // certutil runs finish one after another.
            contextMenu.Items.Add(MENU_DIAGNOSTICS, null, (s, e) => RunCertutilDiagnostics());
            contextMenu.Items.Add(MENU_CLEANUP, null, (s, e) =>
            {
                CleanupLegacyUserRegistry();
                MessageBox.Show(IS_FRENCH ? "Nettoyage des clés HKCU terminé." : "HKCU registry cleanup complete.", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            // The null-conditional call means a null exit callback makes Close do nothing.
            contextMenu.Items.Add(MENU_EXIT, null, (s, e) => onExit?.Invoke());
            contextMenu.Items.Add(new ToolStripSeparator());
            // Restart goes through RestartApplication, so it uses the same callback path as the
            // restart started by the heartbeat.
            contextMenu.Items.Add(MENU_RESTART, null, (s, e) => RestartApplication());
            _notifyIcon.ContextMenuStrip = contextMenu;
        }

        /// <summary>
        /// Runs each certutil check in turn, framed by start and end markers in the log. A check
        /// that cannot start or fails is logged, and the loop moves on to the next one.
        /// </summary>
        private void RunCertutilDiagnostics()
        {
            var checks = new[]
            {
                ("Smart Card Info",            "-scinfo"),
                ("Installed CSP/KSP List",     "-csplist"),
                ("CNG KSP Test",               "-csptest \"Microsoft Smart Card Key Storage Provider\""),
                ("CAPI CSP Test",              "-csptest \"Microsoft Base Smart Card Crypto Provider\""),
                ("User Certificate Store (My)","-store -user My"),
                ("User CNG Key Containers",    "-key -user"),
            };

            _loggerService.Log("=== Smart Card Diagnostics Start ===");

            foreach (var (label, args) in checks)
            {
                try
                {
                    var psi = new ProcessStartInfo("certutil", args)
                    {
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };

                    // Both outputs are read to the end before waiting. The 30-second wait then
                    // bounds the exit, and its result is not checked.
                    using var proc = Process.Start(psi)!;
                    var stdout = proc.StandardOutput.ReadToEnd();
                    var stderr = proc.StandardError.ReadToEnd();
                    proc.WaitForExit(30_000);

                    // Standard error is logged only when it has visible text.
                    _loggerService.Log($"[{label}] certutil {args}:\n{stdout.TrimEnd()}");
                    if (!string.IsNullOrWhiteSpace(stderr))
                        _loggerService.Log($"[{label}] stderr:\n{stderr.TrimEnd()}");
                }
                catch (Exception ex)
                {
                    _loggerService.Log($"[{label}] Failed to run 'certutil {args}': {ex.Message}");
                }
            }

            _loggerService.Log("=== Smart Card Diagnostics End ===");
        }

        /// <summary>
        /// Works only under HKEY_CURRENT_USER. Each path is tested and deleted with its whole
        /// subtree, keys that are missing are skipped without logging, and a failure on one key is
        /// logged without stopping the others.
        /// </summary>
        private void CleanupLegacyUserRegistry()
        {
            var keysToDelete = new[]
            {
                @"Software\Garretor",
                @"Software\Google\Chrome\NativeMessagingHosts\com.garretor.native.signature",
                @"Software\Google\Chrome\Extensions\<extension-id>",
                @"Software\Microsoft\Edge\NativeMessagingHosts\com.garretor.native.signature",
                @"Software\Microsoft\Edge\Extensions\<extension-id>"
            };

            foreach (var keyPath in keysToDelete)
            {
                try
                {
                    // The read-only open only tests whether the key exists; the handle is released
                    // when this iteration's try block ends.
                    using var existingKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
                    if (existingKey != null)
                    {
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath);
                        _loggerService.Log($"Cleaned up legacy HKCU key: {keyPath}");
                    }
                }
                catch (Exception ex)
                {
                    _loggerService.Log($"Failed to clean up HKCU key {keyPath}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns before Initialize without touching CurrentState. Otherwise it records the state
        /// at once, while the icon and tooltip change later on the UI thread.
        /// </summary>
        public void SetState(TrayState state, string? message = null)
        {
            if (_uiContext == null || _notifyIcon == null) return;

            CurrentState = state;

            // Idle, and any value outside the enum, falls to the warning icon.
            Icon icon = state switch
            {
                TrayState.Ok => ICON_OK,
                TrayState.Warning => ICON_WARN,
                TrayState.Error => ICON_ERROR,
                TrayState.Launch => ICON_LAUNCH,
                _ => ICON_WARN
            };

            // Warning, Launch and Idle all show the inactive text.
            string statusText = state switch
            {
                TrayState.Ok => TRAY_OK,
                TrayState.Error => TRAY_ERROR,
                _ => TRAY_IDLE
            };

            // For example, Warning with "Client disconnected" gives "Inactive | Client
            // disconnected".
            string extendedText = string.IsNullOrEmpty(message) ? statusText : $"{statusText} | {message}";

            // Post queues the update and returns, so callers on pipe or heartbeat threads never
            // wait for the UI thread.
            _uiContext.Post(_ =>
            {
                _notifyIcon.Icon = icon;
                // The time uses the 12-hour hh format with no AM/PM marker.
                string tooltip = $"{APP_NAME} | {extendedText} | {DateTime.Now:hh:mm:ss}";
                // The tooltip is cut to 63 characters. In English, "Garretor QHR authenticator |
                // Inactive | Client disconnected | " is 62 characters, so with the 8-character
                // time the text is 70 long and keeps only the first digit of the time.
                _notifyIcon.Text = tooltip.Length > 63 ? tooltip.Substring(0, 63) : tooltip;
            }, null);
        }

        /// <summary>
        /// Disposing removes the icon from the notification area.
        /// </summary>
        public void Dispose() => _notifyIcon?.Dispose();

        /// <summary>
        /// Restarts the sidecar application.
        /// Prefers the app-registered restart callback (via Application.Restart) to prevent
        /// multiple processes from running concurrently. Falls back to the framework
        /// Application.Restart() only when no callback is available.
        /// </summary>
        public void RestartApplication()
        {
            if (_onRestart != null)
            {
                // Marshal onto the UI thread to safely call Application.Restart()
                if (_uiContext != null)
                {
                    // Post returns at once, so a caller such as the heartbeat, which calls this
                    // while holding its key lock, does not run the restart callback itself.
                    _uiContext.Post(_ => _onRestart(), null);
                }
                else
                {
                    _onRestart();
                }
            }
            else
            {
                // Fallback: no callback registered (e.g. unit tests).
                Application.Restart();
            }
        }
    }
}
