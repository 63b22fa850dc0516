namespace TelvoVex.CaptureSuccess.Transforms
{
    /// <summary>
    /// Each transform first reports whether it applies, then changes the configuration in place.
    /// </summary>
    public interface ITransform
    {
        /// <summary>
        /// Whether the feature is required by the config.
        /// </summary>
        bool IsNeededForConfig(PelvaZa.Config.Configuration config);

        /// <summary>
        /// Transform the config to meet the feature
        /// </summary>
        void DoTransform(PelvaZa.Config.Configuration config, out Controls.Page page);
    }
}
