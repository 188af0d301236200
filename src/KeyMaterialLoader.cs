/*
 * Reads key and IV text from StringPool and gives it to two ciphers: TripleDesCipher gets each
 * character cast to a byte, while XmlByteSerializer gets Base64-decoded bytes.
 */
using System;
using System.Linq;

internal static class KeyMaterialLoader
{
    internal static void LoadKey()
    {
        string keyText = StringPool.GetString(32885);
        // The byte cast keeps only each character's low 8 bits.
        TripleDesCipher.SetKey(keyText.Select(c => (byte)c).ToArray());
        XmlByteSerializer.SetKey(Convert.FromBase64String(StringPool.GetString(32798)));
    }

    internal static void LoadIv()
    {
        string ivText = StringPool.GetString(32971);
        TripleDesCipher.SetIv(ivText.Select(c => (byte)c).ToArray());
        XmlByteSerializer.SetIv(Convert.FromBase64String(StringPool.GetString(32980)));
    }
}
