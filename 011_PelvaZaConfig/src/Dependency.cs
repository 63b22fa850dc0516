/*
 * Holds a named dependency with its SHA-256 hash as 32 raw bytes and a flag saying whether it is
 * baked in. Every way of building one runs through the private constructor, which rejects any hash
 * that is not 32 bytes long. StringToByteArray turns hex text into bytes, and HashHex turns the
 * bytes back into hex.
 */
using System;
using System.Text;

namespace PelvaZa.Config
{
    public class Dependency
    {
        private const int HashLengthSha256 = 256;
        private const int HashLengthBytes = 32;

        private readonly string _identifier;
        private readonly byte[] _hash;

        private readonly bool _bakedIn;

        /// <summary>
        /// The public constructor always sets BakedIn to false, as NeedToResolve does; ForInfoOnly
        /// sets it to true.
        /// </summary>
        public Dependency(string identifier, string hashAsHex) : this(identifier, StringToByteArray(hashAsHex), false)
        {
        }

        private Dependency(string identifier, byte[] hash, bool bakedIn)
        {
            // A 64-character hex string decodes to 32 bytes and passes; 62 characters give 31
            // bytes and throw ArgumentException.
            if (hash.Length != HashLengthBytes)
            {
                throw new ArgumentException("Hash is not a sha256. Expected byte array length " + HashLengthBytes + " actual length " + hash.Length);
            }

            _identifier = identifier;
            _hash = hash;
            _bakedIn = bakedIn;
        }

        internal static Dependency Create(string identifier, string hashAsHex, bool bakedIn)
        {
            return new Dependency(identifier, StringToByteArray(hashAsHex), bakedIn);
        }

        internal static Dependency Create(string identifier, byte[] hash, bool bakedIn)
        {
            return new Dependency(identifier, hash, bakedIn);
        }

        public static Dependency NeedToResolve(string identifier, string hashAsHex)
        {
            return Dependency.Create(identifier, hashAsHex, false);
        }

        public static Dependency ForInfoOnly(string identifier, string hashAsHex)
        {
            return Dependency.Create(identifier, hashAsHex, true);
        }

        public string Identifier => _identifier;
        public byte[] Hash => _hash;

        public bool BakedIn => _bakedIn;

        public string HashHex
        {
            get
            {
                // Two lowercase hex digits per byte, so byte 0x0A becomes "0a" and a 32-byte hash
                // becomes 64 characters.
                StringBuilder builder = new StringBuilder(_hash.Length * 2);
                foreach (byte b in _hash)
                {
                    builder.AppendFormat("{0:x2}", b);
                }
                return builder.ToString();
            }
        }
        public override string ToString()
        {
            return string.Format("Identifier: {0}, HashHex: {1}, BakedIn: {2}", Identifier, HashHex, BakedIn);
        }

        internal static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            // Reads the text two characters at a time as base 16, in upper or lower case, so
            // "0A1b" yields the bytes 0x0A and 0x1B.
            for (int i = 0; i < NumberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }
    }
}
