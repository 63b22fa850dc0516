namespace Braretro.Cmd
{
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Provides methods to convert the various base62 methods. 
/// </summary>
/// <remarks>
/// Base62 means the value's are encode with the following numbers and letters.
/// Where 0 = 0 and z = 61.
/// This means that 0 = 0, 10 = A and 61 = z
/// Nice if you need value encoding with the following properties.
/// 1) Shortest possible string output.
/// 2) No special symbols.
/// 3) URL friendly.
/// 
/// For example you want to encode a filename inside a URL, just use Base62 string encoding.
/// like this
///    byte[] myFilenameByteArray = encoding.GetBytes("hello world.txt");
///    string encodedFilename = Base62.EncodeToString(myFilenameByteArray);
/// and later when the visitor which to retrieve the file through the URL you use
///    byte[] filenameBytes = Base62.DecodeFromString(encodedFilename);
///    string originalFilename = encoding.GetString(filenameBytes);
///  
/// </remarks>
public static class Base62
{
    /// <summary>
    /// Contains the character's, the index of the character represents the value.
    /// </summary>
    private const string characterSet = @"0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    /// <summary>
    /// Encodes the value (of a 0 to 61) to a sequence of (a-zA-Z0-9) values.
    /// </summary>
    public static string EncodeToString(byte[] value)
    {
        byte[] encoded = Encode(value);
        var sb = new StringBuilder();
        foreach (var current in encoded)
        {
            // Each digit is below 62 here, so it always indexes inside the character set.
            sb.Append(characterSet[current]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decodes the value which was encoded with <see cref="Encode(byte[])"/>.
    /// </summary>
    public static byte[] DecodeFromString(string value)
    {
        var encoded = new byte[value.Length];
        for (int i = 0; i < encoded.Length; i++)
        {
            // A character outside the set gives IndexOf -1, which casts to byte 255.
            encoded[i] = (byte)characterSet.IndexOf(value[i]);
        }
        return Decode(encoded);
    }

    /// <summary>
    /// Encodes the value (of a 0 to 61) to a sequence of (a-zA-Z0-9) values.
    /// </summary>
    public static byte[] Encode(byte[] value)
    {
        return BaseConvert(value, 256, 62);
    }

    /// <summary>
    /// Decodes the value which was encoded with <see cref="Encode(byte[])"/>.
    /// </summary>
    public static byte[] Decode(byte[] value)
    {
        return BaseConvert(value, 62, 256);
    }

    /// <summary>
    /// Base62 conversion method for all additions and substractions.
    /// </summary>
    private static byte[] BaseConvert(byte[] source, int sourceBase, int targetBase)
    {
        List<int> result = new List<int>();
        // An empty input gives an empty result, and leading zero digits in the input are kept
        // as the same number of leading zero digits in the output.
        int leadingZeros = 0;
        while (leadingZeros < source.Length && source[leadingZeros] == 0)
        {
            leadingZeros++;
        }
        var trimmed = new byte[source.Length - leadingZeros];
        Array.Copy(source, leadingZeros, trimmed, 0, trimmed.Length);
        source = trimmed;
        while (source.Length > 0)
        {
            var quotient = new List<byte>();
            int remainder = 0;
            for (int i = 0; i != source.Length; i++)
            {
                // Long division of the whole digit array by targetBase, carrying the remainder
                // forward; each pass yields the next least significant output digit.
                int accumulator = source[i] + remainder * sourceBase;
                // Example with base 256 to 62: source {1, 0} is 256, giving quotient 4 and
                // remainder 8, so the output is {4, 8}, or "48".
                byte digit = (byte)((accumulator - (accumulator % targetBase)) / targetBase);
                remainder = accumulator % targetBase;
                // Leading zero digits of the quotient are dropped, so the loop ends once the
                // quotient is empty.
                if (quotient.Count > 0 || digit != 0)
                {
                    quotient.Add(digit);
                }
            }
            // Remainders come out least significant first, so each is inserted at the front.
            result.Insert(0, remainder);
            source = quotient.ToArray();
        }
        result.InsertRange(0, new int[leadingZeros]);

        var answer = new byte[result.Count];
        for (int i = 0; i < result.Count; i++)
        {
            answer[i] = (byte)result[i];
        }
        return answer;
    }
}
}
