/*
 * Represents an image location as domain, namespace and id, and converts it to and from
 * slash-separated text.
 */
using System;

using Braretro.Cmd.Images;

namespace Braretro.Cmd
{
    public class Location
    {
        public string Domain;
        public Namespace Ns;
        public string Id;

        public Location(String domain, Namespace ns, String id)
        {
            this.Domain = domain;
            this.Ns = ns;
            this.Id = id;
        }

        /// <summary>
        /// Omits an unspecified namespace and an empty domain, so a Location holding only an id
        /// prints just the id.
        /// </summary>
        public override string ToString()
        {
            string fullLocation = Id;

            if (!Ns.IsUnspecified)
                fullLocation = Ns + "/" + fullLocation;

            if (!string.IsNullOrEmpty(Domain))
                fullLocation = Domain + "/" + fullLocation;

            return fullLocation;
        }

        public static Location Parse(String s)
        {
            // Segments are taken from the right. "d/n/x" gives domain d, namespace n and id x,
            // "n/x" gives no domain, and any segments before the last three are dropped.
            string[] path = s.Split('/');

            // Id
            string id = path[path.Length - 1];

            // Namespace
            Namespace ns = Namespace.Unspecified;
            if (path.Length > 1)
            {
                ns = Namespace.Parse(path[path.Length - 2], "image name").Value;
            }

            // Domain
            string domain = "";
            if (path.Length > 2)
            {
                domain = path[path.Length - 3];
            }

            return new Location(domain, ns, id);
        }
    }
}
