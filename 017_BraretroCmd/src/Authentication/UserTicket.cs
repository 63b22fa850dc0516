/*
 * Pairs a username with its ticket text, as returned by the login calls; both fields are readonly.
 */
namespace Braretro.Cmd.Authentication
{
    public class UserTicket
    {
        public readonly string Username;
        public readonly string Ticket;

        public UserTicket(string username, string ticket)
        {
            Username = username;
            Ticket = ticket;
        }
    }
}
