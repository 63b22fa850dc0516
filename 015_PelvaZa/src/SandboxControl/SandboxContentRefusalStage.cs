/*
 * Six constant stage names, each a distinct string sharing one prefix, so a refusal stage can be
 * recorded and compared by its exact text.
 */
#region Using Directives


#endregion

namespace PelvaZa.SandboxControl
{
    /// <summary>
    /// Stage names used in SandboxContentException.RefusalStage.
    /// </summary>
    internal static class SandboxContentRefusalStage
    {
        /// <summary>
        /// Each value must stay unique, because a stage is told apart only by its string.
        /// </summary>
        public const string LiveSession = "sandboxContentLiveSession";
        public const string StaleManifest = "sandboxContentStaleManifest";
        public const string TargetBusy = "sandboxContentTargetBusy";
        public const string SourceChanged = "sandboxContentSourceChanged";
        public const string Incarnation = "sandboxContentIncarnation";
        public const string OperationConflict = "sandboxContentOperationConflict";
    }
}
