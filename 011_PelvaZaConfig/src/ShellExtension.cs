/*
 * Describes one shell context-menu entry owned by a Layer, in one of two shapes. One is a menu
 * item with a description, a command and an optional icon path; the other is a handler given by an
 * IID, a DLL path and extra files. Both shapes share one ShellExtension XML element whose
 * attributes are written only when non-empty and read back as null when absent. Setters report
 * each real change to the layer's Configuration, while Load assigns fields directly, so a freshly
 * loaded extension leaves the configuration unchanged. CompareTo orders instances field by field
 * across every field.
 */
using System;
using System.Collections.Generic;
using PelvaZa.Config;
using System.Xml;
using System.IO;

namespace PelvaZa.Config
{
	// Shell Extensions:
	//   Profiles:
	//     Windows Registry Editor Version 5.00
	//     [HKEY_CLASSES_ROOT\Folder\shell\Test]
	//     "Icon"="c:\\windows\\system32\\notepad.exe"
	//     [HKEY_CLASSES_ROOT\Folder\shell\Test\command]
	//     @="c:\\windows\\system32\\notepad.exe /arg=test \"%V\""
	//   Config file shell-extension elements:
	//       <ShellExtension description="Extension 1" command="explorer .\&quot;%V&quot;" />
	//       <ShellExtension description="The first extension" command="\\layers\layer-0\app\file.exe" />
	//       <ShellExtension description="The second extension with icon" command="\\layers\layer-0\app\file.exe" iconPath="\\layers\layer-0\app\file.ico" />
	//   XmlShellExtensions element:
	//     <XmlShellExtensions>
	//      <ShellExtension description="Extension 1" command="explorer .\&quot;%V&quot;" />
	//      <ShellExtension description="The first extension" command="\\layers\layer-0\app\file.exe" />
	//      <ShellExtension description="The second extension with icon" command="\\layers\layer-0\app\file.exe" iconPath="\\layers\layer-0\app\file.ico" />
	//     </XmlShellExtensions>
	public class ShellExtension : IComparable<ShellExtension>
	{
		public const string XmlName = "ShellExtension";

		private const string c_DescriptionAttribute = "description";
		private const string c_CommandAttribute = "command";
		private const string c_IconPathAttribute = "iconPath";

		private const string c_IIDAttribute = "iid";
		private const string c_DllPathAttribute = "dllPath";
		private const string c_AdditionalFilesAttribute = "additionalFiles";

		/// <summary>
		/// Fixed at construction. The setters dereference its Config, so the layer must be non-null
		/// before any property is assigned.
		/// </summary>
		private readonly Layer _layer;
		private string _iid;
		private string _dllPath;
		private List<string> _additionalFiles;
		private string _desc;
		private string _command;
		private string _icon;

		/// <summary>
		/// Retrieves the layer associated with this extension
		/// </summary>
		public Layer Layer
		{
			get { return _layer; }
		}

		/// <summary>
		/// GUID
		/// </summary>
		public string IID
		{
			get { return _iid; }
			set
			{
				if (value != _iid) { _layer.Config.MarkChanged(); _iid = value; }
			}
		}

		/// <summary>
		/// Path to COM DLL
		/// </summary>
		public string DllPath
		{
			get { return _dllPath; }
			set
			{
				if (value != _dllPath) { _layer.Config.MarkChanged(); _dllPath = value; }
			}
		}

		/// <summary>
		/// Additional Layer files
		/// </summary>
		public List<string> AdditionalFiles
		{
			get { return _additionalFiles; }
			set
			{
				// Compares list references, not contents, so editing the list returned by the
				// getter does not mark the configuration changed.
				if (value != _additionalFiles) { _layer.Config.MarkChanged(); _additionalFiles = value; }
			}
		}

		/// <summary>
		/// Extension description as it will appear in the context menu
		/// </summary>
		public string Description
		{
			get { return _desc; }
			set
			{
				if (value != _desc) { _layer.Config.MarkChanged(); _desc = value; }
			}
		}

		/// <summary>
		/// Extension command
		/// </summary>
		public string Command
		{
			get { return _command; }
			set
			{
				if (value != _command) { _layer.Config.MarkChanged(); _command = value; }
			}
		}

