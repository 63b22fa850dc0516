/*
 * Config handler for named-object isolation: an enabled switch plus an ordered list of regex
 * exceptions, each a pattern with an optional replacement. Enabled and AddException mark both this
 * handler and the owning configuration as changed. Load fills the field and the list directly and
 * marks nothing. Save writes the switch as an attribute and each exception as an empty child
 * element, and Load reads them back until the first end tag that is not an exception's.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Braretro.Common.Config
{
	public class NamedObjectIsolation : IConfigHandler
	{
		/// <summary>
		/// A pattern and replacement pair that cannot change after construction. Equality and
		/// hashing use both strings, compared ordinally.
		/// </summary>
		public class RegexException
		{
			private readonly string _sRegex;
			private readonly string _sReplacement;

			public string Regex               { get { return _sRegex;         } }
			public string Replacement         { get { return _sReplacement;   } }

			/// <summary>
			/// The replacement defaults to the empty string. Save leaves an empty replacement out,
			/// so such an exception loads back through this constructor.
			/// </summary>
			public RegexException(string sRegex)
				: this(sRegex, String.Empty)
			{
			}
			public RegexException(string sRegex, string sReplacement)
			{
				if (sRegex == null)
					throw new ArgumentNullException("sRegex");
				if (sReplacement == null)
					throw new ArgumentNullException("sReplacement");
				// Null was already rejected above with ArgumentNullException, so this check only
				// catches the empty pattern.
				if (String.IsNullOrEmpty(sRegex))
					throw new ArgumentException("Must specify a regular expression", "sRegex");
				_sRegex = sRegex;
				_sReplacement = sReplacement;
			}

			public override int GetHashCode()
			{
				return Regex.GetHashCode() ^ Replacement.GetHashCode();
			}
			public override bool Equals(object obj)
			{
				RegexException other = obj as RegexException;
				if (other == null)
					return false;
				return (Replacement == other.Replacement) && (Regex == other.Regex);
			}
		}

		private const string c_sEnabledAttribute = "enabled";
		private const string c_sExceptionName = "Exception";
		private const string c_sRegexAttribute = "regex";
		private const string c_sReplacementAttribute = "replacement";

		private Configuration _config;
		private bool _fEnabled;
		private List<RegexException> _aExceptions;
		private bool _fChanged;

		public bool Enabled {
			get { return _fEnabled; }
			set {
				if (value != _fEnabled) {
					_fEnabled = value;
					_MarkChanged();
				}
			}
		}
		/// <summary>
		/// A read-only view over the live list, so later AddException or Load calls show through
		/// it.
		/// </summary>
		public ReadOnlyCollection<RegexException> ExceptionList {
			get { return _aExceptions.AsReadOnly(); }
		}

		public NamedObjectIsolation(Configuration config)
		{
			_config = config;
			_aExceptions = new List<RegexException>();
			_fChanged = false;
		}

		/// <summary>
		/// There is no duplicate check, so adding an equal exception twice keeps both.
		/// </summary>
		public void AddException(RegexException exception)
		{
			_aExceptions.Add(exception);
			_MarkChanged();
		}

		/// <summary>
		/// Also calls the configuration's MarkChanged, so each edit reaches the owner as well as
		/// this handler's flag.
		/// </summary>
		private void _MarkChanged()
		{
			_fChanged = true;
			_config.MarkChanged();
		}

		/// <summary>
		/// Orders by pattern only, ignoring case. List.Sort is not stable, so exceptions with equal
		/// patterns may change places. Sorting does not mark the handler changed.
		/// </summary>
		internal void Sort()
		{
			_aExceptions.Sort(new SortComparer());
		}

		#region IConfigHandler Members

		public string Name { 
			get { return "NamedObjectIsolation"; }
		}

		public bool Changed { 
			get { return _fChanged; }
		}

		/// <summary>
		/// Enabled is written by Boolean.ToString as "True" or "False", which Boolean.Parse in Load
		/// accepts.
		/// </summary>
		public void Save(XmlTextWriter writer)
		{
			// regular property values
			writer.WriteAttributeString(c_sEnabledAttribute, _fEnabled.ToString());

			// sub nodes
			foreach (RegexException exception in _aExceptions) {
				writer.WriteStartElement(c_sExceptionName);
				writer.WriteAttributeString(c_sRegexAttribute, exception.Regex);
				if (!String.IsNullOrEmpty(exception.Replacement)) {
					writer.WriteAttributeString(c_sReplacementAttribute, exception.Replacement);
				}
				writer.WriteEndElement();
			}
		}

		public void Load(XmlTextReader reader)
		{
			String sEnabled = reader.GetAttribute(c_sEnabledAttribute);
			if (!String.IsNullOrEmpty(sEnabled)) {
				// Boolean.Parse accepts true or false in any case and throws FormatException on
				// other text.
				_fEnabled = Boolean.Parse(sEnabled);
			}
			
			// An empty handler element has no children and no end tag, so reading on would consume
			// the nodes that follow it.
			if (!reader.IsEmptyElement) {
				// Exception elements are written as empty elements, and an Exception end tag is
				// passed over, so the first other end element closes this handler's own element.
				while (reader.Read()) {
					if (reader.NodeType == XmlNodeType.Element && reader.Name == c_sExceptionName) {
						String regex = reader.GetAttribute(c_sRegexAttribute);
						String replacement = reader.GetAttribute(c_sReplacementAttribute);
						if (replacement == null) {
							// A missing regex attribute reaches the constructor as null and throws
							// ArgumentNullException. Entries are appended, so loading into a list
							// that already has entries keeps them.
							_aExceptions.Add(new RegexException(regex));
						} else {
							_aExceptions.Add(new RegexException(regex, replacement));
						}
					}
					if (reader.NodeType == XmlNodeType.EndElement && reader.Name != c_sExceptionName) {
						break;
					}
				}
			}
		}

		public void ResetChanged()
		{
			_fChanged = false;
		}

		#endregion

		#region Private Class - SortComparer

		private class SortComparer : IComparer<RegexException>
		{
			public int Compare(RegexException x, RegexException y)
			{
				return StringComparer.OrdinalIgnoreCase.Compare(x.Regex, y.Regex);
			}
		}

		#endregion
	}
}
