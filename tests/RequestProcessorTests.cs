/*
 * Feeds malformed or refused requests to a default RequestProcessorService and checks the
 * errorCode it writes back: an empty string and broken JSON both give 14, commandCode 2 gives 18,
 * and the other three cases give 13.
 */
using NativeDsqSignatureApp;
using Xunit;

namespace NativeDsqSignature.Tests
{
    public class RequestProcessorTests
    {
        [Theory]
        [InlineData("", 14)]
        [InlineData("{not json", 14)]
        [InlineData(@"{""commandCode"":2,""commandData"":[],""id"":""1""}", 18)]
        [InlineData(@"{""commandCode"":0,""commandData"":[""de""],""id"":""1""}", 13)]
        [InlineData(@"{""commandCode"":1,""commandData"":[""jdoe@example.org"",""hello""],""id"":""1""}", 13)]
        [InlineData(@"{""commandCode"":5,""commandData"":[],""id"":""1""}", 13)]
        public void RejectedRequestsAnswerTheirErrorCode(string jsonRequest, int errorCode)
        {
            string jsonResponse = string.Empty;

            new RequestProcessorService().Process(jsonRequest, ref jsonResponse);

            Assert.Equal(errorCode, JSON.Deserialize<NativeMessageResponse>(jsonResponse).errorCode);
        }
    }
}
