using System.Security.Cryptography;
using System;

/// <summary>
/// Any version other than 2 uses DES, so an unknown version never fails here.
/// </summary>
public static class CipherDispatcher
{
    public static string Encrypt(string toEncrypt, string key, int _version)
    {
        // Version 1 has no cipher of its own in this source; it is read and written as the DES one.
        if (1 == _version)
            return DesCipher.Encrypt(toEncrypt, key);

        if (2 == _version)
            return RijndaelCipher.Encrypt(toEncrypt, key);

        return DesCipher.Encrypt(toEncrypt, key);
    }

    public static string Decrypt(string toDecrypt, string key, int _version)
    {
        // Only a CryptographicException, such as a wrong key or bad padding, becomes null; Base64
        // format errors and IV read failures still reach the caller.
        try
        {
            if (1 == _version)
                return DesCipher.Decrypt(toDecrypt, key);

            if (2 == _version)
                return RijndaelCipher.Decrypt(toDecrypt, key);

            return DesCipher.Decrypt(toDecrypt, key);

        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (Exception)
        {
            // Rethrow and preserve stack trace
            throw;
        }
    }
}
