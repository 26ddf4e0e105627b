using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

public static class RijndaelCipher
{
    /// <summary>
    /// This salt is separate from the DES one; changing it makes every stored version 2 ciphertext
    /// unreadable.
    /// </summary>
    static readonly byte[] SALT = Encoding.ASCII.GetBytes(StringTable.Get(62186));

    /// <summary>
    /// Encrypt the given string using AES. The string can be decrypted using 
    /// Decrypt(). The sharedSecret parameters must match.
    /// </summary>
    /// <param name="plainText">The text to encrypt.</param>
    /// <param name="sharedSecret">A password used to generate a key for encryption.</param>
    public static string Encrypt(string plainText, string sharedSecret)
    {
        // Unlike DesCipher, null or empty input throws here, so empty text cannot be encrypted as
        // version 2.
        if (string.IsNullOrEmpty(plainText))
            throw new ArgumentNullException("plainText");
        if (string.IsNullOrEmpty(sharedSecret))
            throw new ArgumentNullException("sharedSecret");

        string outStr = null; // Encrypted string to return
        using (var rfc2898 = new Rfc2898DeriveBytes(sharedSecret, SALT))
        {
            // Create a RijndaelManaged object
            using (var rijndaelManaged = new RijndaelManaged())
            {
                // RijndaelManaged defaults to a 256-bit key and a 128-bit block, so 32 key bytes
                // are derived and the random IV is 16 bytes.
                rijndaelManaged.Key = rfc2898.GetBytes(rijndaelManaged.KeySize / 8);
                // Create an encryptor to perform the stream transform.
                var encryptor = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                // Create the streams used for encryption.
                using (var msEncrypt = new MemoryStream())
                {
                    // prepend IV length
                    msEncrypt.Write(BitConverter.GetBytes(rijndaelManaged.IV.Length), 0, sizeof(Int32));
                    // Prepend the IV
                    msEncrypt.Write(rijndaelManaged.IV, 0, rijndaelManaged.IV.Length);

                    // The header stays plain: a 4-byte length, then the 16-byte IV; only the data
                    // after it is encrypted.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        csEncrypt.Write(bytes, 0, bytes.Length);

                        // The padded last block must be written before msEncrypt.ToArray is read.
                        csEncrypt.FlushFinalBlock();
                    }
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }
        // Return the encrypted bytes from the memory stream.
        return outStr;
    }

    /// <summary>
    /// Decrypt the given string. Assumes the string was encrypted using 
    /// Encrypt(), using an identical sharedSecret.
    /// </summary>
    /// <param name="cipherText">The text to decrypt.</param>
    /// <param name="sharedSecret">A password used to generate a key for decryption.</param>
    public static string Decrypt(string cipherText, string sharedSecret)
    {
        // CipherDispatcher catches only CryptographicException, so these ArgumentNullExceptions
        // reach its caller.
        if (string.IsNullOrEmpty(cipherText))
            throw new ArgumentNullException("cipherText");
        if (string.IsNullOrEmpty(sharedSecret))
            throw new ArgumentNullException("sharedSecret");
        string plaintext = null; // Decrypted string to return

        using (var ms = new MemoryStream(Convert.FromBase64String(cipherText)))
        {
            using (var rfc = new Rfc2898DeriveBytes(sharedSecret, SALT))
            {
                // Create an RijndaelManaged object
                using (var rijndaelManaged = new RijndaelManaged())
                {
                    // The derivation must match Encrypt, or padding fails with a
                    // CryptographicException.
                    rijndaelManaged.Key = rfc.GetBytes(rijndaelManaged.KeySize / 8);
                    // Consumes the header and leaves ms at the ciphertext.
                    rijndaelManaged.IV = GetIV(ms);
                    // Create a decrytor to perform the stream transform.
                    var decryptor = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                    // Create the streams used for decryption.
                    using (var csDecrypt = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        using (var srDecrypt = new StreamReader(csDecrypt))
                            plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }
        }
        return plaintext;
    }

    // read the IV, prefixed by its length, from the stream
    private static byte[] GetIV(Stream stream)
    {
        var ivBytes = new byte[sizeof(int)];

        // read the IV_size
        if (stream.Read(ivBytes, 0, ivBytes.Length) != ivBytes.Length)
            throw new SystemException("stream read failure 1");

        // A negative stored length throws OverflowException; a length past the end fails the read
        // check.
        var result = new byte[BitConverter.ToInt32(ivBytes, 0)];

        // read the IV
        if (stream.Read(result, 0, result.Length) != result.Length)
            throw new SystemException("stream read failure 2");

        return result;
    }
}
