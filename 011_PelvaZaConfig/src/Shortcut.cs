/*
 * Models one node of a layer's shortcut tree. A node is either a folder holding child nodes or a
 * shortcut pointing at a startup file, with arguments, show mode, description, working directory
 * and icon. Each setter that changes a value marks the layer's configuration as changed, while
 * Load writes fields directly so reading XML does not. The Target setter, Load and
 * _AddSelfToTarget keep the target's shortcut list in step with this node, and Delete undoes those
 * links. Paths are built by walking Parent links up to the top.
 */
using System.Text;
using System.Xml;
using PelvaZa.Config.Properties;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Config
{
  public class Shortcut
  {
    public Layer Layer
    {
      get
      {
        return _layer;
      }
    }
    private Layer _layer;

    public string Filename
    {
      get
      {
        return _sFilename;
      }
      set
      {
        if (value != _sFilename)
        {
          _layer.Config.MarkChanged();
          _sFilename = value;
        }
      }
    }
    private string _sFilename;

    public StartupFile Target
    {
      get
      {
        return _target;
      }
      // Setting a target also registers this shortcut in the target's shortcut list and takes
      // it out of the old target's list.
      set
      {
        if (value != _target)
        {
          _layer.Config.MarkChanged();
          if (_target != null)
          {
            _target.Shortcuts.Remove(this);
          }
          _target = value;
          _AddSelfToTarget();
        }
      }
    }
    private StartupFile _target = null;

    public string Arguments
    {
      get
      {
        return _sArguments;
      }
      set
      {
        if (value != _sArguments)
        {
          _layer.Config.MarkChanged();
          _sArguments = value;
        }
      }
    }
    private string _sArguments;

    public short ShowCmd
    {
      get
      {
        return _wShowCmd;
      }
      set
      {
        if (value != _wShowCmd)
        {
          _layer.Config.MarkChanged();
          _wShowCmd = value;
        }
      }
    }

    private short _wShowCmd;

    public string Description
    {
      get
      {
        return _sDescription;
      }
      set
      {
        if (value != _sDescription)
        {
          _layer.Config.MarkChanged();
          _sDescription = value;
        }
      }
    }
    private string _sDescription;

    public string WorkingDirectory
    {
      get
      {
        return _sWorkingDirectory;
      }
      set
      {
        if (value != _sWorkingDirectory)
        {
          _layer.Config.MarkChanged();
          _sWorkingDirectory = value;
        }
      }
    }
    private string _sWorkingDirectory;

    public ResourceIcon ResourceIcon
    {
      get
      {
        return _resourceIcon;
      }
      set
      {
        if (value != _resourceIcon)
        {
          _layer.Config.MarkChanged();
          _resourceIcon = value;
        }
      }
    }
    private ResourceIcon _resourceIcon = null;

    public ShortcutCollection Children
    {
      get { return _alChildren; }
    }
    private ShortcutCollection _alChildren;

    public bool Folder
    {
      get
      {
        return _fFolder;
      }
      set
      {
        if (value != _fFolder)
        {
          _layer.Config.MarkChanged();
          _fFolder = value;
        }
      }
    }
    private bool _fFolder;

    /// <summary>
    /// True only for a folder with at least one direct child that is not a folder. Nested folders
    /// are not searched.
    /// </summary>
    public bool Shortcuts
    {
      get
      {
        if (Folder)
        {
          foreach (Shortcut shortcut in Children)
          {
            if (!shortcut.Folder)
              return true;
          }
        }
        return false;
      }
    }

    public Shortcut Parent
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
    private Shortcut _parent;

    /// <summary>
    /// A node with no parent is treated as a top-level entry.
    /// </summary>
    public bool System
    {
      get { return _parent == null; }
    }

    /// <summary>
    /// A new node starts as a non-folder with empty strings, no icon, no target and show mode 1,
    /// which is one of the three values Load accepts.
    /// </summary>
    public Shortcut(Layer layer, Shortcut parent)
    {
      _layer = layer;
      _alChildren = new ShortcutCollection(layer, this);
      _sFilename = "";
      _sArguments = "";
      _wShowCmd = 1;
      _sDescription = "";
      _sWorkingDirectory = "";
      _resourceIcon = null;
      _fFolder = false;
      _parent = parent;
    }

    /// <summary>
    /// Deletes depth first. The loop keeps taking index 0 because each child's Delete removes it
    /// from this list through its Parent link. The node then leaves its parent's children and its
    /// target's shortcut list.
    /// </summary>
    public void Delete()
    {
      if (_fFolder)
      {
        while (_alChildren.Count > 0)
        {
          _alChildren[0].Delete();
        }
      }

      if (_parent != null)
      {
        _parent.Children.Remove(this);
      }

      if (_target != null)
      {
        _target.Shortcuts.Remove(this);
      }
    }

    /// <summary>
    /// Joins the file names from the top ancestor down with backslashes. For example, a shortcut
    /// Run in folder App under Programs Menu gives Programs Menu\App\Run.
    /// </summary>
    public string GetMsiPath()
    {
      StringBuilder sbPath = new StringBuilder(_sFilename);

      for (Shortcut parent = Parent; parent != null; parent = parent.Parent)
      {
        sbPath.Insert(0, '\\');
        sbPath.Insert(0, parent.Filename);
      }

      return sbPath.ToString();
    }

    /// <summary>
    /// Picks the first name not already used by a direct child, comparing case-sensitively. If the
    /// resource name N is taken, N2 is tried, then N3 and so on. Setting Filename and Folder on the
    /// new node marks the configuration changed, as does the add.
    /// </summary>
    public Shortcut AddNewFolder()
    {
      Shortcut folder = new Shortcut(_layer, this);
      string sNewFolderName = Resources.VmFilesystemNewFolder;
      string sProposedName = sNewFolderName;
      int iNum = 2;
      while (true)
      {
        bool fAlreadyExists = false;
        foreach (Shortcut shortcut in _alChildren)
        {
          if (shortcut.Filename == sProposedName)
          {
            fAlreadyExists = true;
            break;
          }
        }
        if (!fAlreadyExists)
          break;
        sProposedName = sNewFolderName + iNum.ToString();
        iNum++;
      }

      folder.Filename = sProposedName;
      folder.Folder = true;

      _alChildren.Add(folder);

      return folder;
    }

    /// <summary>
    /// Does the same walk as GetMsiPath and then prefixes the Shortcuts root name, so the example
    /// there becomes Shortcuts\Programs Menu\App\Run.
    /// </summary>
    public string GetFullPath()
    {
      StringBuilder sbPath = new StringBuilder(Filename);

      for (Shortcut p = Parent; p != null; p = p.Parent)
      {
        sbPath.Insert(0, '\\');
        sbPath.Insert(0, p.Filename);
      }

      sbPath.Insert(0, '\\');
      sbPath.Insert(0, ShortcutCollection.Shortcuts);

      return sbPath.ToString();
    }

    /// <summary>
    /// Copies this node's own values into the given node through its setters, so changes are marked
    /// on that node's layer. Children are not copied here, and the icon goes through
    /// ResourceIcon.Copy.
    /// </summary>
    public void CopyMembers(Shortcut shortcut)
    {
      shortcut.Arguments = Arguments;
      shortcut.Description = Description;
      shortcut.Filename = Filename;
      shortcut.Folder = Folder;
      if (ResourceIcon != null)
        shortcut.ResourceIcon = ResourceIcon.Copy();
      shortcut.ShowCmd = ShowCmd;
      // The Target setter already adds the shortcut to the target's list, so the Add below only
      // runs when it is not listed yet.
      shortcut.Target = Target;
      if (shortcut.Target != null && !shortcut.Target.Shortcuts.Contains(shortcut))
      {
        shortcut.Target.Shortcuts.Add(shortcut);
      }

      shortcut.WorkingDirectory = WorkingDirectory;
    }

    /// <summary>
    /// The element name alone decides the kind: Shortcut or Folder, and anything else throws. A
    /// folder reads only its name and then its child elements, so any other attributes on it are
    /// ignored.
    /// </summary>
    public void Load(XmlTextReader reader, string sLoadedVersion)
    {
      if (reader.Name == "Shortcut")
        _fFolder = false;
      else if (reader.Name == "Folder")
        _fFolder = true;
      else
        throw new System.Exception("Exception parsing the shortcuts.");

      string sName = reader.GetAttribute("name");
      if (sName != null)
      {
        _sFilename = sName;
      }

      if (_fFolder)
      {
        _alChildren = new ShortcutCollection(_layer, this);
        _alChildren.Load(reader, this);
        return;
      }

      string sTargetPath = reader.GetAttribute("targetPath");
      if (sTargetPath != null)
      {
        string sTargetParameter = reader.GetAttribute("targetParameter");
        // The target is resolved from path and parameter through the configuration's startup
        // files, and this node is then listed on it.
        _target = _layer.Config.StartupFiles.GetStartupFileFromPath(sTargetPath, sTargetParameter);
        _AddSelfToTarget();
      }

      string sArguments = reader.GetAttribute("arguments");
      if (sArguments != null)
      {
        _sArguments = sArguments;
      }

      string sShowCmd = reader.GetAttribute("showCmd");
      if (sShowCmd != null)
      {
        // A non-numeric value makes short.Parse throw, and a number other than 1, 3 or 7 is
        // rejected.
        _wShowCmd = short.Parse(sShowCmd);
        if (_wShowCmd != 1 && _wShowCmd != 3 && _wShowCmd != 7)
        {
          throw new System.Exception("Unknown value for ShowCmd");
        }
      }

      string sDescription = reader.GetAttribute("description");
      if (sDescription != null)
      {
        _sDescription = sDescription;
      }

      string sWorkingDirectory = reader.GetAttribute("workingDirectory");
      if (sWorkingDirectory != null)
      {
        _sWorkingDirectory = sWorkingDirectory;
      }

      // Empty element? Just bail out.
      if (reader.IsEmptyElement)
        return;

      // Each nested element is loaded as the icon, so the last one wins. The first end element
      // ends this shortcut.
      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.Element)
        {
          _resourceIcon = ResourceIcon.Load(reader);
        }
        else if (reader.NodeType == XmlNodeType.EndElement)
        {
          break;
        }
      }
    }

    /// <summary>
    /// Folders write only their name and children. For shortcuts, the target attributes appear only
    /// when a target is set, which lets Load leave the target empty when targetPath is missing.
    /// </summary>
    public void Save(XmlTextWriter writer)
    {
      if (_fFolder)
      {
        writer.WriteStartElement("Folder");
        writer.WriteAttributeString("name", _sFilename);
        _alChildren.Save(writer);
        writer.WriteEndElement();
        return;
      }

      writer.WriteStartElement("Shortcut");
      writer.WriteAttributeString("name", _sFilename);

      if (_target != null)
      {
        writer.WriteAttributeString("targetPath", _target.FullPath);
        writer.WriteAttributeString("targetParameter", _target.Tag);
      }

      writer.WriteAttributeString("arguments", _sArguments);
      writer.WriteAttributeString("showCmd", _wShowCmd.ToString());
      writer.WriteAttributeString("description", _sDescription);
      writer.WriteAttributeString("workingDirectory", _sWorkingDirectory);
      ResourceIcon.Save(writer, _resourceIcon);
      writer.WriteEndElement();
    }

    /// <summary>
    /// Adds this node to the target's list only once, so repeated calls do not duplicate it.
    /// </summary>
    private void _AddSelfToTarget()
    {
      if (_target != null)
      {
        if (!_target.Shortcuts.Contains(this))
        {
          _target.Shortcuts.Add(this);
        }
      }
    }

    /// <summary>
    /// Sorting starts at this node's children, and the collection sort recurses further down.
    /// </summary>
    internal void Sort()
    {
      _alChildren.Sort();
    }
  }
}
