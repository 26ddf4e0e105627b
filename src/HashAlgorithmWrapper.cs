using System.Security.Cryptography;

/// <summary>
/// MD5 as a HashAlgorithm of its own, so it can be handed over and disposed like the SHA-256 one.
/// </summary>
public class HashAlgorithmWrapper : HashAlgorithm
{
    private readonly MD5 md5 = MD5.Create();

    public HashAlgorithmWrapper()
    {
        HashSizeValue = md5.HashSize;
    }

    public override void Initialize()
    {
        md5.Initialize();
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        md5.TransformBlock(array, ibStart, cbSize, null, 0);
    }

    protected override byte[] HashFinal()
    {
        md5.TransformFinalBlock(new byte[0], 0, 0);
        return md5.Hash;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            md5.Dispose();
        }
        base.Dispose(disposing);
    }
}
