/*
 * An ErrorMsgException for an expired ticket, passing its message and inner exception unchanged to
 * the base constructor.
 */
using System;
using System.Xml.Serialization;
using System.Xml.XPath;
using Newtonsoft.Json;
using Braretro.Cmd.Commands;

namespace Braretro.Cmd.Ticket
{
	public class TicketExpiredException : ErrorMsgException
	{
		public TicketExpiredException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
