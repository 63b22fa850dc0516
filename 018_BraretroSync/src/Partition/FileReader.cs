/*
 * Fills a region of the buffer by calling FileStream.Read repeatedly until the requested count
 * arrives or the file ends. It returns the number of bytes read, or -1 when the file ends before
 * any byte is read.
 */
using System.IO;

namespace Braretro.Sync.Partition
{
    public static class FileReader
    {
        public static int ReadIntoBuffer(FileStream fileStream, byte[] buffer, int offset, int numBytesToRead)
        {
            int numBytesRead = 0;

            // A request of zero or fewer bytes returns 0 without reading.
            while (numBytesToRead > 0)
            {
                int bytesRead = fileStream.Read(buffer, offset + numBytesRead, numBytesToRead);
                if (bytesRead == 0)
                {
                    if (numBytesRead != 0)
                        break;
                    else
                        return -1;
                }
                numBytesToRead -= bytesRead;
                numBytesRead += bytesRead;
            }
            return numBytesRead;
        }
    }
}
