using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

public static class DesCipher
{
    /// <summary>
    /// Encrypt and Decrypt must derive the same key from the same secret, so changing this salt
    /// makes every stored DES ciphertext unreadable.
    /// </summary>
    static readonly byte[] SALT = Encoding.ASCII.GetBytes(StringTable.Get(61812));

    /// <summary>
    /// Encrypt the given string using DES. The string can be decrypted using 
    /// Decrypt(). The sharedSecret parameters must match.
    /// </summary>
    /// <param name="plainText">The text to encrypt.</param>
    /// <param name="sharedSecret">A password used to generate a key for encryption.</param>
    public static string Encrypt(string plainText, string sharedSecret)
    {
        // Null or empty text or secret gives an empty string instead of an exception; Decrypt does
        // the same, so empty round-trips to empty.
        if (string.IsNullOrEmpty(plainText))
            return string.Empty;
        if (string.IsNullOrEmpty(sharedSecret))
            return string.Empty;

        string outStr = null; // Encrypted string to return
        using (var rfc2898 = new Rfc2898DeriveBytes(sharedSecret, SALT))
        {
            using (var des = new DESCryptoServiceProvider())
            {
                // The DES key size is 64 bits, so 64 / 8 = 8 bytes are derived. The IV is random
                // for each call, so the same input encrypts differently each time.
                des.Key = rfc2898.GetBytes(des.KeySize / 8);
                // Create an encryptor to perform the stream transform.
                var encryptor = des.CreateEncryptor(des.Key, des.IV);

                // Create the streams used for encryption.
                using (var msEncrypt = new MemoryStream())
                {
                    // prepend IV length
                    msEncrypt.Write(BitConverter.GetBytes(des.IV.Length), 0, sizeof(Int32));
                    // Prepend the IV
                    msEncrypt.Write(des.IV, 0, des.IV.Length);

                    // The header is written to msEncrypt before the CryptoStream wraps it, so it
                    // stays plain: a 4-byte length in host byte order, then the 8-byte IV, then
                    // the ciphertext.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        csEncrypt.Write(bytes, 0, bytes.Length);

                        // Writes the padded last block; it must happen before msEncrypt.ToArray is
                        // read.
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
        if (string.IsNullOrEmpty(cipherText))
            return string.Empty;
        if (string.IsNullOrEmpty(sharedSecret))
            return string.Empty;
        string plaintext = null; // Decrypted string to return

        using (var ms = new MemoryStream(Convert.FromBase64String(cipherText)))
        {
            using (var rfc = new Rfc2898DeriveBytes(sharedSecret, SALT))
            {
                using (var des = new DESCryptoServiceProvider())
                {
                    // The key is derived exactly as in Encrypt: same secret, salt and byte count.
                    // Otherwise padding fails and a CryptographicException is thrown.
                    des.Key = rfc.GetBytes(des.KeySize / 8);
                    // GetIV consumes the header, which leaves ms at the start of the ciphertext
                    // that the CryptoStream reads.
                    des.IV = GetIV(ms);
                    // Create a decrytor to perform the stream transform.
                    var decryptor = des.CreateDecryptor(des.Key, des.IV);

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

        // The length comes from the data itself. A negative value throws OverflowException, and a
        // value past the end fails the read check below.
        var result = new byte[BitConverter.ToInt32(ivBytes, 0)];

        // read the IV
        if (stream.Read(result, 0, result.Length) != result.Length)
            throw new SystemException("stream read failure 2");

        return result;
    }
}
