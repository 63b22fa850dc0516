/*
 * Asks the user for a log file and a megabyte range, then writes a new log holding just that
 * range. ShowDialog fills the form with defaults and, once the action handler has validated the
 * input and set DialogResult, runs _TruncateLog through DoAsync. The output always keeps the log's
 * head up to the end of VM initialisation, with a "..." line marking any gap, and the selected
 * range starts on a line boundary.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using Braretro.Common.Utility;
    using TelvoVex.Common;
    using TelvoVex.Common.Debugger.Logs;
    using TelvoVex.UI.Controls;
    
    public class TruncateLogWindow : WindowBase
    {
        private TruncateLogWindow(string title)
            : base(CommonSettings.DebuggerProductName, "Truncate Log", true, true, false)
        {
            SetActionButtonHandler(ActionButton_Click);
        }

        /// <summary>
        /// The checks run in order (file exists, start parses, end parses, end after start), and
        /// only the first failure is shown.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            TruncateLogControl content = Child as TruncateLogControl;
            if(content == null) return;
            
            string validationErr = "";

            string filePath = content.FilePath;
            if(!File.Exists(filePath)) validationErr = "The log file doesn't exist";
            else
            {
                int startLocation = content.StartLocation;
                if(startLocation < 0) validationErr = "The start offset is invalid";
                else
                {
                    int endLocation = content.EndLocation;
                    if(endLocation < 0) validationErr = "The end offset is invalid";
                    else if(endLocation <= startLocation) validationErr = "The end offset must be after the start";
                }
            }

            if(!string.IsNullOrEmpty(validationErr))
            {
                // The event is marked handled and DialogResult stays unset, so this handler
                // doesn't close the window on bad input.
                content.validator.Visibility = Visibility.Visible;
                content.validatorMsg.Text = validationErr;
                e.Handled = true;
                return;
            }
            
            // Setting DialogResult on a modal WPF window closes it and makes ShowDialog return
            // true.
            DialogResult = true;
        }

        public static bool ShowDialog(Window owner, LogFile log)
        {
            const string title = "Debugger Options";

            var window = new TruncateLogWindow(title);
            var content = new TruncateLogControl();
            window.Child = content;
            window.Owner = owner;
            
            // Set defaults
            content.FilePath = log.Path;
            content.StartLocation = 0; // this is in megabytes
            // The default end is the file size in megabytes rounded up, so a 2.5 MB log defaults
            // to 3 and the whole file is covered.
            content.EndLocation = (int)Math.Ceiling((new FileInfo(log.Path).Length) / 1024.0 / 1024.0);

            // Returns true only if the form was accepted and DoAsync also reports success.
            if(window.ShowDialog() == true)
            {
                string logFilePath = content.FilePath;
                int startOffsetMb = content.StartLocation;
                int endOffsetMb = content.EndLocation;

                var tokenSource = new CancellationTokenSource();
                // The path may have been edited to another log; that log is the one truncated.
                if(TelvoVex.UI.Debugger.Util.DoAsync(owner, "Truncating log...", ()=>_TruncateLog(logFilePath == log.Path ? log : LogFile.Create(logFilePath, tokenSource.Token), startOffsetMb, endOffsetMb), tokenSource))
                {
                    return true;
                }
            }
            
            return false;
        }
        
        private static void _TruncateLog(LogFile log, int startOffsetMb, int endOffsetMb)
        {
            if(endOffsetMb < startOffsetMb) throw new InvalidOperationException("Range must start before it ends");

            // The range goes into the new file's name, so megabytes 2 to 5 give the suffix "2-5"
            // and start and end offsets of 2097152 and 5242880 bytes.
            string truncatedLogPath = TruncatedLogFile.CreateTruncatedLogFileName(log.Path, $"{startOffsetMb}-{endOffsetMb}");
            long startOffset = (long)startOffsetMb * 1024 * 1024;
            long endOffset = (long)endOffsetMb * 1024 * 1024;

            using(FileStream input = File.Open(log.Path, FileMode.Open, FileAccess.Read))
            using(FileStream output = File.Open(truncatedLogPath, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                // Finding the init line reads ahead through the stream, so the rewind is needed
                // before any copying.
                long endOfVmInit = _FindLinePosition(input, log.EndOfVmInitLine);
                input.Seek(0, SeekOrigin.Begin);

                // We always want lines not before the end vm init to handle weird offset settings
                if(startOffset < endOfVmInit) startOffset = 0;
                if(endOffset < endOfVmInit) endOffset = endOfVmInit;

                // Only when the range begins after the init section is the head copied separately
                // and a "..." line written to mark the skipped bytes.
                if(endOfVmInit < startOffset)
                {
                    Util.CopyStream(input, output, endOfVmInit);
                    
                    // Write delimiter
                    byte[] dataToWrite = System.Text.Encoding.ASCII.GetBytes("...\r\n");
                    output.Write(dataToWrite, 0, dataToWrite.Length);
                }
                
                // Seek to whole line
                input.Seek(startOffset, SeekOrigin.Begin);
                // At offset 0 the file already starts on a line. Anywhere else, copying begins at
                // the next newline so a partial line is skipped.
                if(startOffset > 0)
                {
                    long eolPos = _FindLinePosition(input, 1);
                    input.Seek(eolPos, SeekOrigin.Begin);
                }
                
                // The amount copied is measured from wherever the line search left the stream, not
                // from the raw start offset.
                Util.CopyStream(input, output, endOffset-input.Position);
            }
        }

        /// <summary>
        /// Returns the absolute byte position of the lineNum-th '\n' counted from the current
        /// position. The search reads 4096-byte chunks and adds each chunk's start to the match
        /// index, which works because ASCII maps one byte to one char. If too few newlines are
        /// found, it returns the position at end of stream. Either way the stream is left past the
        /// match.
        /// </summary>
        private static long _FindLinePosition(FileStream input, int lineNum)
        {
            int count = 0;

            while(true)
            {
                long pos = input.Position;

                byte[] buffer = new byte[4096];
                if(input.Read(buffer, 0, buffer.Length) == 0) break;

                string str = System.Text.Encoding.ASCII.GetString(buffer);
                for(int i = 0; ; ++i)
                {
                    i = str.IndexOf('\n', i);

                    // We are at the end of the str
                    if(i < 0) break;

                    ++count;
                    if(count == lineNum) return pos+i;
                }
            }

            return input.Position;
        }
    }
}
