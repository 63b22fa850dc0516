/*
 * Counts the processes that share one drive mount on this machine, mounting on the first and
 * unmounting on the last. A named mutex guards a named 8 KB memory-mapped buffer. Its first two
 * bytes hold the instance count, followed by one engine-id byte, a four-byte data length and the
 * engine data. The constructor starts a background task that creates or opens the buffer,
 * increments the count and, when it reaches 1, fetches cloud storage tokens and mounts.
 * WaitForMount blocks on that task, then polls for the mounted directories. Unmount waits on the
 * same task, decrements the count and, at zero, reads the stored engine info back to unmount.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Output;
using static Braretro.Common.Logging.LogManager;

namespace Braretro.Cmd.BraretroDrive
{
    /// <summary>
    /// Pairs the engine that performed the mount with its opaque engine data; this is stored in the
    /// shared buffer so whichever process brings the count to zero can unmount what another process
    /// mounted.
    /// </summary>
    internal sealed class BraretroDriveInfo
    {
        public BraretroDriveEngineId EngineId { get; set; }
        public Byte[] EngineData { get; set; }
    }

    public class BraretroDriveEngine
    {
        /// <summary>
        /// Background initialisation task; it stays null when the engine was built without a user
        /// name or ticket, which makes WaitForMount skip straight to polling an empty list and
        /// Unmount return at once.
        /// </summary>
        private readonly Task init;
        /// <summary>
        /// Serialises Unmount calls within this process; the named mutex covers other processes.
        /// </summary>
        private readonly object lck = new object();
        /// <summary>
        /// Named mutex shared by every process using this class; it is held while the count or the
        /// engine info is read or written.
        /// </summary>
        private Mutex sharedMemoryGuard;
        private MemoryMappedFile mappedFile;
        /// <summary>
        /// Directories reported by the mount; only the process that performs the mount fills this,
        /// so in other processes WaitForMount has nothing to poll.
        /// </summary>
        private IEnumerable<string> mountedDirectories = Enumerable.Empty<string>();
        private readonly LineOutput lineOutput;
        /// <summary>
        /// Set once Unmount has run, so later calls do not decrement the shared count a second
        /// time.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Builds a working engine only when the drive setting is on and credentials exist;
        /// otherwise it passes nulls, which yields an engine that never touches shared memory.
        /// </summary>
        public static BraretroDriveEngine Create(Credential creds, LineOutput lineOut)
        {
            if(Settings.Current.EnableBraretroDrive && creds != null)
            {
                return new BraretroDriveEngine(creds.Username, creds.Ticket, lineOut);
            }
            return new BraretroDriveEngine(null, null, lineOut);
        }

        private BraretroDriveEngine(string userName, string braretroTicket, LineOutput lineOutput)
        {
            this.lineOutput = lineOutput;
            if (String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(braretroTicket))
                return;

            init = Task.Factory.StartNew(() =>
            {
                bool owned;
                // If this call creates the mutex, owned is true and this thread already holds it;
                // otherwise it waits for the mutex below.
                sharedMemoryGuard = new Mutex(true, "BraretroDrive_ShrMemMtx", out owned);
                try
                {
                    // The creator of the mutex creates the buffer and zeroes its first 10 bytes,
                    // covering the count (bytes 0–1), the engine id (byte 2) and the length (bytes
                    // 3–6).
                    if (owned)
                    {
                        mappedFile = MemoryMappedFile.CreateNew("BraretroDrive_ShrMemBuffer", 8 * 1024);
                        using (MemoryMappedViewStream mappedStream = mappedFile.CreateViewStream())
                        {
                            Byte[] buffer = new byte[10];
                            mappedStream.Write(buffer, 0, buffer.Length);
                        }
                    }
                    else
                    {
                        // Another process created the buffer; waiting here ensures that process
                        // has finished initialising it before it is opened.
                        sharedMemoryGuard.WaitOne();
                        mappedFile = MemoryMappedFile.OpenExisting("BraretroDrive_ShrMemBuffer");
                    }
                    // Only the instance that moves the count from 0 to 1 mounts; for example, a
                    // second process reads 1, writes 2 and skips mounting.
                    int count = IncrementBraretroCmdInstanceCount();
                    if (count == 1)
                    {
                        MountBraretroDrive(userName, braretroTicket);
                    }
                }
                finally
                {
                    // Released on every path, including when opening the buffer throws, so other
                    // processes are not left blocked.
                    sharedMemoryGuard.ReleaseMutex();
                }
            });
        }

        /// <summary>
        /// Returns failure if a mounted directory is still missing when the time budget runs out,
        /// and success otherwise.
        /// </summary>
        public Return WaitForMount(TimeSpan maxWait)
        {
            // The stopwatch starts before waiting on the init task and is shared by all
            // directories, so maxWait is one total budget: with 5 s and a first directory
            // appearing after 4 s, the next directory has about 1 s left.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var maxWaitInMilli = maxWait.TotalMilliseconds;
            // Task.Wait rethrows any exception from initialisation wrapped in an
            // AggregateException.
            if(init != null)
                init.Wait();
            foreach (var x in mountedDirectories)
            {
                // Polls every 50 ms; the first directory still absent at the deadline ends the
                // method with a failure.
                while (!Directory.Exists(x) && stopwatch.ElapsedMilliseconds < maxWaitInMilli)
                {
                    Thread.Sleep(50);
                }
                if (!Directory.Exists(x))
                {
                    LogManager.Current.Trace(TraceLevel.Error, "Failed to find Braretro Drive directory {0} after timeout {1}", x, maxWait);
                    var failedMessage = String.Format(Resources.BraretroDrive_Timeout, x);
                    return Return.Failed(failedMessage);
                }
            }
            Current.Trace(TraceLevel.Verbose, "Waited {0}ms for Braretro Drive", stopwatch.ElapsedMilliseconds);
            return Return.Success();
        }

        /// <summary>
        /// Fetches cloud storage tokens using the ticket, mounts through the cloud engine or the
        /// local fallback, and records the engine info in shared memory. retryNumber starts at 1.
        /// Web failures other than HTTP 400 retry after one second: failures on attempts 1–3 retry,
        /// and a fourth failure is logged as an error. Any other exception is only logged.
        /// </summary>
        private void MountBraretroDrive(string userName, string braretroTicket, int retryNumber = 1)
        {
            try
            { 
                var webApiRootUrl = Settings.Current.ServiceTopology.GetApiWebServiceWithFallback(true);
                var url = Paths.UrlCombine(webApiRootUrl.AbsoluteUri, $"0.1/users/{userName}/cloud-storage-access-tokens");
                Current.Trace(TraceLevel.Debug, "Getting cloud storage token from url {0}", url);
                var request = WebRequest.Create(url);
                request.Headers.Add("X-Braretro-Ticket", braretroTicket);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var data = response.GetResponseStream();
                    // Without a response stream there is nothing to parse, so the drive is left
                    // unmounted.
                    if(data == null)
                    {
                        Current.Trace(TraceLevel.Info, "Invalid response from the API (access tokens): HTTP {0}", response.StatusCode);
                        return;
                    }
                    using (var reader = new StreamReader(data))
                    {
                        var content = reader.ReadToEnd();
                            
                        var tokensArray = JArray.Parse(content);
                        var statusOkTokens = new List<JToken>();
                        foreach(var t in tokensArray)
                        {
                            var status = t.Value<string>("status");


                            // A token without a status counts as usable; any other status is
                            // reported to the output and the token is left out of the mount.
                            if(status == null || status == "ok")
                            {
                                statusOkTokens.Add(t);
                            }
                            else
                            {
                                ReportOneDriveError(lineOutput, status, t);
                            }
                        }

                        // Mounting runs when the response held at least one token, whatever their
                        // statuses. An empty array leaves nothing mounted and no engine info
                        // written, so the shared bytes stay zero.
                        if(tokensArray.Count > 0)
                        {
                            var braretroDrive = new BraretroDriveInfo();
                            MountResult result;

                            // The cloud engine gets only the usable tokens; the local engine takes
                            // none.
                            if (CloudBraretroDrive.IsAvailable())
                            {
                                Current.Trace(TraceLevel.Debug, "Mounting cloud Braretro Drive");
                                braretroDrive.EngineId = BraretroDriveEngineId.Cloud;
                                result = CloudBraretroDrive.Mount(userName, braretroTicket, statusOkTokens);
                            }
                            else
                            { 
                                Current.Trace(TraceLevel.Debug, "Cloud Braretro Drive unavailable, falling back to mounting local OneDrive");
                                braretroDrive.EngineId = BraretroDriveEngineId.Local;
                                result = LocalOneDriveBraretroDrive.Mount();
                            }
                            braretroDrive.EngineData = result.EngineInfo;
                            // Kept for WaitForMount, which polls these paths in this process.
                            this.mountedDirectories = result.MountPaths;

                            // Written while the init task still holds the mutex, so a later
                            // Unmount in any process can read it.
                            SetBraretroDriveInfo(braretroDrive);
                        }
                    }
                }
            }
            catch(WebException ex)
            {
                // HTTP 400 is treated as an expired registration: it is reported as
                // reconnect-required with no token and is not retried.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        var error = "reconnect-required";
                        ReportOneDriveError(lineOutput, error, null);
                        return;
                    }
                }
                if (retryNumber > 3)
                {
                    LogManager.Current.Trace(TraceLevel.Error, "WebException kept occuring while retrieving the access tokens. Tried {0} times. Ex: {1}", 4, ex);
                }
                else {
                    LogManager.Current.Trace(TraceLevel.Info, "WebException occured while retrieving the access tokens. Will try again ({0}/{1}). Ex: {2}", retryNumber, 3, ex);
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    MountBraretroDrive(userName, braretroTicket, retryNumber + 1);
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(TraceLevel.Error, "Critical exception occured while mounting the drives. Ex: {0}", ex);
            }
        }

        /// <summary>
        /// Turns a token status into a user-facing message and emits it as a braretro-drive-error
        /// event whose Type is the raw status. The match against reconnect-required ignores case;
        /// every other status gets the generic auth error. A null token, as passed for HTTP 400,
        /// gives a null service name.
        /// </summary>
        private static void ReportOneDriveError(LineOutput lineOutput, string status, JToken token)
        {
            string error;
            
            var service = token?.Value<string>("service");
            
            var friendlyName = CloudBraretroDrive.ServiceNameToDisplayName(service);
            if (String.Equals(status, "reconnect-required", StringComparison.OrdinalIgnoreCase))
            {
                error = String.Format(Resources.CloudDrive_ExpiredRegistration, friendlyName);
            }
            else
            {
                error = String.Format(Resources.BraretroDrive_AuthError, friendlyName);
            }

            lineOutput.OutputLine(new RpcOutput { Event = "braretro-drive-error", Type = status, Message = error });
        }

        /// <summary>
        /// Read-modify-write of the shared count, so callers must hold the mutex to stop two
        /// processes reading the same value. The ushort cast wraps, so 65535 + 1 stores 0.
        /// </summary>
        private ushort IncrementBraretroCmdInstanceCount()
        {
            ushort count = (UInt16)(ReadInstanceCount() + 1);
            SaveInstanceCount(count);
            return count;
        }

        /// <summary>
        /// Mirror of the increment; reading 0 stores and returns 65535 because the cast wraps.
        /// </summary>
        private ushort DecrementBraretroCmdInstanceCount()
        {
            ushort count = (UInt16)(ReadInstanceCount() - 1);
            SaveInstanceCount(count);
            return count;
        }

        /// <summary>
        /// Writes only the two count bytes at offset 0 of a fresh view, leaving the engine info
        /// after them untouched.
        /// </summary>
        private void SaveInstanceCount(ushort instanceCount)
        {
            Byte[] buffer = BitConverter.GetBytes(instanceCount);
            using (MemoryMappedViewStream mappedStream = mappedFile.CreateViewStream())
            {
                mappedStream.Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Reads bytes 0–1 back with the same BitConverter used to write them, so the byte order
        /// matches.
        /// </summary>
        private ushort ReadInstanceCount()
        {
            using (MemoryMappedViewStream mappedStream = mappedFile.CreateViewStream())
            {
                Byte[] buffer = new byte[2];
                mappedStream.Read(buffer, 0, buffer.Length);
                return BitConverter.ToUInt16(buffer, 0);
            }
        }

        /// <summary>
        /// Writes from offset 2, past the count: the engine id byte at 2, the data length at 3–6
        /// and the data from 7. With an 8192-byte buffer, the data can be at most 8185 bytes.
        /// </summary>
        private void SetBraretroDriveInfo(BraretroDriveInfo braretroDrive)
        {
            using (MemoryMappedViewStream mappedStream = mappedFile.CreateViewStream())
            {
                mappedStream.Seek(2, SeekOrigin.Begin);
                using (var writer = new BinaryWriter(mappedStream))
                {
                    writer.Write((byte)braretroDrive.EngineId);
                    // Length prefix lets GetBraretroDriveInfo read the data back; together with the
                    // header it must fit in the 8 KB buffer.
                    writer.Write(braretroDrive.EngineData.Length);
                    writer.Write(braretroDrive.EngineData);
                }
            }
        }

        /// <summary>
        /// Reads the layout written by SetBraretroDriveInfo. If that never ran, it reads the bytes
        /// zeroed at creation: the id from byte 2 and a length of 0, which gives empty data.
        /// </summary>
        private BraretroDriveInfo GetBraretroDriveInfo()
        {
            var info = new BraretroDriveInfo();
            using (MemoryMappedViewStream mappedStream = mappedFile.CreateViewStream())
            {
                mappedStream.Seek(2, SeekOrigin.Begin);
                using (var reader = new BinaryReader(mappedStream))
                {
                    info.EngineId = (BraretroDriveEngineId)reader.ReadByte();
                    int len = reader.ReadInt32();
                    info.EngineData = reader.ReadBytes(len);
                }
                return info;
            }
        }

        /// <summary>
        /// Runs at most once per engine. Waiting on init first ensures this instance has counted
        /// itself before it decrements. Only the decrement that reaches 0 unmounts, using the
        /// engine id stored by the mounting process. An id that is neither Cloud nor Local unmounts
        /// nothing.
        /// </summary>
        public void Unmount()
        {
            lock (lck)
            {
                if (disposed)
                    return;

                if (init == null)
                    return;

                init.Wait();

                sharedMemoryGuard.WaitOne();

                try
                {
                    if (DecrementBraretroCmdInstanceCount() == 0)
                    {
                        var braretroDriveInfo = GetBraretroDriveInfo();
                        if (braretroDriveInfo.EngineId == BraretroDriveEngineId.Cloud)
                        {
                            CloudBraretroDrive.Unmount(braretroDriveInfo.EngineData, lineOutput);
                        }
                        else if (braretroDriveInfo.EngineId == BraretroDriveEngineId.Local)
                        {
                            LocalOneDriveBraretroDrive.Unmount(braretroDriveInfo.EngineData);
                        }
                    }
                }
                finally
                {
                    // Set even if unmounting throws, so a repeat call cannot decrement the shared
                    // count twice.
                    disposed = true;
                    sharedMemoryGuard.ReleaseMutex();
                }
            }
        }
    }
}
