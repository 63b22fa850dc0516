/*
 * Shows the standard Windows Forms open-file, multi-file, save-file and folder dialogs behind
 * static delegate fields, and parses Windows Forms filter strings into name and pattern pairs.
 * Callers invoke the public fields, such as FileDialogs.OpenFile, rather than the private methods,
 * so each field can be reassigned to another method with the same signature. Each dialog's title
 * or description starts with the product name and a separator, and falls back to a generic suffix
 * when no title is given. A cancelled dialog returns null.
 */
namespace TelvoVex.UI.Interop
{
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Forms;
	using System.IO;
	using Microsoft.WindowsAPICodePack.Dialogs;
	using TelvoVex.Common;
	using TelvoVex.UI.Controls;

	public static class FileDialogs
	{
		//---------------------------------------------------------------------
		#region Public nested types
		//---------------------------------------------------------------------

		public delegate string OpenFolderMethod(WindowOrForm owner, string title, string defaultPath);
		public delegate string OpenFileMethod(WindowOrForm owner, string title, string filters, string defaultPath);
		public delegate string[] OpenMultiFileMethod(WindowOrForm owner, string title, string filters, string defaultPath);
		public delegate string SaveFileMethod(WindowOrForm owner, string title, string filters, string defaultPath);

		/// <summary>
		/// One entry of a parsed filter string: the display name without its trailing pattern, and
		/// the pattern itself.
		/// </summary>
		public class FileFilter
		{
			public string Name { get; private set; } 
			public string Pattern { get; private set; }

			public FileFilter(string name, string pattern)
			{
				this.Name = name;
				this.Pattern = pattern;
			}
		}

		#endregion
		//---------------------------------------------------------------------
		#region Public members
		//---------------------------------------------------------------------

		public static OpenFolderMethod OpenFolder = FileDialogs._OpenFolderWithForms;
		/// <summary>
		/// These fields are public and writable, so assigning another method here changes what
		/// every caller of FileDialogs.OpenFile gets.
		/// </summary>
		public static OpenFileMethod OpenFile = FileDialogs._OpenFileWithForms;
		public static OpenMultiFileMethod OpenMultiFile = FileDialogs._OpenMultiFileWithForms;
		public static SaveFileMethod SaveFile = FileDialogs._SaveFileWithForms;

		/// <summary>
		/// Parses a winforms style file filter description into a list of file filters.
		/// </summary>
		/// <param name="winformsFileFilters">A winforms style file filter description.</param>
		/// <returns>A list of file filters, comprised of their name and pattern.</returns>
		public static List<FileFilter> ParseFileFilters(string winformsFileFilters)
		{
			// A null or empty input yields an empty list rather than an error.
			List<FileFilter> filters = new List<FileFilter>();
			// Expected format: "Name 1 (Filter 1)|Filter 1|Name 2 (Filter 2)|Filter 2|Name 3 (Filter 3)|Filter 3"
			if(!string.IsNullOrEmpty(winformsFileFilters))
			{
				const char delim = '|';
				string[] parts = winformsFileFilters.Split(delim);
				// Names and patterns alternate, so an odd part count means a name has no pattern.
				// A trailing bar adds an empty part, so an otherwise well-formed string that ends
				// in a bar also fails this check.
				if(0 != parts.Length % 2)
				{
					throw new ArgumentException("Invalid filter string");
				}
				// For "Images (*.png;*.jpg)|*.png;*.jpg|All files|*.*" there are four parts,
				// giving Images with *.png;*.jpg and All files with *.*. The second name has no
				// suffix to remove, so it is kept whole.
				for(int i = 0; i < parts.Length; i += 2)
				{
					/// The full name includes the filter after it in parenthesis. We need to remove that.
					/// We also need to make sure it exists exactly at the end in case the filter is
					/// duplicated in the name and wasn't put in by itself for some reason.
					string pattern = parts[i + 1];
					string filterSuffix = string.Format(" ({0})", pattern);
					string name = parts[i];
					// Compared case-insensitively, so "Text (*.TXT)" paired with *.txt still loses
					// its suffix.
					if(name.EndsWith(filterSuffix, StringComparison.OrdinalIgnoreCase))
					{
						name = name.Substring(0, name.Length - filterSuffix.Length);
					}
					filters.Add(new FileFilter(name, pattern));
				}
			}
			return filters;
		}

