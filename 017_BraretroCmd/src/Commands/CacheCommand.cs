/*
 * Console command, invoked as "cache" or "precache", that resolves the named images and precaches
 * executables for them. Option handlers set the force and font flags, and argument handling fills
 * the image list before the run begins. The run parses every name, resolves the set local-first,
 * and passes all flattened images except base or clean ones to ExecutablesCache.Precache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ManyConsole;

using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Images.Base;

namespace Braretro.Cmd.Commands
{
	public class CacheCommand : OutputCommand
	{
		private List<string> _images;
		private bool _force;
		private bool _fonts = true;

		public CacheCommand()
			: base(true)
		{
			IsCommand(new string[] { "cache", "precache" }, Braretro.Cmd.Properties.Resources.Cache_Command_Description, "");
			HasOption("f|force", Braretro.Cmd.Properties.Resources.Command_Cache_Force, (v) => { _force = true; });
			HasOption("no-fonts", Braretro.Cmd.Properties.Resources.Command_Cache_NoFonts, (v) => { _fonts = false; });
			AllowsAnyAdditionalArguments(Braretro.Cmd.Properties.Resources.Cache_Command_AdditionalArguments);
		}

		public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
		{
			if (remainingArguments.Length == 0)
				return new ManyConsole.ConsoleHelpError(Braretro.Cmd.Properties.Resources.DeleteContainer_Command_Parameters);

			// Names may be comma-separated within one argument and spread over several: "a,b c"
			// gives [a, b, c]. Empty pieces such as those in "a,,b" are dropped.
			_images = remainingArguments.SelectMany((arg) => arg.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
			return null;
		}

		public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
		{
			// A failure in the collected parse results ends the run with that failure, before any
			// download.
			Return<IEnumerable<Image>> imagesOrFail = Return.Collect(_images.Select((i) => Image.Parse(i)));
			if (imagesOrFail.IsFailure)
				return imagesOrFail.ToResult();


			var setOrFail = factory.GetImageDownloader(Verbosity.Verbose).DownloadRunnableImageSet(imagesOrFail.Value, Enumerable.Empty<Image>(), ImageFetchRule.LocalFirst, Isolation.IsolationLevel.WriteCopy, null, false, false, false);
			if (setOrFail.IsFailure)
				return setOrFail.ToResult();

			// IsCleanOrBase is called with its default, so base and clean images under either the
			// windows or the peltelor namespace are left out.
			ExecutablesCache.Precache(setOrFail.Value.ImagesFlattened.Where((i) => !BaseImage.IsCleanOrBase(i.Source.Namespace, i.Source.Name)), _force, _fonts, lineOutput);

			return Result.Success();
		}
	}
}
