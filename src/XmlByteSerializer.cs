/*
 * Serializes an XML element without formatting, gzips the UTF-8 text and encrypts it with AES-CBC;
 * Decompress reverses those steps. SetKey and SetIv fill static state shared by both directions,
 * and CreateAes throws until both have been set. The bytes only round-trip with the same key and
 * IV.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Turns an XML element into GZip-compressed, AES-encrypted bytes and back.
/// </summary>
internal static class XmlByteSerializer
{
    private static byte[]? _key;
    private static byte[]? _iv;

    internal static void SetKey(byte[] key) => _key = key;

    internal static void SetIv(byte[] iv) => _iv = iv;

    internal static byte[] Compress(XElement element)
    {
        using var compressed = new MemoryStream();
        // The gzip stream is disposed before the buffer is read, so its final block is flushed.
        using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal))
        {
            gzip.Write(Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting)));
        }
        using var aes = CreateAes();
        // The IV passed is the one set through SetIv, and it is not stored with the output.
        return aes.EncryptCbc(compressed.ToArray(), aes.IV);
    }

    internal static XElement? Decompress(byte[] data)
    {
        using var aes = CreateAes();
        // A wrong key or IV usually makes DecryptCbc throw on bad padding before any decompression
        // happens.
        using var gzip = new GZipStream(new MemoryStream(aes.DecryptCbc(data, aes.IV)), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        return XElement.Parse(reader.ReadToEnd());
    }

    private static Aes CreateAes()
    {
        if (_key == null || _iv == null)
        {
            throw new InvalidOperationException(StringPool.GetString(32782));
        }
        var aes = Aes.Create();
        aes.Key = _key;
        aes.IV = _iv;
        return aes;
    }
}
