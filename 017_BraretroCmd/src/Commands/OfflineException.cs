/*
 * Error whose message is the resource-defined offline error text.
 */
namespace Braretro.Cmd.Commands
{
	public class OfflineException : ErrorMsgException
	{
		public OfflineException() : base(Properties.Resources.Command_Offline_Error)
		{

		}
	}
}
