using System;
using System.Xml;

namespace Braretro.Common.Shared
{
    /// <summary>
    /// This class represents a Dispatcher credential. All dispatchers have their 
    /// own ticket used to sign security requests.
    /// </summary>
    public class Credential
    {
        // Credential string data elements.
        private const string c_CredElementName = "Credential";
        private const string c_UsernameAttribName = "username";
        private const string c_TicketAttribName = "ticket";
        private const string c_TempUserAttribName = "isTempUser";

		private string _sUsername = string.Empty; // Username.
		private string _sTicket = string.Empty; // Ticket.

		// The Dispatcher this credential applies to.
		private ServiceTopology _server = null;

		// Whether this user is a temporary (AKA guest) user.
		private bool _fIsTempUser = false;

		/// <summary>
		/// Gets the dispatcher this credential belongs to.
		/// </summary>
		public ServiceTopology Server
		{
			get { return _server; }
		}

		/// <summary>
		/// Gets the user name. 
		/// </summary>
		public string Username
		{
			get { return _sUsername; }
		}

		/// <summary>
		/// Gets the credential ticket.
		/// </summary>
		public string Ticket
		{
			get { return _sTicket; }
		}

		/// <summary>
		/// Gets whether this user is a temporary (AKA guest) user.
		/// </summary>
		public bool IsTempUser
		{
			get { return _fIsTempUser; }
		}

		/// <summary>
		/// Time at which the ticket was retrieved. Used to gauge if a ticket
		/// should be refreshed or not.
		/// </summary>
		public DateTime Created { get; set; }

        /// <summary>
        /// A credential without a ticket (anonymous or offline use). No proxy credential is kept,
        /// so bProxy marks nothing.
        /// </summary>
        public Credential(ServiceTopology server, string sUsername, bool bProxy) :
                          this(server, sUsername, string.Empty, false)
        {

        }

        /// <summary>
        /// Created is not written to XML, so a parsed credential is stamped with the current UTC
        /// time.
        /// </summary>
        public Credential(ServiceTopology server, string sUsername, string sTicket, bool fIsTempUser) :
                          this(server, sUsername, sTicket, fIsTempUser, DateTime.UtcNow)
        {

        }
		/// <summary>
		/// Initializes a new instance of a credential.
		/// </summary>
		/// <param name="server">Dispatcher the credential applies to.</param>
		/// <param name="sUsername">Username.</param>
		/// <param name="sTicket">Ticket.</param>
		/// <param name="fIsTempUser">If true, this credential is for a temporary (AKA guest) user.</param>
		/// <param name="created">Time the ticket was retrieved.</param>
        public Credential(ServiceTopology server, string sUsername, string sTicket, bool fIsTempUser, DateTime created)
        {
            // Must supply a username.
            if (string.IsNullOrEmpty(sUsername))
            {
                // GetAttribute returns an empty string for a missing attribute, so Parse on XML
                // without a username throws here instead of returning null.
                throw new ArgumentException("The username was empty.");
            }

            _server = server;

			_sUsername = sUsername;
			_sTicket   = sTicket;
			_fIsTempUser = fIsTempUser;

            this.Created = created;
        }

        /// <summary>
        /// Parse credential from credential string.
        /// </summary>
        /// <param name="sCredString">The credential string in which to parse.</param>
        /// <returns>Credential instance.</returns>
        public static Credential Parse(string sCredString)
        {
            XmlDocument xmlDoc = new XmlDocument();
			string sUsername   = string.Empty;
			string sTicket     = string.Empty;
			string sIsTempUser = string.Empty;
			bool   fIsTempUser = false;

			// Stops LoadXml from fetching any external DTD or entity the input refers to, so
			// parsing reads only the string itself.
			xmlDoc.XmlResolver = null;
			// Malformed XML throws XmlException here rather than returning null; only a wrong or
			// absent root element gives null.
			xmlDoc.LoadXml(sCredString);

            // The root name is matched ignoring case, so "credential" is accepted, but the
            // "Server" child below is matched case-sensitively.
            if (xmlDoc.DocumentElement == null ||
                !xmlDoc.DocumentElement.Name.Equals(c_CredElementName, StringComparison.OrdinalIgnoreCase))
            {
                // If we couldn't find all the required elements, we cant parse the credential.
                return null;
            }

            // Get the user name and ticket.
            sUsername   = xmlDoc.DocumentElement.GetAttribute(c_UsernameAttribName);
            sTicket     = xmlDoc.DocumentElement.GetAttribute(c_TicketAttribName);
			sIsTempUser = xmlDoc.DocumentElement.GetAttribute(c_TempUserAttribName);

			// A missing or empty isTempUser means false. Any value other than true, false, 1 or 0
			// throws FormatException.
			if (!string.IsNullOrEmpty(sIsTempUser))
			{
				fIsTempUser = XmlConvert.ToBoolean(sIsTempUser);
			}

			// Was the dispatcher service info present?
			ServiceTopology server = null;

			// If several Server children exist, the last one wins.
			foreach (XmlNode nodeChild in xmlDoc.DocumentElement.ChildNodes)
			{
				if (nodeChild.Name.Equals("Server"))
				{
					server = new ServiceTopology((XmlElement)nodeChild);
				}
			}

			// Create a new credential and return it.
			return new Credential(server, sUsername, sTicket, fIsTempUser);
        }

        /// <summary>
        /// Serialize to string.
        /// </summary>
        /// <returns>Credential string.</returns>
        public override string ToString()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement elemRoot = xmlDoc.CreateElement(c_CredElementName);

            // Write attributes.
            elemRoot.SetAttribute(c_UsernameAttribName, _sUsername);
			elemRoot.SetAttribute(c_TicketAttribName, _sTicket);
			elemRoot.SetAttribute(c_TempUserAttribName, XmlConvert.ToString(_fIsTempUser));

			if (_server != null)
			{
				_server.WriteXml(elemRoot);
			}

            xmlDoc.AppendChild(elemRoot);

            return xmlDoc.InnerXml;
        }

		/// <summary>
		/// Overridden. Checks for an equal Dispatcher, Username, and Ticket.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (!(obj is Credential))
			{
				return false;
			}

			Credential cred = obj as Credential;

			// Server is compared by reference. Two credentials parsed from the same string each
			// get a new ServiceTopology, so they are equal only when neither has a Server.
			return (object.ReferenceEquals(this.Server, cred.Server) &&
					this.Username == cred.Username &&
					this.Ticket == cred.Ticket);
		}

		/// <summary>
		/// Overriden. Keep things consistent with Equals().
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Username is never null or empty after construction, but Ticket may be null, hence
			// the guard.
			return (this.Server != null ? this.Server.GetHashCode() : 0) ^
				   this.Username.GetHashCode() ^
				   (!string.IsNullOrEmpty(this.Ticket) ? this.Ticket.GetHashCode() : 0);
		}
    }
}
