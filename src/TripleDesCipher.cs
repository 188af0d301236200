/*
 * Encrypts and decrypts strings with Triple DES using a static key and IV. SetKey and SetIv must
 * both be called before Encrypt or Decrypt. Otherwise those methods throw
 * InvalidOperationException. Ciphertext moves as Base64 text and plaintext as UTF-8.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]> _getKey;
    private static Func<byte[]> _getIv;

    internal static void SetKey(byte[] key)
    {
        // The delegate returns the array given here; calling SetKey again replaces it for later
        // calls.
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    internal static string Encrypt(string text)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(_getKey(), _getIv()))
        {
            byte[] input = Encoding.UTF8.GetBytes(text);
            // TransformFinalBlock processes the whole input in one call, so empty text still gives
            // a block of output.
            byte[] output = encryptor.TransformFinalBlock(input, 0, input.Length);
            return Convert.ToBase64String(output);
        }
    }

    internal static string Decrypt(string text)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(_getKey(), _getIv()))
        {
            // Text that is not valid Base64 throws FormatException before any decryption.
            byte[] input = Convert.FromBase64String(text);
            byte[] output = decryptor.TransformFinalBlock(input, 0, input.Length);
            return Encoding.UTF8.GetString(output);
        }
    }

    private static void EnsureInitialized()
    {
        // Both delegates are checked, so setting only the key still fails.
        if (_getKey == null || _getIv == null)
        {
            throw new InvalidOperationException(StringPool.GetString(32782));
        }
    }
}
