/*
 * Appends timestamped lines, each tagged with the current process name, to one log file in the
 * user's temp folder. Every failure is swallowed, so a call to Log never throws to its caller.
 */
using System.Diagnostics;

namespace NativeDsqSignatureApp
{
    public class LoggerService : ILoggerService
    {
        private const string LOG_FILE_NAME = "GarretorOBDAVANAuthenticatorLog.txt";
        private const long MAX_SIZE_IN_BYTES = 5 * 1024 * 1024;
        private readonly string _componentName;

        public LoggerService()
        {
            _componentName = Process.GetCurrentProcess().ProcessName;
        }

        public void Log(string message)
        {
            try
            {
                string filePath = Path.Combine(Path.GetTempPath(), LOG_FILE_NAME);
                // Past 5 MB (5,242,880 bytes) the file is overwritten with a single reset line
                // instead of being rotated. For example, a 5,300,000-byte file is truncated before
                // the next message is appended.
                if (File.Exists(filePath) && new FileInfo(filePath).Length > MAX_SIZE_IN_BYTES)
                {
                    string resetMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - Log file reset after reaching size limit of 5MB.{Environment.NewLine}";
                    File.WriteAllText(filePath, resetMessage);
                }

                string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - [{_componentName}] - {message}{Environment.NewLine}";
                File.AppendAllText(filePath, logMessage);
            }
            catch (Exception)
            {
            }
        }
    }
}
