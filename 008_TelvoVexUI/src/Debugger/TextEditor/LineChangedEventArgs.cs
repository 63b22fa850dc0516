/*
 * Event data pairing a line number with that line's text, both set by the constructor through
 * private setters.
 */
using System;

namespace TelvoVex.UI.Debugger.TextEditor
{
	public class LineChangedEventArgs : EventArgs
	{
		public int LineNumber { get; private set; }

		public string LineText { get; private set; }

		public LineChangedEventArgs(int lineNum, string line)
		{
			LineNumber = lineNum;
			LineText = line;
		}
	}
}
