/*
 * Turns images into a run target: AddRunTargetArgs enumerates the stored sequence when called and
 * adds one argument, each image's full print identifier joined by commas.
 */
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Install
{
	public class ImageRunTarget : RunTarget
	{
        IEnumerable<Image> _Images;
		public ImageRunTarget(IEnumerable<Image> images)
		{
			_Images = images;
		}

		#region RunTarget Members

		public void AddRunTargetArgs(List<string> args)
		{
            var idents = string.Join(",",_Images.Select(i => i.PrintIdentifierFull));
			args.Add(idents);
		}

		#endregion
	}
}
