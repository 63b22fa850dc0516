/*
 * Describes one named command under a ProgId: command name, target, arguments and whether it is
 * the default. Setters that change a value mark the layer's configuration as changed, and the
 * string setters store null as empty. Load and Save map the fields to attributes of a Verb
 * element, and CompareTo orders verbs field by field.
 */
using System;
using System.Xml;

namespace PelvaZa.Config
{
  public class Verb : IComparable<Verb>
  {
    public const string XmlName = "Verb";

    public Layer Layer
    {
      get
      {
        return _layer;
      }
    }
    private readonly Layer _layer;

    public string Name
    {
      get
      {
        return _sName;
      }
      set
      {
        if (value != _sName)
        {
          _layer.Config.MarkChanged();
          _sName = value;
        }
      }
    }
    private string _sName;

    public string CommandName
    {
      get
      {
        // Load can store null here straight from a missing attribute, so the getter maps it to
        // empty.
        return _sCommandName ?? string.Empty;
      }
      set
      {
        string sCmd = value == null ? string.Empty : value;
        if (sCmd != _sCommandName)
        {
          _layer.Config.MarkChanged();
          _sCommandName = sCmd;
        }
      }
    }
    private string _sCommandName;

    public string Target
    {
      get
      {
        return _sTarget == null ? string.Empty : _sTarget;
      }
      set
      {
        string sTarget = value == null ? string.Empty : value;
        if (sTarget != _sTarget)
        {
          _layer.Config.MarkChanged();
          _sTarget = sTarget;
        }
      }
    }
    private string _sTarget;

    public string Arguments
    {
      get
      {
        return _sArguments ?? string.Empty;
      }
      set
      {
        string sArgs = value == null ? string.Empty : value;
        if (sArgs != _sArguments)
        {
          _layer.Config.MarkChanged();
          _sArguments = sArgs;
        }
      }
    }
    private string _sArguments;

    public bool Default
    {
      get
      {
        return _fDefault;
      }
      set
      {
        if (value != _fDefault)
        {
          _layer.Config.MarkChanged();
          _fDefault = value;
        }
      }
    }
    private bool _fDefault;

    public ProgId Parent
    {
      get
      {
        return _parent;
      }
      set
      {
        if (value != _parent)
        {
          _layer.Config.MarkChanged();
          _parent = value;
        }
      }
    }
    private ProgId _parent;

    public Verb(Layer layer, ProgId parent)
    {
      _layer = layer;
      _parent = parent;
      _sName = "";
      _sCommandName = "";
      _sTarget = "";
      _sArguments = "";
      _fDefault = false;
    }

    /// <summary>
    /// The initializer runs the new verb's setters. Because the constructor already set every field
    /// to empty or false, only values that differ mark the new layer's configuration as changed.
    /// </summary>
    public Verb Copy(Layer layer, ProgId newParent)
    {
      return new Verb(layer, newParent)
               {
                 Arguments = _sArguments,
                 CommandName = _sCommandName,
                 Default = _fDefault,
                 Target = _sTarget,
                 Name = _sName
               };
    }

    /// <summary>
    /// Requires a parent ProgId; the verb only leaves the parent's list.
    /// </summary>
    public void Delete()
    {
      _parent.Verbs.Remove(this);
    }

    private const string c_sNameAttribute = "name";
    private const string c_sCommandAttribute = "command";
    private const string c_sTargetAttribute = "target";
    private const string c_sArgumentsAttribute = "arguments";
    private const string c_sDefaultAttribute = "default";

    /// <summary>
    /// Appends the name to the parent's path with a backslash, so parent path P and verb open give
    /// P\open.
    /// </summary>
    public string GetFullPath()
    {
      return String.Format("{0}\\{1}", _parent.GetFullPath(), Name);
    }

    /// <summary>
    /// Fields are set directly, so loading does not mark a change, and a missing attribute leaves
    /// its field null.
    /// </summary>
    public void Load(XmlTextReader reader)
    {
      _sName = reader.GetAttribute(c_sNameAttribute);
      _sCommandName = reader.GetAttribute(c_sCommandAttribute);
      _sTarget = reader.GetAttribute(c_sTargetAttribute);
      _sArguments = reader.GetAttribute(c_sArgumentsAttribute);
      string sDefault = reader.GetAttribute(c_sDefaultAttribute);
      if (sDefault != null)
      {
        _fDefault = XmlConvert.ToBoolean(sDefault);
      }
      else
      {
        _fDefault = false;
      }
    }

    public void Save(XmlTextWriter writer)
    {
      writer.WriteStartElement(XmlName);
      writer.WriteAttributeString(c_sNameAttribute, _sName);
      writer.WriteAttributeString(c_sCommandAttribute, _sCommandName);
      writer.WriteAttributeString(c_sTargetAttribute, _sTarget);
      writer.WriteAttributeString(c_sArgumentsAttribute, _sArguments);
      // The default attribute is written only when true, matching Load, which treats a missing
      // attribute as false.
      if (_fDefault)
      {
        writer.WriteAttributeString(c_sDefaultAttribute, XmlConvert.ToString(_fDefault));
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// Orders by name, then command name, both ignoring case, then arguments and target, compared
    /// with case. A null other sorts after this verb. For example, open and Open tie on name and
    /// fall through to the command name.
    /// </summary>
    public int CompareTo(Verb other)
    {
      if (other == null)
      {
        return -1;
      }

      int iComp = String.Compare(_sName, other.Name, true);
      if (iComp != 0)
      {
        return iComp;
      }

      iComp = String.Compare(_sCommandName, other.CommandName, true);
      if (iComp != 0)
      {
        return iComp;
      }

      iComp = String.Compare(_sArguments, other.Arguments);
      if (iComp != 0)
      {
        return iComp;
      }

      iComp = String.Compare(_sTarget, other.Target);
      if (iComp != 0)
      {
        return iComp;
      }

      // When only Default differs, the default verb sorts first.
      if (_fDefault != other.Default)
      {
        return _fDefault ? -1 : 1;
      }

      return 0;
    }
  }
}
