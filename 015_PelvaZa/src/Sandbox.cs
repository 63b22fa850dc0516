/*
 * Holds a sandbox path; Hash returns its case-insensitive 64-bit hash reinterpreted as a signed
 * long.
 */
using System;
using System.IO;

namespace PelvaZa
{
    public class Sandbox
    {
        public Sandbox(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public long Hash()
        {
            return (long)GoodHash.Hash(Path.ToLowerInvariant(), 0);
        }
    }
}
