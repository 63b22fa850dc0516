using System;
using System.Collections.Generic;

namespace Braretro.Common.Shared.Configuration
{
    /// <summary>
    /// Hosts to skip for a while after they failed, so load balancing picks another one.
    /// </summary>
    public class HostBlackList
    {
        public static HostBlackList Current { get; } = new HostBlackList();

        private static readonly TimeSpan s_Duration = TimeSpan.FromMinutes(10);
        private readonly Dictionary<string, DateTime> _until = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Skips the host for the next ten minutes.
        /// </summary>
        public void Add(Uri host)
        {
            lock (_until)
            {
                _until[host.Authority] = DateTime.UtcNow + s_Duration;
            }
        }

        public bool IsBlackListed(Uri host)
        {
            lock (_until)
            {
                DateTime until;
                return _until.TryGetValue(host.Authority, out until) && until > DateTime.UtcNow;
            }
        }
    }
}
