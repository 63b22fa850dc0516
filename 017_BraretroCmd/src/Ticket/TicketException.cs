/*
 * Login ticket errors. All share error code -4 from TicketException and differ only in message:
 * login-required text when the ticket is missing, a resource string when it is invalid.
 */
namespace Braretro.Cmd.Ticket;

using System;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Properties;

public class TicketException : ErrorMsgException
{
    public override int Code => -4;

    public TicketException(string message, Exception innerException) : base(message, innerException)
    { }
}

public class TicketMissingException : TicketException
{
    public TicketMissingException(Exception innerException) : base(LoginUtils.LoginRequiredMessage(), innerException)
    { }
}

public class TicketInvalidException : TicketException
{
    public TicketInvalidException(Exception innerException) : base(Resources.Error_LoginTicketInvalid, innerException)
    { }
}
