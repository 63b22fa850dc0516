/*
 * Builds a non-proxy credential from the given server and user name, adding nothing else.
 */
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace Braretro.Common.Shared
{
    public class OfflineCredential : Credential
    {
        public OfflineCredential(ServiceTopology server, string sUsername)
            : base(server, sUsername, /* bProxy */ false)
        {
        }
    }
}
