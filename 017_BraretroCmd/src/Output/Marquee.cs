/*
 * Console progress marquee. One active instance runs a background thread that redraws a message,
 * an optional progress text and a rotating spinner every 100 ms until it is disposed. Show creates
 * the marquee and sets RawOutput.LoggingInhibited, and it hands out an EmptyMarquee while one is
 * already active. Dispose stops the thread, clears the active instance and lifts the flag. Other
 * threads feed the marquee through Progress, which replaces the progress text, and WriteLine,
 * which queues lines for the worker to print above the spinner. Without a usable console width,
 * each frame is printed as a new line instead of being redrawn.
 */
namespace Braretro.Cmd.Output
{
    using Highlight;
    using Progress;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using Braretro.Common.Logging;

    public class Marquee : IMarquee, IDisposable, IProgressPrinter
    {
        /// <summary>
        /// The frames cycle by tick count modulo four.
        /// </summary>
        private static readonly string[] _spinner = new string[]
        {
          "/",
          "-",
          "\\",
          "|"
        };
        /// <summary>
        /// The single active instance, or null. Current exposes it, Show checks it, and Dispose
        /// clears it.
        /// </summary>
        private static Marquee _InUse = null;
        private Thread _worker;
        private readonly ManualResetEvent _disposedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Volatile because the caller's thread sets it and the worker reads it on every frame.
        /// </summary>
        private volatile string _progressMessage = string.Empty;
        /// <summary>
        /// Guarded by a lock on itself; callers enqueue and only the worker dequeues.
        /// </summary>
        private Queue<string> _lineMessages = new Queue<string>();

        private Marquee() { }

        private Marquee(string htmlMsg, int delay)
        {
            // Setting CursorLeft and reading BufferWidth probe for a real console. Any exception,
            // or a zero width, selects the line-by-line mode.
            bool hasConsole = true;
            try
            {
                Console.CursorLeft = 0;
                // Mono gives a width of 0 where output is redirected (Windows throws): no console.
                hasConsole = Console.BufferWidth > 0;
            }
            catch
            {
                hasConsole = false;
            }
            // Exceptions in the worker are logged rather than rethrown, and the hidden cursor is
            // restored whenever a console was detected.
            _worker = new Thread(() =>
            {
              try {
                if (hasConsole) {
                  Console.CursorVisible = false;
                  htmlMsg = _ShowWithSpinner(htmlMsg, delay);
                }
                else {
                  _ShowMessagesOnly(htmlMsg, delay);
                }
              } catch (Exception e) {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Exception while showing marquee: {0}", e);
              } finally {
                if (hasConsole) {
                  Console.CursorVisible = true;
                }
              }
            });
            // A background thread, so a marquee that is still running does not keep the process
            // alive at exit.
            _worker.IsBackground = true;
            _worker.Start();
        }

        private void _ShowMessagesOnly(string htmlMsg, int delay)
        {
            int i = 0;
            // WaitOne(delay) returns false on timeout, so the loop runs once per delay until
            // Dispose sets the event. Queued lines are drained before each frame.
            while (!_disposedEvent.WaitOne(delay))
            {
                while (_lineMessages.Count > 0)
                {
                    string line = string.Empty;
                    lock (_lineMessages)
                    {
                        line = _lineMessages.Dequeue();
                    }
                    HtmlConsole.WriteLine(line);
                }
                // Each tick writes the whole frame as a new line instead of redrawing one row.
                HtmlConsole.WriteLine(_MarqueeMsg(htmlMsg, _progressMessage, _spinner[i % _spinner.Length]));
                i++;
            }
            // The final line shows the message without progress or spinner.
            HtmlConsole.WriteLine(htmlMsg);
        }

        private string _ShowWithSpinner(string htmlMsg, int delay)
        {
            // A message wider than the buffer minus ten spinner columns is first printed in
            // full-width chunks. For example, 170 characters at width 80 give two chunks, and len
            // goes from 170 to 90 to 10.
            int len = HtmlConsole.HtmlLength(htmlMsg);
            int width = Console.BufferWidth;
            int spinnerWidth = 10;
            int maxMessageWidth = width - spinnerWidth;
            while (len > 0 && len > maxMessageWidth)
            {
                string message = HtmlConsole.HtmlTruncate(htmlMsg, width);
                htmlMsg = HtmlConsole.HtmlFrom(htmlMsg, width + 1); // spot + 1 = no wrapping due to width
                if (HtmlConsole.HtmlLength(message) == width) // now we know there will not be a wrapping
                {
                    HtmlConsole.Write(message);
                }
                else
                {
                    HtmlConsole.WriteLine(message);
                }
                len -= width;
            }
            int i = 0;
            while (!_disposedEvent.WaitOne(delay))
            {
                while (_lineMessages.Count > 0)
                {
                    string line = string.Empty;
                    lock (_lineMessages)
                    {
                        line = _lineMessages.Dequeue();
                    }
                    // A queued line is drawn on the spinner row and ended with a newline, so it
                    // scrolls up and the next frame is drawn below it.
                    _SafeWrite(string.Empty, line, string.Empty, newline: true);
                }
                _SafeWrite(htmlMsg, _progressMessage, _spinner[i % _spinner.Length]);
                i++;
            }

            // clean up
            _SafeWrite(htmlMsg, string.Empty, string.Empty, newline: false);
            // After the last frame, the row is redrawn without progress or spinner. A non-empty
            // message then moves to a new line, while an empty one returns the cursor to column 0
            // so later output overwrites the row.
            if (HtmlConsole.HtmlLength(htmlMsg) > 0)
            {
                RawOutput.WriteLine();
            }
            else
            {
                Console.CursorLeft = 0;
            }
            return htmlMsg;
        }

