using System;
using System.Text;

namespace Braretro.Common.Import
{
	/// <summary>
	/// Tracks log output and wraps the import packages logging facilities.
	/// </summary>
	public class ImportLog
	{
		#region Variable declarations

		private static StringBuilder sbLog = new StringBuilder();
		private static int iErrors = 0;
		private static int iWarnings = 0;

		#endregion

		/// <summary>
		/// Clears logging content for import of a new package.
		/// </summary>
		public static void Reset()
		{
			// Counters and text are static, so they span calls until Reset is called.
			sbLog.Remove(0, sbLog.Length);
			iErrors = 0;
			iWarnings = 0;
		}

		/// <summary>
		/// Get final log containing all messages for output to a log file or another window.
		/// </summary>
		/// <returns>Log output</returns>
		public static string GetFinalLog()
		{
			// The header reports the counts first, followed by a blank line and every logged
			// message in order.
			return String.Format(ImportResources.FinalLogHeadingFormat, iWarnings, iErrors)
				+ "\r\n" + "\r\n" + sbLog.ToString();
		}

		/// <summary>
		/// Log an info-level message.
		/// </summary>
		/// <param name="sInfoMessage">Message to log.</param>
		public static void LogInfo(String sInfoMessage)
		{
			// Info messages are appended without changing either counter, so they never affect the
			// totals in the header.
			sbLog.Append(ImportResources.InfoPrepend);
			sbLog.AppendLine(sInfoMessage);
		}

		/// <summary>
		/// Log a warning-level message.
		/// </summary>
		/// <param name="sWarningMessage">Message to log.</param>
		public static void LogWarning(String sWarningMessage)
		{
			iWarnings++;
			sbLog.Append(ImportResources.WarningPrepend);
			sbLog.AppendLine(sWarningMessage);
		}

		/// <summary>
		/// Log an error-level message.
		/// </summary>
		/// <param name="sErrorMessage">Message to log.</param>
		public static void LogError(String sErrorMessage)
		{
			iErrors++;
			sbLog.Append(ImportResources.ErrorPrepend);
			sbLog.AppendLine(sErrorMessage);
		}
	}
}