		/// <summary>
		/// Optional icon path
		/// </summary>
		public string IconPath
		{
			get { return _icon; }
			set { if (value != _icon) { _layer.Config.MarkChanged(); _icon = value; } }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="layer"></param>
		internal ShellExtension(Layer layer)
		{
			// Starts as an empty list rather than null; Save, CompareTo and CreateCopy read its
			// Count or iterate it.
			_layer = layer;
			_additionalFiles = new List<string>();
		}

		/// <summary>
		/// Goes through the setters, so any non-null argument differs from the initial null and
		/// marks the layer's configuration changed.
		/// </summary>
		public static ShellExtension CreateContextMenuItem(Layer layer, string description, string command, string iconPath)
		{
			return new ShellExtension(layer) { Description = description, Command = command, IconPath = iconPath };
		}

		/// <summary>
		/// A null additionalFiles leaves the list empty. Otherwise entries are appended in order
		/// through the getter, which bypasses the change check.
		/// </summary>
		public static ShellExtension CreateContextMenuHandler(Layer layer, string iid, string dllPath, IEnumerable<string> additionalFiles)
		{
			ShellExtension ext = new ShellExtension(layer);
			ext.IID = iid;
			ext.DllPath = dllPath;
			if (additionalFiles != null)
			{
				ext.AdditionalFiles.AddRange(additionalFiles);
			}
			return ext;
		}

		/// <summary>
		/// Creates copy
		/// </summary>
		/// <param name="layer"></param>
		/// <returns></returns>
		public virtual ShellExtension CreateCopy(Layer layer)
		{
			// The copy belongs to the given layer, which may differ from this one. Assigning
			// through setters marks that layer's configuration changed for each non-null field.
			ShellExtension copy = new ShellExtension(layer);
			foreach (string file in AdditionalFiles)
			{
				copy.AdditionalFiles.Add(file);
			}
			copy.DllPath = this.DllPath;
			copy.IID = this.IID;
			copy.Description = Description;
			copy.Command = Command;
			copy.IconPath = IconPath;
			return copy;
		}

		public void Load(XmlTextReader reader)
		{
			// Missing attributes yield null. Additional files are split on ';' and appended to
			// whatever the list already holds, so "a.dll;b.dll" adds two entries and
			// "a.dll;;b.dll" adds three, one of them empty.
			this._dllPath = reader.GetAttribute(c_DllPathAttribute);
			this._iid = reader.GetAttribute(c_IIDAttribute);
			string additionalFilesValue = reader.GetAttribute(c_AdditionalFilesAttribute);
			if (!string.IsNullOrEmpty(additionalFilesValue))
			{
				this._additionalFiles.AddRange(additionalFilesValue.Split(';'));
			}

			_desc = reader.GetAttribute(c_DescriptionAttribute);
			_command = reader.GetAttribute(c_CommandAttribute);
			_icon = reader.GetAttribute(c_IconPathAttribute);
		}

		public void Save(XmlTextWriter writer)
		{
			// Writes a whole element, start and end tags included. Empty strings are skipped, so a
			// description of "" is saved as absent and loads back as null.
			writer.WriteStartElement(XmlName);
			if (!string.IsNullOrEmpty(_dllPath))
			{
				writer.WriteAttributeString(c_DllPathAttribute, _dllPath);
			}
			if (!string.IsNullOrEmpty(_iid))
			{
				writer.WriteAttributeString(c_IIDAttribute, _iid);
			}
			if (_additionalFiles.Count > 0)
			{
				// Joined with ';' to mirror the split in Load, so a file name containing ';' comes
				// back as two entries.
				string additionalFilesValue = String.Join(";", this._additionalFiles.ToArray());
				writer.WriteAttributeString(c_AdditionalFilesAttribute, additionalFilesValue);
			}

			if (!string.IsNullOrEmpty(_desc))
			{
				writer.WriteAttributeString(c_DescriptionAttribute, _desc);
			}

			if (!string.IsNullOrEmpty(_command))
			{
				writer.WriteAttributeString(c_CommandAttribute, _command);
			}

			if (!string.IsNullOrEmpty(_icon))
			{
				writer.WriteAttributeString(c_IconPathAttribute, _icon);
			}

			writer.WriteEndElement();
		}

		public int CompareTo(ShellExtension other)
		{
			// string.Compare orders null before any non-null string, so handlers with an IID sort
			// after plain menu items that have none.
			int result = string.Compare(_iid, other._iid);
			if (result != 0)
			{
				return result;
			}
			result = string.Compare(_dllPath, other._dllPath);
			if (result != 0)
			{
				return result;
			}
			// A shorter list sorts first regardless of contents, so ["z"] comes before ["a", "b"].
			if (_additionalFiles.Count < other._additionalFiles.Count)
			{
				return -1;
			}
			if (_additionalFiles.Count > other._additionalFiles.Count)
			{
				return 1;
			}
			for (int i = 0; i < _additionalFiles.Count; i++)
			{
				result = _additionalFiles[i].CompareTo(other._additionalFiles[i]);
				if (result != 0)
				{
					return result;
				}
			}

			result = string.Compare(_desc, other._desc);
			if (result != 0)
			{
				return result;
			}
			result = string.Compare(_command, other._command);
			if (result != 0)
			{
				return result;
			}
			result = string.Compare(_icon, other._icon);
			if (result != 0)
			{
				return result;
			}

			return 0;
		}
	}
}