        private void _SafeWrite(string htmlMessage, string htmlProgressMessage, string spinner, bool newline = false)
        {
            // The spinner takes its length plus one separating space, and the remaining width is
            // shared by the message and the progress text.
            int spinnerBuffer = 0;
            if (!string.IsNullOrEmpty(spinner))
            {
                spinnerBuffer = spinner.Length + 1;
            }
            int width = Console.BufferWidth - spinnerBuffer;

            // Counts the message and the progress text, each plus one space when non-empty. For
            // example, at buffer width 80 with spinner "/", width is 78; a 60-character message
            // and 30-character progress give 92, so the message is cut to 60 - (92 - 78) = 46.
            int fullMessageLength = HtmlConsole.HtmlLength(htmlMessage);
            if (HtmlConsole.HtmlLength(htmlMessage) > 0)
            {
                fullMessageLength += 1;
            }
            fullMessageLength += HtmlConsole.HtmlLength(htmlProgressMessage);
            if (HtmlConsole.HtmlLength(htmlProgressMessage) > 0)
            {
                fullMessageLength += 1;
            }
            if (width < fullMessageLength && HtmlConsole.HtmlLength(htmlMessage) > 0) // Message is too long
            {
                int allowedMessageLength = HtmlConsole.HtmlLength(htmlMessage) - (fullMessageLength - width);
                // If trimming would leave nothing, the message and its space are dropped, and any
                // remaining excess goes on to the progress check.
                if (allowedMessageLength <= 0)
                {
                    fullMessageLength -= HtmlConsole.HtmlLength(htmlMessage);
                    fullMessageLength -= 1; // space
                    htmlMessage = string.Empty;
                }
                else
                {
                    htmlMessage = HtmlConsole.HtmlTruncate(htmlMessage, allowedMessageLength);
                    fullMessageLength = width;
                }
            }
            // Once the message has been truncated, fullMessageLength equals width, so the progress
            // text is trimmed only when the message was empty or dropped.
            if (width < fullMessageLength && HtmlConsole.HtmlLength(htmlProgressMessage) > 0) // Progress message is too long
            {
                int allowedProgressMessageLength = HtmlConsole.HtmlLength(htmlProgressMessage) - (fullMessageLength - width);
                if (allowedProgressMessageLength <= 0)
                {
                    fullMessageLength -= HtmlConsole.HtmlLength(htmlProgressMessage);
                    fullMessageLength -= 1; // space
                    htmlProgressMessage = string.Empty;
                }
                else
                {
                    htmlProgressMessage = HtmlConsole.HtmlTruncate(htmlProgressMessage, allowedProgressMessageLength);
                }
            }
            string msg = _MarqueeMsg(htmlMessage, htmlProgressMessage, spinner);
            Console.CursorLeft = 0;
            HtmlConsole.Write(msg);
            // Pads with spaces to BufferWidth - 1 columns so leftovers of a longer previous frame
            // are erased.
            if ((Console.BufferWidth - 1) - HtmlConsole.HtmlLength(msg) > 0)
            {
                Console.Write(string.Empty.PadRight((Console.BufferWidth - 1) - HtmlConsole.HtmlLength(msg)));
            }
            if (newline)
            {
                Console.Write('\n');
            }
        }

        /// <summary>
        /// Joins the non-empty parts with single spaces and always appends the spinner last. For
        /// example, ("Pulling", "45%", "/") gives "Pulling 45% /".
        /// </summary>
        private string _MarqueeMsg(string msg, string progress, string spinner)
        {
            string fullMsg = msg;
            if (HtmlConsole.HtmlLength(msg) > 0)
            {
                fullMsg += " ";
            }
            if (HtmlConsole.HtmlLength(progress) > 0)
            {
                fullMsg += progress;
                fullMsg += " ";
            }
            fullMsg += spinner;
            return fullMsg;
        }

        public bool Progress(string message)
        {
            // Ignored when no worker exists; it returns true either way.
            if (_worker != null)
            {
                _progressMessage = message;
            }
            return true;
        }

        public bool Write(string message)
        {
            // Returns false and queues nothing; only WriteLine hands text to the worker.
            return false;
        }

        public bool WriteLine(string message)
        {
            // The worker prints the queued line before its next frame, at most one delay later.
            if (_worker != null)
            {
                lock (_lineMessages)
                {
                    _lineMessages.Enqueue(message);
                }
                return true;
            }
            return true;
        }

        public static IMarquee Show(string htmlMsg = "")
        {
            // Only one marquee runs at a time; a nested request gets an EmptyMarquee and leaves
            // the active one untouched.
            if (_InUse != null)
            {
                return new EmptyMarquee();
            }
            RawOutput.LoggingInhibited = true;
            // Frames are drawn 100 ms apart.
            _InUse = new Marquee(htmlMsg, 100);
            return _InUse;
        }

        public static Marquee Current { get { return _InUse; } }

        public void Dispose()
        {
            // Signals the worker and waits for its final frame and cleanup before clearing the
            // active slot, so a new Show cannot start while the old thread is still writing.
            if (_worker != null)
            {
                _disposedEvent.Set();
                _worker.Join();
                _InUse = null;
                RawOutput.LoggingInhibited = false;
            }
        }
    }
}
