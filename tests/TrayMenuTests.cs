/*
 * Clicks the tray's Smart Card Diagnostics menu item and checks that the log text written after
 * the click contains each of the six check headers and the end marker.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NativeDsqSignatureApp;
using Xunit;

namespace NativeDsqSignature.Tests
{
    public class TrayMenuTests
    {
        [Fact]
        public void SmartCardDiagnosticsLogsTheSixChecks()
        {
            string logFilePath = Path.Combine(Path.GetTempPath(), "GarretorOBDAVANAuthenticatorLog.txt");
            // Writing one entry first ensures the log file exists before its length is read.
            new LoggerService().Log("Smart Card Diagnostics test");
            // Only text added after this length is examined, so earlier runs' entries cannot
            // satisfy the asserts.
            long logLength = new FileInfo(logFilePath).Length;
            using var tray = new TrayStateService();
            tray.Initialize(new WindowsFormsSynchronizationContext(), onExit: () => { }, onRestart: () => { });
            // The menu is reached through the private _notifyIcon field, since it is not otherwise
            // exposed.
            var notifyIcon = (NotifyIcon)typeof(TrayStateService).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray);

            notifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Smart Card Diagnostics").PerformClick();

            string log;
            // ReadWrite sharing lets the file open even while the logger still has it open for
            // writing.
            using (var stream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = logLength;
                log = new StreamReader(stream).ReadToEnd();
            }
            foreach (var check in new[] { "Smart Card Info", "Installed CSP/KSP List", "CNG KSP Test", "CAPI CSP Test", "User Certificate Store (My)", "User CNG Key Containers" })
                Assert.Contains($"[{check}]", log);
            Assert.Contains("=== Smart Card Diagnostics End ===", log);
        }
    }
}
