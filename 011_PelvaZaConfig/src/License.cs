using Braretro.Common.Utility;
using System.Diagnostics.CodeAnalysis;

namespace PelvaZa.Config
{
    /// <summary>
    /// Contains license information for the application.
    /// </summary>
    public class License
    {
        private readonly Configuration _config;

        /// <summary>
        /// Creates license information for the specified build account.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal License(string buildAccount)
        {
            // Set only here; the constructor is internal, so only this assembly creates License
            // instances.
            BuildAccount = buildAccount;
        }

        /// <summary>
        /// Gets the account name of the build creator.
        /// </summary>
        public string BuildAccount { get; }
    }
}
