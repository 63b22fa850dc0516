/*
 * Collects import messages in two shared static buffers, one for summary lines and one for the
 * detailed log, and counts the warnings and errors logged. Each public logging method routes
 * through _Log, which adds an optional prefix and formats the message. GetFinalLog builds the
 * report from a heading with the counts, an optional summary section and the detail log. Reset
 * clears all of this between runs.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PelvaZa.Import
{
    /// <summary>
    /// Tracks and displays import results
    /// </summary>
    public class ImportLog
    {
        /// <summary>
        /// The buffers and counters are shared by every caller and keep growing until Reset is
        /// called.
        /// </summary>
        static StringBuilder sbSummary = new StringBuilder();
        static StringBuilder sbLog = new StringBuilder();
        static int iErrors = 0;
        static int iWarnings = 0;

        public static void Reset()
        {
            sbSummary.Remove(0, sbSummary.Length);
            sbLog.Remove(0, sbLog.Length);
            iErrors = 0;
            iWarnings = 0;
        }

        public static string GetFinalLog()
        {
            var sb = new StringBuilder();
            // The heading format receives the warning count as argument 0 and the error count as
            // argument 1.
            var sHeading = string.Format(
                ImportResources.FinalLogHeadingFormat,
                iWarnings, iErrors);
            sb.AppendLine(sHeading);

            // The summary section is left out when nothing was logged through LogSummary.
            if (sbSummary.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Import Summary:");
                sb.AppendLine(sbSummary.ToString());
            }

            sb.AppendLine();
            sb.AppendLine(sbLog.ToString());

            return sb.ToString();
        }

        public static void LogSummary(string sSummaryMessage, params object[] aArgs)
        {
            _Log(ImportLog.sbSummary, null, sSummaryMessage, aArgs);
        }

        public static void LogInfo(string sInfoMessage, params object[] aArgs)
        {
            _Log(ImportLog.sbLog, ImportResources.InfoPrepend, sInfoMessage, aArgs);
        }

        public static void LogWarning(string sWarningMessage, params object[] aArgs)
        {
            iWarnings++;
            _Log(ImportLog.sbLog, ImportResources.WarningPrepend, sWarningMessage, aArgs);
        }

        public static void LogError(string sErrorMessage, params object[] aArgs)
        {
            iErrors++;
            _Log(ImportLog.sbLog, ImportResources.ErrorPrepend, sErrorMessage, aArgs);
        }

        static void _Log(StringBuilder sb, string prefix, string sMessageFormat, params object[] aArgs)
        {
            if (! string.IsNullOrEmpty(prefix))
            {
                sb.Append(prefix);
            }

            if(aArgs != null)
            {
                for (int i = 0; i < aArgs.Length; i++)
                {
                    // Null arguments are replaced in place, so an array the caller passes directly
                    // is changed.
                    if (aArgs[i] == null) aArgs[i] = "(null)";
                }
            }
            else
            {
                // A null array, as in LogInfo(fmt, null), becomes one "(null)" argument, so {0}
                // prints "(null)".
                aArgs = new object[] { "(null)" };
            }

            if(aArgs.Length == 0)
            {
                // With no arguments, braces are escaped so the message is written literally.
                sMessageFormat = sMessageFormat.Replace("{", "{{").Replace("}", "}}");
            }

            // string.Format throws FormatException if the message refers to an index beyond aArgs.
            sb.AppendLine(string.Format(sMessageFormat, aArgs));
        }
    }
}
