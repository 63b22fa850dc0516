#region Using Directives


#endregion

namespace PelvaZa.SandboxControl
{
    /// <summary>
    /// Controls the pace at which compatible requests select the layered path.
    /// </summary>
    public enum RolloutStage
    {
        /// <summary>
        /// The stages are ordered by value, so a higher number means a wider rollout; the numbers
        /// match the wire RolloutStage.
        /// </summary>
        Off = 0,
        DeveloperOptIn = 1,
        Canary = 2,
        PublicOptIn = 3,
        DefaultForCompatibleApps = 4,
    }
}
