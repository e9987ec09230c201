/*
 * Builds a table from characters to their position in a string from StringConstantTable, then
 * turns text into bytes by looking characters up in it and throwing ArgumentException for any
 * character not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
    static readonly Dictionary<char, byte> charValues;
    static HexDecoder()
    {
        // Each character maps to its index, so the string's order sets the byte values, and a
        // repeated character would make ToDictionary throw.
        charValues = ((IEnumerable<char>)StringConstantTable.ywn(26420)).Select((char ch, int index) => new CharByteEntry<char, byte>(ch, (byte)index)).ToDictionary(entry => entry.Char, entry => entry.Value);
    }
    public static byte[] DecodeHex(string text)
    {
        if (text == null)
        {
            return null;
        }
        byte[] result = new byte[text.Length];
        for (int index = 0; index < result.Length; index += 2)
        {
            result[index] = DecodeChar(text[index]);
        }
        return result;
    }
    static byte DecodeChar(char ch)
    {
        // Lookup uses the upper-case form, so lower-case input matches upper-case table entries.
        if (!charValues.TryGetValue(char.ToUpper(ch), out byte value))
        {
            string message = $"Invalid character: {ch}";
            throw new ArgumentException(message, StringConstantTable.ywn(26507));
        }
        return value;
    }
}
