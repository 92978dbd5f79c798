// Stand-in for the unserved HashLib4CSharp package: MD4 through BouncyCastle's MD4Digest.
using HashLib4CSharp.Interfaces;
using Org.BouncyCastle.Crypto.Digests;

namespace HashLib4CSharp.Base;

public static class HashFactory
{
    public static class Crypto
    {
        public static IHash CreateMD4() => new Md4Hash();
    }

    private sealed class Md4Hash : IHash
    {
        private readonly MD4Digest _digest = new();

        public void Initialize() => _digest.Reset();

        public void TransformBytes(byte[] data, int index, int length) => _digest.BlockUpdate(data, index, length);

        public IHashResult TransformFinal()
        {
            var result = new byte[_digest.GetDigestSize()];
            _digest.DoFinal(result, 0);
            return new HashResult(result);
        }
    }

    private sealed class HashResult(byte[] bytes) : IHashResult
    {
        public byte[] GetBytes() => bytes;
    }
}
