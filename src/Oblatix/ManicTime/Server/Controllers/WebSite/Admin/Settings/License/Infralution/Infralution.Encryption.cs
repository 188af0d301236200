/*
 * Turns a text key into bytes by looking up each character in a fixed digit-and-letter table, one
 * byte per character. It throws on any character outside the table instead of skipping it. It also
 * declares a plain exception type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Oblatix.ManicTime.Server;

#nullable enable
internal static class Base32Decoder
{
    /// <summary>
    /// Each character maps to its position in the 36-character string, so '0' is 0, 'A' is 10 and
    /// 'Z' is 35.
    /// </summary>
    private static readonly Dictionary<char, byte> CharValues = Enumerable.ToDictionary<CharByteEntry<char, byte>, char, byte>(Enumerable.Select<char, CharByteEntry<char, byte>>("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ", (char character, int index) => new CharByteEntry<char, byte>(character, (byte)index)), ((CharByteEntry<char, byte> entry) => entry.Char), ((CharByteEntry<char, byte> entry) => entry.Value));

    /// <summary>
    /// Null gives null and an empty string gives an empty array. No bits are packed, so "a1Z"
    /// decodes to 10, 1, 35.
    /// </summary>
    public static byte[]? Decode(string? input)
    {
        if (input == null)
        {
            return null;
        }
        byte[] result = new byte[input.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = Base32Decoder.DecodeChar(input[i]);
        }
        return result;
    }

    private static byte DecodeChar(char character)
    {
        byte value;
        // Upper-casing first lets lower-case input match the upper-case table.
        if (!Base32Decoder.CharValues.TryGetValue(char.ToUpper(character), out value))
        {
            throw new ArgumentException($"parameter '{character}", "input");
        }
        return value;
    }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    /// <summary>
    /// Adds no state beyond a message and an optional inner exception.
    /// </summary>
    public class SHA1EncryptionNotSupportedException : Exception
    {
        public SHA1EncryptionNotSupportedException()
        {
        }

        public SHA1EncryptionNotSupportedException(string message)
            : base(message)
        {
        }

        public SHA1EncryptionNotSupportedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
