/*
 * Records use of a set of downloaded images through ImageUsageTracking.TouchImages on a background
 * thread that starts in the constructor. Dispose waits up to 15 seconds for that thread to finish.
 */
using Braretro.Cmd.Images.Resolver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Images
{
    public class ImageUsageManager : IDisposable
    {
        private Thread _worker;
        private IEnumerable<DownloadedImage> _images;

        public ImageUsageManager(IEnumerable<DownloadedImage> images)
        {
            _images = images;

            _worker = new Thread(_WorkerThread);
            _worker.IsBackground = true;
            _worker.Start();
        }

        public ImageUsageManager(RunnableImageSet images)
            : this(images.ImagesFlattened.Union(new DownloadedImages[] { images.Xvm }))
        {

        }

        public void Dispose()
        {
            // Join returns false after 15000 ms if tracking is still running, so Dispose never
            // blocks longer than that. Because the thread is a background thread, it cannot keep
            // the process alive either.
            _worker.Join(15000);
        }

        private void _WorkerThread()
        {
            ImageUsageTracking.TouchImages(_images);
        }
    }
}
