// Stand-in for the build's hidden string table. It holds none of the hidden strings: each id gets
// a value made from the id itself, sized to what its caller takes.
using System.Security.Cryptography;
using System.Text;

internal static class StringPool
{
    public static string GetString(int id)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("StringPool." + id));
        return id switch
        {
            32885 => Convert.ToHexString(bytes)[..24],
            32971 => Convert.ToHexString(bytes)[..8],
            32798 => Convert.ToBase64String(bytes),
            32980 => Convert.ToBase64String(bytes[..16]),
            _ => Convert.ToHexString(bytes)
        };
    }
}
