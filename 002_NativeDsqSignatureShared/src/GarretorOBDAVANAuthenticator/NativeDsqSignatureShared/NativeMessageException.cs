/*
 * Carries a NativeMessageErrorCode inside an exception, and uses the code's enum name, such as
 * USER_CANCELED, as the exception message.
 */
namespace NativeDsqSignatureApp
{
    public class NativeMessageException : Exception
    {
        public NativeMessageException(NativeMessageErrorCode nativeMessageErrorCode)
            : base(nativeMessageErrorCode.ToString())
        {
            NativeMessageErrorCode = nativeMessageErrorCode;
        }

        public NativeMessageErrorCode NativeMessageErrorCode
        {
            get;
            set;
        }
    }
}
