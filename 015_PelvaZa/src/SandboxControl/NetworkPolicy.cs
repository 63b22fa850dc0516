#region Using Directives


#endregion

namespace PelvaZa.SandboxControl
{
    /// <summary>
    /// Provides network access policy for an isolated layer node.
    /// </summary>
    public enum NetworkPolicy
    {
        /// <summary>
        /// The values match the wire NetworkPolicy codes 0 to 3, so a cast between the two types
        /// keeps the meaning.
        /// </summary>
        None = 0,
        Internet = 1,
        PrivateNetwork = 2,
        PolicyDefined = 3,
    }
}
