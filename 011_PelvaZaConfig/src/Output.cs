using System;
using System.Xml;

namespace PelvaZa.Config
{
  /// <summary>
  /// Defines output configuration specific to VM executable builds.
  /// </summary>
  public class Output : IConfigHandler
  {
    private bool _fChanged;
    private readonly Configuration _config;

    /// <summary>
    /// Options of the packaged executable, saved as attributes on the same element.
    /// </summary>
    public BraretroExeOutputOptions BraretroExeOutputOptions { get; private set; }

    /// <summary>
    /// Indicates whether the VM executable was built in diagnostic mode.
    /// </summary>
    public bool DiagnosticMode
    {
      get
      {
        return _fDiagnosticMode;
      }
      // Unlike the other sections, Output tracks changes only in its own flag and does not mark
      // the configuration changed.
      set
      {
        if (_fDiagnosticMode != value)
        {
          _fChanged = true;
        }
        _fDiagnosticMode = value;
      }
    }
    private bool _fDiagnosticMode;

    /// <summary>
    /// Defines the virtualization level to apply to direct output to the user (stdout, stderr, or console).
    /// </summary>
    /// <value>
    /// One of the following values: <see cref="F:VirtualNodeIsolation.Full"/>, <see cref="F:VirtualNodeIsolation.WriteCopy"/>
    /// or <see cref="F:VirtualNodeIsolation.Merge"/>.
    /// </value>
    public VirtualNodeIsolation? IsolationLevel
    {
      get
      {
        return _isolationLevel;
      }
      // Only Full, WriteCopy and Merge are accepted; null means no level is set and is left out on
      // save.
      set
      {
        if (value != null)
        {
          int index = Array.IndexOf(_outputIsolationLevels, value.Value);
          if (0 > index)
            throw new ArgumentException("The output isolation level must be Full, WriteCopy or Merge.");
        }

        if (_isolationLevel != value)
        {
          _fChanged = true;
        }
        _isolationLevel = value;
      }
    }
    private static readonly VirtualNodeIsolation[] _outputIsolationLevels = new[]
    {
      VirtualNodeIsolation.Full,
      VirtualNodeIsolation.WriteCopy,
      VirtualNodeIsolation.Merge
    };
    private VirtualNodeIsolation? _isolationLevel;

    /// <summary>
    /// Creates a new instance of the Output configuration section.
    /// </summary>
    /// <param name="config">the configuration object to act as the parent.</param>
    public Output(Configuration config)
    {
      _config = config;
      BraretroExeOutputOptions = new BraretroExeOutputOptions(config);
      DiagnosticMode = false;
      _fChanged = false;
    }

    #region IConfigHandler

    /// <summary>
    /// Returns the name of this configuration section.
    /// </summary>
    public string Name
    {
      get { return "Output"; }
    }

    /// <summary>
    /// Indicates whether the configuration section has change since it was last loaded, saved, or reset.
    /// </summary>
    public bool Changed
    {
      get { return _fChanged || BraretroExeOutputOptions.Changed; }
    }

    /// <summary>
    /// Loads the output configuration section from an xml file.
    /// </summary>
    /// <param name="reader">the reader object used to read the xml fie</param>
    public void Load(XmlTextReader reader)
    {
      // A missing diagnosticMode attribute makes XmlConvert.ToBoolean throw.
      DiagnosticMode = XmlConvert.ToBoolean(reader.GetAttribute("diagnosticMode"));
      IsolationLevel = _ParseIsolationLevel(reader.GetAttribute("isolationLevel"));
      BraretroExeOutputOptions = new BraretroExeOutputOptions(_config);
      BraretroExeOutputOptions.Load(reader);
    }

    /// <summary>
    /// Saves the output configuration section to an xml file.
    /// </summary>
    /// <param name="writer">the writer object used to save the xml file.</param>
    public void Save(XmlTextWriter writer)
    {
      writer.WriteAttributeString("diagnosticMode", XmlConvert.ToString(DiagnosticMode));
      // The options write the isolationLevel attribute, Output's own level when it is set.
      BraretroExeOutputOptions.Save(writer);
    }

    /// <summary>
    /// Reset the Changed value back to false.
    /// </summary>
    public void ResetChanged()
    {
      _fChanged = false;
      BraretroExeOutputOptions.ResetChanged();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Matches ignoring case and surrounding spaces; unknown text gives null instead of throwing.
    /// </summary>
    private static VirtualNodeIsolation? _ParseIsolationLevel(string value)
    {
      if (string.IsNullOrEmpty(value))
        return null;

      value = value.Trim();

      foreach (VirtualNodeIsolation isolationLevel in _outputIsolationLevels)
      {
        if (string.Equals(value, isolationLevel.ToString(), StringComparison.OrdinalIgnoreCase))
        {
          return isolationLevel;
        }
      }

      return null;
    }
    #endregion
  }
}
