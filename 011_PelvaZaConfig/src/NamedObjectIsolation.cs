using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace PelvaZa.Config
{
  /// <summary>
  /// A configuration class which holds configuration items related to named object virtualization.
  /// </summary>
  public class NamedObjectIsolation : IConfigHandler
  {
    private const string c_sEnabledAttribute = "enabled";
    private const string c_sExceptionName = "Exception";
    private const string c_sRegexAttribute = "regex";
    private const string c_sReplacementAttribute = "replacement";

    /// <summary>
    /// Creates a new instance of named object isolation.
    /// </summary>
    /// <param name="config">a <see cref="Configuration"/> object</param>
    public NamedObjectIsolation(Configuration config)
    {
      _config = config;
      _aExceptions = new List<RegexException>();
      _fChanged = false;
    }

    /// <summary>
    /// Gets or sets a value that indicates whether named object isolation should be enabled.
    /// </summary>
    public bool Enabled
    {
      get { return _fEnabled; }
      set
      {
        if (value != _fEnabled)
        {
          _fEnabled = value;
          _MarkChanged();
        }
      }
    }

    /// <summary>
    /// Gets a readonly list indicating all exceptions which apply to the named object isolation.
    /// </summary>
    public ReadOnlyCollection<RegexException> ExceptionList
    {
      get { return _aExceptions.AsReadOnly(); }
    }

    /// <summary>
    /// Adds a <see cref="RegexException"/> to the list of exsting exceptions.
    /// </summary>
    /// <param name="exception">the exception to add</param>
    public void AddException(RegexException exception)
    {
      _aExceptions.Add(exception);
      _MarkChanged();
    }

    private void _MarkChanged()
    {
      _fChanged = true;
      _config.MarkChanged();
    }

    internal void Sort()
    {
      _aExceptions.Sort(new SortComparer());
    }

    #region IConfigHandler

    /// <summary>
    /// Gets the name of this configuration section.
    /// </summary>
    public string Name
    {
      get { return "NamedObjectIsolation"; }
    }

    /// <summary>
    /// Gets a value indicating whether anything has changed.
    /// </summary>
    public bool Changed
    {
      get { return _fChanged; }
    }

    /// <summary>
    /// Saves the conf section to an xml writer
    /// </summary>
    /// <param name="writer">the writer to save to</param>
    public void Save(XmlTextWriter writer)
    {
      // Written as "True" or "False", which bool.Parse in Load reads back.
      writer.WriteAttributeString(c_sEnabledAttribute, _fEnabled.ToString());

      foreach (RegexException exception in _aExceptions)
      {
        writer.WriteStartElement(c_sExceptionName);
        writer.WriteAttributeString(c_sRegexAttribute, exception.Regex);
        if (!string.IsNullOrEmpty(exception.Replacement))
          writer.WriteAttributeString(c_sReplacementAttribute, exception.Replacement);
        writer.WriteEndElement();
      }
    }

    /// <summary>
    /// Loads the configuration file from the reader.
    /// </summary>
    /// <param name="reader">the reader to load from</param>
    public void Load(XmlTextReader reader)
    {
      // A missing or empty attribute leaves Enabled as it was.
      string sEnabled = reader.GetAttribute(c_sEnabledAttribute);
      if (!string.IsNullOrEmpty(sEnabled))
        _fEnabled = bool.Parse(sEnabled);

      if (!reader.IsEmptyElement)
      {
        // Reads until the first end element other than an Exception end tag; an Exception element
        // with no regex throws from the RegexException constructor.
        while (reader.Read())
        {
          if (reader.NodeType == XmlNodeType.Element && reader.Name == c_sExceptionName)
          {
            string sRegex = reader.GetAttribute(c_sRegexAttribute);
            string sReplacement = reader.GetAttribute(c_sReplacementAttribute);

            // A missing replacement becomes an empty string, the same value Save leaves out, so it
            // round-trips.
            if (sReplacement == null)
              _aExceptions.Add(new RegexException(sRegex));
            else
              _aExceptions.Add(new RegexException(sRegex, sReplacement));
          }

          if (reader.NodeType == XmlNodeType.EndElement && reader.Name != c_sExceptionName)
            break;
        }
      }
    }

    /// <summary>
    /// Resets the changed status to that of unchanged.
    /// </summary>
    public void ResetChanged()
    {
      _fChanged = false;
    }

    #endregion

    /// <summary>
    /// Sorts by regex ignoring case; the replacement does not affect order.
    /// </summary>
    private class SortComparer : IComparer<RegexException>
    {
      public int Compare(RegexException x, RegexException y)
      {
        return StringComparer.OrdinalIgnoreCase.Compare(x.Regex, y.Regex);
      }
    }

    // <NamedObjectIsolation enabled="false">
    //   <Exception regex="regsomething" />
    //   <Exception regex="regtest" replacement="session-id:replacementregsomething"/>
    // </NamedObjectIsolation>

    /// <summary>
    /// Holds information about a regex exception.
    /// </summary>
    public class RegexException
    {
      /// <summary>
      /// Gets the regular expression.
      /// </summary>
      public string Regex
      {
        get { return _sRegex; }
      }

      /// <summary>
      /// Gets the replacement string.
      /// </summary>
      /// <value>The replacement.</value>
      public string Replacement
      {
        get { return _sReplacement; }
      }

      /// <summary>
      /// Creates a <see cref="RegexException"/> from the defined regex and an empty replacement string.
      /// </summary>
      /// <param name="sRegex">the regex</param>
      public RegexException(string sRegex) : this(sRegex, String.Empty)
      {
      }

      /// <summary>
      /// Creates a <see cref="RegexException"/> from the defined regex and a replacement string.
      /// </summary>
      /// <param name="sRegex">the regex</param>
      /// <param name="sReplacement">the replacement string</param>
      public RegexException(string sRegex, string sReplacement)
      {
        // Null is refused for both values, and the regex must also be non-empty; an empty
        // replacement is allowed.
        if (sRegex == null)
          throw new ArgumentNullException("sRegex");
        if (sReplacement == null)
          throw new ArgumentNullException("sReplacement");
        if (String.IsNullOrEmpty(sRegex))
          throw new ArgumentException("Must specify a regular expression", "sRegex");

        _sRegex = sRegex;
        _sReplacement = sReplacement;
      }

      /// <summary>
      /// Gets the hash code of the regex and replacement string.
      /// </summary>
      /// <returns>the hash code</returns>
      public override int GetHashCode()
      {
        return Regex.GetHashCode() ^ Replacement.GetHashCode();
      }

      /// <summary>
      /// Checks to see if the object equals another.
      /// </summary>
      /// <param name="obj">the object to test equality with</param>
      /// <returns>true if equal, false otherwise.</returns>
      public override bool Equals(object obj)
      {
        RegexException exc = obj as RegexException;
        if (exc == null)
          return false;

        return Replacement == exc.Replacement && Regex == exc.Regex;
      }

      private readonly string _sRegex;
      private readonly string _sReplacement;
    }

    #region Fields

    private Configuration _config;

    private bool _fEnabled;
    private List<RegexException> _aExceptions;

    private bool _fChanged;

    #endregion
  }
}
