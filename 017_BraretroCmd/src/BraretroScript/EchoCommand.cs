/*
 * Wraps one message as a command that prints back as echo followed by that message.
 */
namespace Braretro.Cmd.BraretroScript
{
	public class EchoCommand : Command
	{
		public string Message { get; private set; }
		public EchoCommand(string message)
		{
			Message = message;
		}

		public override string ToString()
		{
			return "echo " + Message;
		}
	}
}
