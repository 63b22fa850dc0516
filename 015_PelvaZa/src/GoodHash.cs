/*
 * Computes a 64-bit hash of a byte array, or of a string's UTF-16 little-endian bytes, seeded by
 * level. Input is consumed in 24-byte blocks, read little-endian into three 64-bit lanes a, b and
 * c, which are mixed after each block. The remaining 0 to 23 bytes and the total length are then
 * folded in, and a last mix yields c. All arithmetic wraps modulo 2^64 in C#'s default unchecked
 * context.
 */
using System;
using System.Text;

namespace PelvaZa
{
    public class GoodHash
    {
        /// <summary>
        /// Bob Jenkins' Hash
        /// </summary>
        private static void _Mix64(ref ulong a, ref ulong b, ref ulong c)
        {
            // Four rounds of subtract, subtract and xor-with-shift run over the lanes; each
            // statement uses the values the previous ones just produced, so reordering them
            // changes every hash.
            a = a - b;
            a = a - c;
            a = a ^ (c >> 43);
            b = b - c;
            b = b - a;
            b = b ^ (a << 9);
            c = c - a;
            c = c - b;
            c = c ^ (b >> 8);
            a = a - b;
            a = a - c;
            a = a ^ (c >> 38);
            b = b - c;
            b = b - a;
            b = b ^ (a << 23);
            c = c - a;
            c = c - b;
            c = c ^ (b >> 5);
            a = a - b;
            a = a - c;
            a = a ^ (c >> 35);
            b = b - c;
            b = b - a;
            b = b ^ (a << 49);
            c = c - a;
            c = c - b;
            c = c ^ (b >> 11);
            a = a - b;
            a = a - c;
            a = a ^ (c >> 12);
            b = b - c;
            b = b - a;
            b = b ^ (a << 18);
            c = c - a;
            c = c - b;
            c = c ^ (b >> 22);
        }
        /// <summary>
        /// Each char becomes two bytes, so "ab" hashes as 4 bytes; callers lowercase first when
        /// case must not matter.
        /// </summary>
        public static UInt64 Hash(string sInput, UInt64 level)
        {
            return Hash(Encoding.Unicode.GetBytes(sInput), level);
        }
        /// <summary>
        /// The seed starts lanes a and b, while c starts from a fixed constant. Example with 30
        /// bytes: the loop runs once over bytes 0-23 (iKey 24, iLength 6), then c gains 30 and case
        /// 6 falls through to case 1, adding bytes 24-29 into a. An empty array skips both loop and
        /// switch, leaving one mix of the seeds and the constant.
        /// </summary>
        public static UInt64 Hash(byte[] k, UInt64 level)
        {
            UInt64 a, b, c, iKey = 0;
            int iLength = k.Length;
            a = b = level;               
            c = 0x9e3779b97f4a7c13; 
            for (; iLength >= 24; iLength -= 24)
            {
                a += k[iKey + 0] + (((UInt64)k[iKey + 1]) << 8) + (((UInt64)k[iKey + 2]) << 16) + (((UInt64)k[iKey + 3]) << 24) + (((UInt64)k[iKey + 4]) << 32) + (((UInt64)k[iKey + 5]) << 40) + (((UInt64)k[iKey + 6]) << 48) + (((UInt64)k[iKey + 7]) << 56);
                b += k[iKey + 8] + (((UInt64)k[iKey + 9]) << 8) + (((UInt64)k[iKey + 10]) << 16) + (((UInt64)k[iKey + 11]) << 24) + (((UInt64)k[iKey + 12]) << 32) + (((UInt64)k[iKey + 13]) << 40) + (((UInt64)k[iKey + 14]) << 48) + (((UInt64)k[iKey + 15]) << 56);
                c += k[iKey + 16] + (((UInt64)k[iKey + 17]) << 8) + (((UInt64)k[iKey + 18]) << 16) + (((UInt64)k[iKey + 19]) << 24) + (((UInt64)k[iKey + 20]) << 32) + (((UInt64)k[iKey + 21]) << 40) + (((UInt64)k[iKey + 22]) << 48) + (((UInt64)k[iKey + 23]) << 56);
                _Mix64(ref a, ref b, ref c);
                iKey += 24;
            }
            // Trailing zero bytes add nothing in the switch below, so without the length {1} and
            // {1, 0} would hash alike.
            c += (UInt64)k.Length;
            // Tail bytes 16-22 go into c from bit 8 upward, leaving c's low byte to the length
            // added above.
            switch (iLength)
            {
                case 23: c += ((UInt64)k[iKey + 22]) << 56; goto case 22;
                case 22: c += ((UInt64)k[iKey + 21]) << 48; goto case 21;
                case 21: c += ((UInt64)k[iKey + 20]) << 40; goto case 20;
                case 20: c += ((UInt64)k[iKey + 19]) << 32; goto case 19;
                case 19: c += ((UInt64)k[iKey + 18]) << 24; goto case 18;
                case 18: c += ((UInt64)k[iKey + 17]) << 16; goto case 17;
                case 17: c += ((UInt64)k[iKey + 16]) << 8; goto case 16;
                case 16: b += ((UInt64)k[iKey + 15]) << 56; goto case 15;
                case 15: b += ((UInt64)k[iKey + 14]) << 48; goto case 14;
                case 14: b += ((UInt64)k[iKey + 13]) << 40; goto case 13;
                case 13: b += ((UInt64)k[iKey + 12]) << 32; goto case 12;
                case 12: b += ((UInt64)k[iKey + 11]) << 24; goto case 11;
                case 11: b += ((UInt64)k[iKey + 10]) << 16; goto case 10;
                case 10: b += ((UInt64)k[iKey + 9]) << 8; goto case 9;
                case 9: b += k[iKey + 8]; goto case 8;
                case 8: a += ((UInt64)k[iKey + 7]) << 56; goto case 7;
                case 7: a += ((UInt64)k[iKey + 6]) << 48; goto case 6;
                case 6: a += ((UInt64)k[iKey + 5]) << 40; goto case 5;
                case 5: a += ((UInt64)k[iKey + 4]) << 32; goto case 4;
                case 4: a += ((UInt64)k[iKey + 3]) << 24; goto case 3;
                case 3: a += ((UInt64)k[iKey + 2]) << 16; goto case 2;
                case 2: a += ((UInt64)k[iKey + 1]) << 8; goto case 1;
                case 1: a += k[iKey + 0]; break;
            }
            _Mix64(ref a, ref b, ref c);
            return c;
        }
    }
}
