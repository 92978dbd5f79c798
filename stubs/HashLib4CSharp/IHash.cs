// Stand-in for the unserved HashLib4CSharp package: the hash interface Ed2kBlueHasher uses.
namespace HashLib4CSharp.Interfaces;

public interface IHash
{
    void Initialize();

    void TransformBytes(byte[] data, int index, int length);

    IHashResult TransformFinal();
}

public interface IHashResult
{
    byte[] GetBytes();
}
