/*
 * Holds one captured window image with its process, window, session and stream identifiers, and
 * derives two value keys from it. ScreenshotHostKey groups shots by process, window and fullscreen
 * state. ScreenshotNetworkKey groups them by session and stream. Both keys compare by value, so a
 * newer shot with an equal key matches the older one in a dictionary or set.
 */
using System;
using System.Drawing;


namespace Braretro.Cmd.WebStream
{
    internal class Screenshot
    {
        public Bitmap bmp;
        public uint pid;
        public uint windowid;
        public string filename;
        public DateTime timestamp;

        public Guid sessionId;
        public Guid streamId;

        // Approx position of the window on screen
        public int screenWidth;
        public int screenHeight;
        public int windowX;
        public int windowY;

        /// <summary>
        /// True only when the bitmap matches the screen size exactly; for example, a 1920x1080
        /// bitmap on a 1920x1080 screen. It reads bmp, so it throws if bmp is null.
        /// </summary>
        public bool fullscreen { get { return ((bmp.Width == screenWidth) && (bmp.Height == screenHeight)); } }

        public ScreenshotHostKey hostKey
        {
            get
            {
                // Builds a new key object on each call; value equality, not reference identity,
                // makes two calls match.
                return new ScreenshotHostKey() { pid = this.pid, windowid = this.windowid, fullscreen = this.fullscreen };
            }
        }

        public ScreenshotNetworkKey networkKey
        {
            get
            {
                return new ScreenshotNetworkKey() { sessionId = this.sessionId, streamId = this.streamId };
            }
        }
    }

    // Used to overwrite screenshots in the host
    internal sealed class ScreenshotHostKey
    {
        public UInt32 pid { get; set; }

        public UInt32 windowid { get; set; }

        public bool fullscreen { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ScreenshotHostKey;
            if (other == null)
                return false;

            return ((this.pid == other.pid) && (this.windowid == other.windowid)
                    && (this.fullscreen == other.fullscreen));
        }

        public override int GetHashCode()
        {
            // XOR of the three field hashes, so equal keys always give equal hashes, as Equals
            // requires.
            return pid.GetHashCode() ^ windowid.GetHashCode() ^ fullscreen.GetHashCode();
        }
    }

    // Used to overwrite screenshots in the network buffer
    internal sealed class ScreenshotNetworkKey
    {
        public Guid sessionId { get; set; }

        public Guid streamId { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ScreenshotNetworkKey;
            if (other == null)
                return false;

            return ((this.sessionId == other.sessionId) && (this.streamId == other.streamId));
        }

        public override int GetHashCode()
        {
            // Same XOR scheme; swapping the two field values does not change the result.
            var hash = 0;
            hash ^= (streamId).GetHashCode();
            hash ^= (sessionId).GetHashCode();
            return hash;
        }
    }
}
