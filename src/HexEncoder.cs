using System.Text;

public static class HexEncoder
{
    /// <summary>
    /// Two lowercase hex digits a byte, as the service writes its SHA-256 tree hashes.
    /// </summary>
    public static string ToHexString(byte[] bytes)
    {
        StringBuilder sb = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes)
        {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }
}
