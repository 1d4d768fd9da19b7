/*
 * Contract for the three smart card commands; each checks its string arguments and returns its
 * results through the ref array.
 */
namespace NativeDsqSignatureApp
{
    public interface IRequestCommandService
    {
        bool DetectSmartCard(string[] commandData, ref string[] commandResultData);
        bool SelectCertificate(string[] commandData, ref string[] commandResultData);
        bool SignMessage(string[] commandData, ref string[] commandResultData);
    }
}
