/*
 * Maps a path by swapping a leading source prefix for a target prefix, ignoring case. For example,
 * source "C:\A" with target "D:\B" turns "c:\a\x" into "D:\B\x".
 */
using System;

namespace Braretro.Common.Config
{
	public class PathMapping
	{
		protected string _sSource;
		protected string _sTarget;

		public string Source { get { return _sSource; } }
		public string Target { get { return _sTarget; } }

		public PathMapping(string sSource, string sTarget)
		{
			_sSource = _CanonicalizePath(sSource);
			_sTarget = _CanonicalizePath(sTarget);
		}

		public string Apply(string s)
		{
			s = _CanonicalizePath(s);

			try {
				// An empty source matches at index 0, so the target is prefixed to every input.
				// Null input becomes "" first.
				if (s.IndexOf(_sSource, StringComparison.InvariantCultureIgnoreCase) != 0) {
					return s;
				}
				return _sTarget + s.Substring(_sSource.Length);
			}
			catch (Exception) {}

			return s;
		}

		protected string _CanonicalizePath(string s)
		{
			if (s == null || s.Length == 0) {
				return "";
			}
			return s;
		}
	}
}
