/*
 * Turns text into a byte array by looking its characters up in a table built once, where each
 * table character's byte value is its position in the sequence; lookups are upper-cased first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CharCodeDecoder
{
    private static readonly Dictionary<char, byte> CharValues;

    static CharCodeDecoder()
    {
        // The position is cast to byte, so positions above 255 wrap, and a repeated character
        // makes ToDictionary throw during type initialization.
        CharValues = ((IEnumerable<char>)StringTable.vuj(32232))
            .Select((character, index) => new ag<char, byte>(character, (byte)index))
            .ToDictionary(pair => pair.Char, pair => pair.Value);
    }

    public static byte[] ToBytes(string text)
    {
        if (text == null)
        {
            return null;
        }
        var bytes = new byte[text.Length];
        for (var index = StateValues.vup(0); index < bytes.Length; index = index + StateValues.vup(2))
        {
            bytes[index] = DecodeChar(text[index]);
        }
        return bytes;
    }

    private static byte DecodeChar(char character)
    {
        byte value;
        // Only the upper-cased form is looked up, so a lowercase character matches only if its
        // uppercase form is in the table.
        if (!CharValues.TryGetValue(char.ToUpper(character), out value))
        {
            throw new ArgumentException($"{StringTable.vuj(32137)}{character}", StringTable.vuj(32173));
        }
        return value;
    }
}
