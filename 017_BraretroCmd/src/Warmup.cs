/*
 * Runs a throwaway protobuf-net serialization of an empty SandboxProcesses and builds a
 * ConfigStreamerBinary on a background thread, discarding both, so that their first-use setup
 * happens off the caller's thread.
 */
using System.IO;
using System.Threading;
using PelvaZa;
using PelvaZa.Config;
using System.Diagnostics;
using Braretro.Common.Logging;

namespace Braretro.Cmd
{
    public class Warmup
    {
        public static bool WarmedUp = false;

        public static void WarmUpAsync()
        {
            if (WarmedUp)
                return;

            Thread warmingThread = new Thread(new Warmup()._Warmup);
            warmingThread.IsBackground = true;
            warmingThread.Start();

            // Set right after Start rather than when the work finishes, so true only means that
            // warming has begun.
            WarmedUp = true;
        }

        private void _Warmup()
        {
            try
            {
                var sw = new Stopwatch();
                sw.Start();

                var sbp = new SandboxProcesses();
                using (var ms = new MemoryStream())
                {
                    ProtoBuf.Serializer.Serialize(ms, sbp);
                }

                var stopwatch = new ConfigStreamerBinary(new Configuration());
            }
            catch
            {

            }

        }
    }
}
