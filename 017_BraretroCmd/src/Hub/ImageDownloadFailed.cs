/*
 * Exception for failed image downloads, carrying either a resource message formatted with the
 * image and hash or a given message.
 */
using Braretro.Cmd;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Images;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Hub
{
	public class ImageDownloadFailed : ErrorMsgException
	{
		public ImageDownloadFailed(Image info, string hash) 
			: base(Resources.HubApi_DownloadFailed2, info, hash)
		{
		}

		public ImageDownloadFailed(string errorMsg) 
			: base(errorMsg)
		{
		}
	}
}
