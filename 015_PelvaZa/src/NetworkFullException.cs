using System;

namespace PelvaZa
{
    /// <summary>
    /// Thrown when a virtual network's host table has no room for another container.
    /// </summary>
    public class NetworkFullException : Exception
    {
        /// <summary>
        /// cbRequired and cbCapacity only appear in the message; only the network name is kept as a
        /// property.
        /// </summary>
        public NetworkFullException(string networkName, long cbRequired, long cbCapacity) :
            base(string.Format(
                "Virtual network '{0}' has no room for another container: its host table needs " +
                "{1} bytes but holds {2}. Stop some of the containers on this network, or use " +
                "another network name.",
                networkName, cbRequired, cbCapacity))
        {
            NetworkName = networkName;
        }

        public string NetworkName { get; private set; }
    }
}
