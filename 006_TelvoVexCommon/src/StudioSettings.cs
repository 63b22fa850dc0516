using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TelvoVex.Common
{
	/// <summary>
	/// The studio's settings: StudioSettings.xml beside the program, read by MainVersion.Init(),
	/// and its branding images (the Branding folder beside it).
	/// </summary>
	public class StudioSettings : CommonSettings
	{
		public const string FileName = "StudioSettings.xml";

		public static readonly StudioSettings MainVersion = new StudioSettings();

		private static string _ProgramDirectory()
		{
			return Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(StudioSettings).Assembly).Location);
		}

		/// <summary>
		/// Installs these settings and reads the settings file beside the program, when there is one.
		/// </summary>
		public void Init()
		{
			Init(Path.Combine(_ProgramDirectory(), FileName));
		}

		public void Init(string path)
		{
			SetAppSettings(this);
			if (File.Exists(path))
			{
				Load(path);
			}
		}

		public static class BrandingImages
		{
			public const string AppIconName = "App.ico";

			public static string Directory
			{
				get { return Path.Combine(_ProgramDirectory(), "Branding"); }
			}

			/// <summary>The path of the named image (name.png), whether or not it exists.</summary>
			public static string GetImagePath(string name)
			{
				return Path.Combine(Directory, name + ".png");
			}

			/// <summary>The named image, or null when the file is missing.</summary>
			public static Image GetImage(string name)
			{
				var path = GetImagePath(name);
				return File.Exists(path) ? Image.FromFile(path) : null;
			}

			public static bool HasAppIcon()
			{
				return File.Exists(Path.Combine(Directory, AppIconName));
			}

			public static Icon GetAppIcon()
			{
				return new Icon(Path.Combine(Directory, AppIconName));
			}
		}
	}
}
