/*
 * Computes an MD5 digest of a file or stream, reading 4096 bytes at a time, and reports through
 * fIsPE whether PE.IsPE recognised the stream as a PE image. The path overload opens the file for
 * reading with read-write sharing, hashes it through the stream overload, and disposes it
 * afterwards.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Braretro.Common.Utility;
using PelvaZa.Core.Images.PE;

namespace PelvaZa.Config.Config
{
    public class FileHash
    {
        public byte[] ComputeHash(String filePath, out bool fIsPE)
        {
            using (LongFileStream fileStream = LongFile.Open(filePath, FileMode.Open, FileAccess.Read,
                             FileShare.ReadWrite))
            {
                return ComputeHash(fileStream, out fIsPE);
            }
        }

        public byte[] ComputeHash(Stream fileStream, out bool fIsPE)
        {
            fIsPE = PE.IsPE(fileStream);

            MD5 md5 = MD5.Create();
            // Initialize our hash
            md5.Initialize();
            Int32 iHashBlock = 4096;
            // Grab the file (input stream) and transform it (ComputeHash result)
            Byte[] buffer = new Byte[iHashBlock];
            BinaryReader binReader = new BinaryReader(fileStream);
            int bytesRead = 0;
            long totalLength = 0;
            while (true)
            {
                bytesRead = binReader.Read(buffer, 0, iHashBlock);
                totalLength += bytesRead;
                // The last block is held back for TransformFinalBlock. For a 5000-byte stream, the
                // first read of 4096 bytes is transformed here. The second read of 904 bytes
                // brings the total to 5000 and breaks, and those 904 bytes go to the final call.
                // An empty stream breaks at once, giving the MD5 of empty input.
                if (totalLength >= fileStream.Length)
                {
                    break;
                }
                md5.TransformBlock(buffer, 0, bytesRead, null, 0);
            }
            md5.TransformFinalBlock(buffer, 0, bytesRead);
            return md5.Hash;

        }
    }
}
