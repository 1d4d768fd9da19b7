/*
 * Contract that turns one JSON request into one JSON response, returned through the ref string.
 */
namespace NativeDsqSignatureApp
{
    public interface IRequestProcessorService
    {
        bool Process(string jsonRequest, ref string jsonResponse);
    }
}
