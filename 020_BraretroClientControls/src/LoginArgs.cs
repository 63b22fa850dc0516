/*
 * Bundles the server address, user name, password, ticket and remember-me flag into one object;
 * note the constructor takes the password before the ticket.
 */
namespace Braretro.Client.Controls
{
    using System;

    internal class LoginArgs
    {
        public Uri Server;
        public string User;
        public string Ticket;
        public string Password;
        public bool RememberMe;

        public LoginArgs(Uri server, string user, string pw, string ticket, bool rememberMe)
        {
            this.Server = server;
            this.User = user;
            this.Password = pw;
            this.Ticket = ticket;
            this.RememberMe = rememberMe;
        }
    }
}
