/*
 * Signals a forbidden ticket, carrying the resource's forbidden-error message and the exception
 * that caused it.
 */
using System;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Ticket
{
    public class TicketForbiddenException : ErrorMsgException
    {
        public TicketForbiddenException(Exception innerException)
            : base(Resources.ErrorForbidden, innerException)
        {
        }
    }
}
