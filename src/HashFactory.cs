/*
 * Returns a SHA-256 hasher: the managed implementation on Windows XP and the CryptoServiceProvider
 * one elsewhere.
 */
using System;
using System.Security.Cryptography;

public static class HashFactory
{
    public static SHA256 CreateSha256()
    {
        return !IsWindowsXp ? new SHA256CryptoServiceProvider() : new SHA256Managed();
    }

    private static bool IsWindowsXp
    {
        get
        {
            PlatformID platform = Environment.OSVersion.Platform;
            // Only NT 5.1 counts; NT 5.2 takes the CryptoServiceProvider path.
            if (platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5)
            {
                return Environment.OSVersion.Version.Minor == 1;
            }

            return false;
        }
    }
}
