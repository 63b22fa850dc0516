/*
 * Wraps another LineOutput, forwarding every call to it while also sending each RpcOutput to the
 * API server's event endpoint for its session. Output and OutputLine put the message on a
 * concurrent queue and signal an AutoResetEvent; a dedicated foreground thread drains the queue in
 * order, posting each entry, and otherwise waits on the event. Marquees built from an RpcOutput
 * are wrapped so that each progress update is parsed into that object and queued again. Dispose
 * stops the loop and waits a bounded time for the thread to finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Cmd.Progress;

namespace Braretro.Cmd.Output
{
    public class WebOutput : LineOutput, IDisposable
    {
        private readonly LineOutput _original;

        private Credential _creds;
        private Uri _apiUri;

        /// <summary>
        /// The session path replaces the API URI's path instead of being appended: an API URI with
        /// path /api/ and session "abc" yields the same scheme, host and port with path
        /// events/sessions/abc.
        /// </summary>
        private Uri EventSessionUri(RpcOutput rpc)
        {
            var uriBuilder = new UriBuilder(this._apiUri);
            uriBuilder.Path = "events/sessions/" + rpc.SessionId;
            return uriBuilder.Uri;
        }

        private class SendToWebOutputMarqee : IMarquee
        {
            private readonly WebOutput _lineOut;
            private readonly IMarquee _original;

            private readonly RpcOutput _message;

            public SendToWebOutputMarqee(IMarquee original, WebOutput lineOut, RpcOutput message)
            {
                _original = original;
                _lineOut = lineOut;
                _message = message;
            }

            /// <summary>
            /// The update is applied to the shared RpcOutput, queued through this WebOutput's
            /// Output (which also prints it through the wrapped output), and only then passed to
            /// the inner marquee, whose result is returned.
            /// </summary>
            public bool Progress(string message) // thread 1
            {
                RpcLineOutput.ApplyProgressToRcpMessage(message, _message);
                _lineOut.Output(_message);
                return _original.Progress(message);
            }

            public void Dispose()
            {
                _original.Dispose();
            }
        }

        /// <summary>
        /// Filled from callers' threads and drained only by the worker; _event wakes the worker
        /// after an enqueue or Dispose.
        /// </summary>
        private ConcurrentQueue<RpcOutput> _queue = new ConcurrentQueue<RpcOutput>();
        private AutoResetEvent _event = new AutoResetEvent(false);
        private Thread _worker;
        private bool _disposed = false;
        /// <summary>
        /// Volatile because Dispose sets it on the caller's thread while the worker reads it
        /// between retries.
        /// </summary>
        private volatile bool _abandoned = false;

        public WebOutput(LineOutput original, Uri apiUri, Credential creds)
        {
            _original = original;
            _apiUri = apiUri;
            _creds = creds;

            _worker = new Thread(_WorkerThread);
            // A foreground thread keeps the process alive while it runs; the loop only ends
            // through Dispose or a failed post.
            _worker.IsBackground = false;
            _worker.Start();
        }

        private void _WorkerThread() // this is thread 2!
        {
            try
            {

                // The queue is emptied before _disposed is checked again, so messages queued
                // before Dispose are still posted while Join waits.
                while (!_disposed)
                {
                    RpcOutput rpc = null;
                    // Peek, post, then dequeue: an entry leaves the queue only after its post
                    // succeeds, so a retry resends the same head entry and order is kept.
                    while (_queue.TryPeek(out rpc))
                    {
                        try
                        {
                            Http.Post(
                                EventSessionUri(rpc),
                                rpc, _creds);
                            string eventMessage = String.Format("WebOutput post event: '{0}'", rpc.Event);
                            if (!string.IsNullOrEmpty(rpc.Message)) { eventMessage += " message: " + rpc.Message; }
                            if (!string.IsNullOrEmpty(rpc.State)) { eventMessage += " state: " + rpc.State; }
                            LogManager.Current.Trace(LogManager.TraceLevel.Verbose, eventMessage);
                            _queue.TryDequeue(out rpc);
                        }
                        catch (WebException wex)
                        {
                            HttpWebResponse response = wex.Response as HttpWebResponse;
                            // Only 502 and 503 are retried, once a second until Dispose stops waiting;
                            // every other failure ends the thread.
                            if (response != null && ((response.StatusCode == HttpStatusCode.BadGateway) || (response.StatusCode == HttpStatusCode.ServiceUnavailable)))
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Error, "WebOutput WebException, retrying with response status: {0}", response.StatusCode);
                                // Attempt to retry:
                                System.Threading.Thread.Sleep(1000);
                                // Once Dispose has given up on Join, the next retry ends the
                                // thread instead of posting again.
                                if (_abandoned) { return; }
                                continue;
                            }
                            else
                            {
                                if (response != null)
                                {
                                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "WebOutput WebException with response status: {0}", response.StatusCode);
                                }
                                else
                                {
                                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "WebOutput WebException posting to event endpoint with status: {0}", wex.Status);
                                }
                            }
                            // Workaround, if the endpoint doesn't accept it - don't keep retrying:
                            return;
                        }
                        catch (Exception ex)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Error, "WebOutput unknown exception in posting to event endpoint", ex.Message);
                            // Workaround, if the endpoint doesn't accept it - don't keep retrying:
                            return;
                        }
                    }

                    // Sleeps until an Output call or Dispose sets the event. A Set made while
                    // posting is kept by the AutoResetEvent, so no queued entry waits for a later
                    // signal.
                    _event.WaitOne();
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception in weboutput thread: ", ex.Message);
            }
        }

        /// <summary>
        /// Returns null when either the credential or the API server URI is missing, so callers get
        /// no WebOutput and must check for null.
        /// </summary>
        public static WebOutput CreateIf(LineOutput original, ApplicationFactory factory)
        {
            Credential creds = factory.GetCredential(false);
            Uri apiUri = factory.GetApi().Server;

            if (creds != null && apiUri != null)
            {
                return new WebOutput(original, apiUri, creds);
            }
            else
            {
                return null;
            }
        }

        public override int ConsoleWidth
        {
            get { return this._original.ConsoleWidth; }
        }

        public override List<string> Messages
        {
            get { return this._original.Messages; }
        }

        public override void Output(string content, params Object[] objs)
        {
            this._original.Output(content, objs);
        }

        public override void Output(RpcOutput rpc)
        {
            // Once the worker has ended, whether after a failed post or after Dispose, messages
            // are no longer queued but still reach the wrapped output.
            if (this._worker.IsAlive)
            {
                this._queue.Enqueue(rpc);
                this._event.Set();
            }

            this._original.Output(rpc);
        }

        public override void OutputLine(string content, params Object[] objs)
        {
            this._original.OutputLine(content, objs);
        }

        public override void OutputLine(RpcOutput rpc)
        {
            if (this._worker.IsAlive)
            {
                this._queue.Enqueue(rpc);
                this._event.Set();
            }

            this._original.OutputLine(rpc);
        }

        public override void OutputLineNoFormatting(string line)
        {
            this._original.OutputLineNoFormatting(line);
        }

        /// <summary>
        /// Text marquees carry no RpcOutput, so they go only to the wrapped output and are not sent
        /// to the endpoint.
        /// </summary>
        public override IMarquee OutputMarquee(string content = null, params Object[] objs)
        {
            return this._original.OutputMarquee(content, objs);
        }

        public override IMarquee OutputMarquee(RpcOutput rpc)
        {
            return new SendToWebOutputMarqee(this._original.OutputMarquee(rpc), this, rpc);
        }

        public override bool Interactive
        {
            get { return this._original.Interactive; }
        }

        public override void OutputWrappedLine(string content, int firstIndentation, int subsequentIndentation = -1)
        {
            this._original.OutputWrappedLine(content, firstIndentation, subsequentIndentation);
        }

        public void Dispose()
        {
            this._disposed = true;
            this._event.Set();  // force thread to wake up
            // Waits up to 15 seconds; on timeout the method returns while the worker may still be
            // posting or retrying.
            if (!this._worker.Join(15000))  // wait for thread to finish
            {
                this._abandoned = true;  // ends the retries of a post the endpoint keeps refusing
            }
        }
    }
}
