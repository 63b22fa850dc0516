#region Using Directives


#endregion

namespace PelvaZa.SandboxControl
{
    /// <summary>
    /// Describes resource access rights granted to a grant holder.
    /// </summary>
    public enum ResourceGrantRights
    {
        /// <summary>
        /// There is no zero member, so default(ResourceGrantRights) is not a named right.
        /// </summary>
        ReadOnly = 1,
        ReadWrite = 2,
    }
}
