/*
 * Picks an unused image name in the "studio-temp" namespace on construction and removes that image
 * from local storage on Dispose. The constructor lists local images only once and appends "-2",
 * "-3" and so on to the name until nothing matches. Dispose logs a failed removal only when the
 * image still seems to exist, so a name that was never used for an image stays quiet.
 */
using System;
using System.Diagnostics;
using System.IO;
using Braretro.Cmd.Images;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common.Logging;
using Namespace = Braretro.Cmd.Images.Namespace;

namespace TelvoVex.Common.Container
{
	public class TemporaryImage : IDisposable
	{
		public Image Image { get; private set; }

		public TemporaryImage(string name = null)
		{
			if (String.IsNullOrEmpty(name))
			{
				name = Guid.NewGuid().ToString();
			}
			var existingImages = BraretroCli.GetImages();
			Image = Braretro.Cmd.Images.Image.Create("studio-temp", name, Release.Unspecified);
			{
				var dedupe = 2;
				// With no tag and exactTag false, any tag of the same name counts as taken. For
				// example, if "build" exists the loop tries "build-2" and then "build-3".
				while (BraretroCli.FindImage(Image, existingImages) != null)
				{
					var newName = name + "-" + dedupe;
					Image = Braretro.Cmd.Images.Image.Create("studio-temp", newName, Release.Unspecified);
					++dedupe;
				}
			}
		}

		public void Dispose()
		{
			string error;
			try
			{
				error = BraretroCli.RemoveImage(Image);
			}
			catch (Exception ex)
			{
				error = ex.Message;
			}
			// A null error means rmi succeeded.
			if (error == null)
				return;

			bool exists = false;
			try
			{
				exists = BraretroCli.ImageExists(Image);
			}
			catch (Exception)
			{
				// If the existence check itself fails, the image is assumed to still exist so that
				// the failed removal gets logged.
				exists = true;
			}
			if (exists)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Unable to remove temporary image {0}: {1}", Image.PrintIdentifierFull, error);
			}
		}
	}
}
