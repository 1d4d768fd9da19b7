/*
 * Declares the logging contract that the certificate service writes its exceptions through.
 */
namespace NativeDsqSignatureApp
{
    public interface ILoggerService
    {
        void Log(string message);
    }
}
