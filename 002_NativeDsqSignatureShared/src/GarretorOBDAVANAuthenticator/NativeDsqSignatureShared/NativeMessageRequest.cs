/*
 * Holds one incoming command: its numeric code, its string arguments and an identifier.
 */
namespace NativeDsqSignatureApp
{
    public class NativeMessageRequest
    {
        public int commandCode { get; set; }

        public string[] commandData { get; set; }

        public string id { get; set; }
    }
}
