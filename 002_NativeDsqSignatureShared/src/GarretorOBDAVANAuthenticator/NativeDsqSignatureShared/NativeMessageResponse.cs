/*
 * Holds a command's result strings, its numeric error code and a version, and echoes back the
 * request it answers.
 */
namespace NativeDsqSignatureApp
{
    public class NativeMessageResponse
    {
        public string[] commandResultData { get; set; }

        public int errorCode { get; set; }

        public NativeMessageRequest originalRequest { get; set; }

        public string version { get; set; }
    }
}
