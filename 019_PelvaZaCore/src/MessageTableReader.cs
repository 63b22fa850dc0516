/*
 * Loads localized message strings from an embedded XML resource into tables keyed first by
 * lowercased culture code and then by integer Id. It returns the text for an Id in the current
 * thread's UI culture. The constructor parses the whole resource once, and GetMessage only reads
 * the resulting tables, falling back to the default culture when the current culture or the Id is
 * missing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Collections;
using System.Xml;
using System.Threading;
using Braretro.Common.Utility;

namespace PelvaZa.Core
{
    public class MessageTableReader
    {
        public const string DefaultCulture = "en";

        /// <summary>
        /// Maps a culture code to an inner Hashtable from message Id to message text.
        /// </summary>
        protected Hashtable _hashMessages;

        public MessageTableReader(string sNamespace)
        {
            _hashMessages = new Hashtable();

            // GetCallingAssembly is the assembly whose code invoked this constructor, so the
            // resource must be embedded there under the name built from sNamespace and the file
            // name.
            Stream stm = Assembly.GetCallingAssembly().GetManifestResourceStream(Util.FullName(sNamespace, "MessageTable.xml"));
            XmlTextReader reader = new XmlTextReader(stm);
            // A null resolver stops the reader from fetching external DTDs or entities.
            reader.XmlResolver = null;
            reader.MoveToContent();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Message")
                {
                    int iId = XmlConvert.ToInt32(reader.GetAttribute("Id"));
                    // Every Message element needs both Id and Culture attributes. Lowercasing here
                    // and in GetMessage makes culture matching case-insensitive.
                    string sCulture = reader.GetAttribute("Culture").ToLower();
                    string sMessage = reader.ReadString();

                    Hashtable hash = (Hashtable)_hashMessages[sCulture];
                    if (hash == null)
                    {
                        hash = new Hashtable();
                        _hashMessages[sCulture] = hash;
                    }

                    // A later element with the same culture and Id overwrites the earlier text.
                    hash[iId] = sMessage;
                }
            }
        }

        public string GetMessage(int iId)
        {
            string sCulture;
            if (Thread.CurrentThread.CurrentUICulture.Name.Length >= 2)
            {
                // Only the two-letter prefix is kept, so "fr-CA" becomes "fr"; a table only
                // matches if its Culture attribute is a bare two-letter code.
                sCulture = Thread.CurrentThread.CurrentUICulture.Name.ToLower().Substring(0, 2);
            }
            else
            {
                // The invariant culture has an empty name, which lands here.
                sCulture = DefaultCulture;
            }

            Hashtable hash = (Hashtable)_hashMessages[sCulture];
            if (hash == null)
            {
                hash = (Hashtable)_hashMessages[DefaultCulture];
            }

            // If the Id is missing from the chosen culture's table, the lookup retries in the
            // default table; if it is missing there too, the result is an empty string.
            if (hash[iId] == null)
            {
                hash = (Hashtable)_hashMessages[DefaultCulture];
                if (hash[iId] == null)
                {
                    return "";
                }
            }
            return (string)hash[iId];
        }

    }
}
