using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Vygeneruje uložený hash použitého licenčního klíče
/// </summary>
public static class LicenseKeyHashGenerator
{
    /// <summary>
    /// Vypočte hash z navrženého klíče (pouze klíče - bez serveru a verze)
    /// </summary>
    public static string GenerateHash(string licenseKey)
    {
        // Only the key text is hashed, as UTF-8 bytes; the same key always gives the same 16-byte
        // MD5 digest.
        var hash = HashAlgorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(licenseKey));
        
        // A 16-byte digest encodes to a 24-character Base64 string, including padding.
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Jakým algoritmem se klíč hashuje
    /// </summary>
    private static readonly MD5 HashAlgorithm = MD5.Create();
}