		#endregion
		//---------------------------------------------------------------------
		#region Private methods
		//---------------------------------------------------------------------

		private static string _SaveFileWithForms(WindowOrForm owner, string title, string filters, string defaultPath)
		{
			// The using block disposes the dialog once the chosen name has been read.
			using(SaveFileDialog sfd = new SaveFileDialog())
			{
				sfd.Title = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator;
				if(!string.IsNullOrEmpty(title))
				{
					sfd.Title += title;
				}
				else
				{
					sfd.Title += "Select File";
				}
				sfd.Filter = filters;
				if(!string.IsNullOrEmpty(defaultPath))
				{
					// A path that is an existing folder opens the dialog there. Any other path,
					// including a file that does not exist yet, is placed in the file name box.
					if(Directory.Exists(defaultPath))
					{
						sfd.InitialDirectory = defaultPath;
					}
					else
					{
						sfd.FileName = defaultPath;
					}
				}
				// Only OK returns a name; Cancel or closing the dialog returns null, so callers
				// must check for null.
				if(sfd.ShowDialog() == DialogResult.OK)
				{
					return sfd.FileName;
				}
				return null;
			}
		}

		//---------------------------------------------------------------------
		private static string _OpenFileWithForms(WindowOrForm owner, string title, string filters, string defaultPath)
		{
			using(OpenFileDialog ofd = new OpenFileDialog())
			{
				ofd.Title = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator;
				if(!string.IsNullOrEmpty(title))
				{
					ofd.Title += title;
				}
				else
				{
					ofd.Title += "Select File";
				}
				ofd.Filter = filters;
				// Single selection, so FileName holds the only choice.
				ofd.Multiselect = false;
				ofd.ValidateNames = true;
				if(!string.IsNullOrEmpty(defaultPath))
				{
					if(Directory.Exists(defaultPath))
					{
						ofd.InitialDirectory = defaultPath;
					}
					else
					{
						ofd.FileName = defaultPath;
					}
				}
				if(ofd.ShowDialog() == DialogResult.OK)
				{
					return ofd.FileName;
				}
				return null;
			}
		}

		//---------------------------------------------------------------------
		private static string[] _OpenMultiFileWithForms(WindowOrForm owner, string title, string filters, string defaultPath)
		{
			using(OpenFileDialog ofd = new OpenFileDialog())
			{
				ofd.Title = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator;
				if(!string.IsNullOrEmpty(title))
				{
					ofd.Title += title;
				}
				else
				{
					ofd.Title += "Select File";
				}
				ofd.Filter = filters;
				// Multiple selection: FileNames returns every chosen file, while FileName would
				// give only one.
				ofd.Multiselect = true;
				ofd.ValidateNames = true;
				if(!string.IsNullOrEmpty(defaultPath))
				{
					if(Directory.Exists(defaultPath))
					{
						ofd.InitialDirectory = defaultPath;
					}
					else
					{
						ofd.FileName = defaultPath;
					}
				}
				if(ofd.ShowDialog() == DialogResult.OK)
				{
					return ofd.FileNames;
				}
				return null;
			}
		}

		//---------------------------------------------------------------------
		private static string _OpenFolderWithForms(WindowOrForm owner, string title, string defaultPath)
		{
			using(FolderBrowserDialog fbd = new FolderBrowserDialog())
			{
				fbd.Description = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator;
				if(!string.IsNullOrEmpty(title))
				{
					fbd.Description += title;
				}
				else
				{
					fbd.Description += "Select Folder";
				}
				// Unlike the file dialogs, this passes the default path straight through without
				// checking whether it exists.
				fbd.SelectedPath = defaultPath;
				fbd.ShowNewFolderButton = true;
				if(DialogResult.OK == fbd.ShowDialog())
				{
					return fbd.SelectedPath;
				}
				return null;
			}
		}

		//---------------------------------------------------------------------

		#endregion
	}
}
