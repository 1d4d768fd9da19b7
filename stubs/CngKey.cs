// Stand-in for the smart card's CNG key storage provider (CngKey, CngProvider, CngKeyOpenOptions, RSACng),
// which Mono does not implement (CngKey.Open throws NotImplementedException there).
// A card's key container is the key pair that Mono's key store keeps under that name; opening one that
// is not there throws CryptographicException "Keyset does not exist", as a removed card does.
namespace System.Security.Cryptography
{
    internal enum CngKeyOpenOptions
    {
        None = 0,
        Silent = 0x40
    }

    internal sealed class CngProvider
    {
        public CngProvider(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }
    }

    internal sealed class CngKey : IDisposable
    {
        private CngKey(string uniqueName, RSACryptoServiceProvider keyPair)
        {
            UniqueName = uniqueName;
            KeyPair = keyPair;
        }

        public string UniqueName { get; }

        internal RSACryptoServiceProvider KeyPair { get; }

        public static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions openOptions)
        {
            var parameters = new CspParameters { KeyContainerName = keyName, Flags = CspProviderFlags.UseExistingKey };
            return new CngKey(keyName, new RSACryptoServiceProvider(parameters));
        }

        public void Dispose() => KeyPair.Dispose();
    }

    internal sealed class RSACng : RSA
    {
        public RSACng(CngKey key)
        {
            Key = key;
            KeySizeValue = key.KeyPair.KeySize;
            LegalKeySizesValue = key.KeyPair.LegalKeySizes;
        }

        public CngKey Key { get; }

        public override RSAParameters ExportParameters(bool includePrivateParameters) => Key.KeyPair.ExportParameters(includePrivateParameters);

        public override void ImportParameters(RSAParameters parameters) => Key.KeyPair.ImportParameters(parameters);

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => Key.KeyPair.SignHash(hash, hashAlgorithm, padding);
    }
}
