using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A key is "&lt;licence name&gt;-&lt;signature&gt;": the licence name is 6 or 10 characters, and
/// the signature is ComputeSignature of the name with the current licence parameters.
/// </summary>
internal partial class FileLicenseProvider
{
    private const int SignatureLength = 16;

    private static byte[] GetKeyBytes(string description, int level) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(description)).Take(level).ToArray();

    private string Sign(CacheSettings settings, byte[] key, byte[] data, int length)
    {
        using var hmac = new HMACSHA256(key);
        var signature = hmac.ComputeHash(data);
        return new string(signature.Take(length).Select(b => _charLetters[b % _charLetters.Length]).ToArray());
    }

    protected virtual LicenseInfo2 ValidateKey(string key, LicenseUsageMode mode, bool resolve, ref string resolvedKey)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var normalizedKey = key.Trim().ToUpperInvariant();
        if (resolve)
        {
            resolvedKey = normalizedKey;
        }

        var separator = normalizedKey.LastIndexOf('-');
        if (separator != 6 && separator != 10)
        {
            return null;
        }

        var licenseName = normalizedKey[..separator];
        string signature;
        try
        {
            signature = ComputeSignature(_currentSession, licenseName, SignatureLength);
        }
        catch (Exception exception) when (exception is ArgumentNullException or InvalidOperationException)
        {
            LogMessage(LicenseMessages.ReadFailedTitle, exception.Message);
            return null;
        }

        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(normalizedKey[(separator + 1)..]))
            ? new LicenseInfo2(normalizedKey, 1, licenseName)
            : null;
    }

    protected virtual LicenseInfo2 ValidateKey(string key, LicenseContext context, Type type)
    {
        string resolvedKey = null;
        return ValidateKey(key, context.UsageMode, false, ref resolvedKey);
    }
}
