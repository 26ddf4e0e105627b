using System.Security.Cryptography;
using System.Text;

public static class StringTools
{
    public static class Hashing
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes as lowercase hex: 32 characters that are safe in a
        /// file name, the same for the same text.
        /// </summary>
        public static string ComputeHash(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return HexEncoder.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
