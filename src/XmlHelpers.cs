using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.Logging;

internal enum CacheMode
{
    Base64,
    Hex
}

/// <summary>
/// File, encoding and logging helpers of the licence file provider.
/// </summary>
internal static class XmlHelpers
{
    public static bool HandleErrors { get; set; } = true;

    /// <summary>
    /// The number, below 1000, that the first three characters of a licence name for this name carry.
    /// </summary>
    public static string GetKeyPrefix(string machineName)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineName.Trim().ToUpperInvariant()));
        return (BitConverter.ToUInt16(hash, 0) % 1000).ToString();
    }

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The first line of the resource "&lt;type&gt;.lic" embedded in the assembly, if there is one.
    /// </summary>
    public static string GetSavedLicenseKey(Assembly assembly, Type type)
    {
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(type.FullName + ".lic", StringComparison.Ordinal));
        if (resourceName == null)
        {
            return null;
        }
        using var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)!);
        return reader.ReadLine();
    }

    public static string EncodeBytes(byte[] bytes, CacheMode mode) =>
        mode == CacheMode.Hex ? Convert.ToHexString(bytes) : Convert.ToBase64String(bytes);

    public static byte[] DecodeString(string text, CacheMode mode) =>
        mode == CacheMode.Hex ? Convert.FromHexString(text) : Convert.FromBase64String(text);

    /// <summary>
    /// The length rounded up to whole 8-byte cipher blocks.
    /// </summary>
    public static int GetByteLength(int n) => (n + 7) / 8 * 8;

    /// <summary>
    /// Masks key material held in memory with a stream derived from the provider's bytes.
    /// </summary>
    public static byte[] Protect(byte[] keyProvider, byte[] data)
    {
        var mask = SHA256.HashData(keyProvider);
        return data.Select((b, i) => (byte)(b ^ mask[i % mask.Length])).ToArray();
    }

    public static string GetLicenseDirectory(LicenseContext context, Type licensedType) =>
        Path.Combine(AppContext.BaseDirectory, "Licenses");

    public static void WriteLog(string title, string message) => ApplicationLog.WriteInfo(title + ": " + message);
}

/// <summary>
/// The licence parameters: read by Load from an XML file of that name in the licence folder
/// (attributes Title, Description, Level). Without it there is no description, and no key can be
/// checked, so every key is refused.
/// </summary>
internal class CacheSettings
{
    public string Title2 { get; private set; } = LicenseMessages.DefaultLogTitle;

    public string? Description2 { get; private set; }

    public int Level2 { get; private set; } = 7;

    public byte[] KeyProvider2 { get; } = RandomNumberGenerator.GetBytes(16);

    public byte[]? Key2 { get; set; }

    public byte[]? Iv2 { get; set; }

    public void Load(string code)
    {
        var path = Path.Combine(XmlHelpers.GetLicenseDirectory(null, null), code);
        if (!File.Exists(path))
        {
            return;
        }
        var parameters = System.Xml.Linq.XElement.Load(path);
        Title2 = (string?)parameters.Attribute("Title") ?? Title2;
        Description2 = (string?)parameters.Attribute("Description");
        Level2 = (int?)parameters.Attribute("Level") ?? Level2;
    }
}
