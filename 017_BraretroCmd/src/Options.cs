namespace Braretro.Cmd
{
    /// <summary>
    /// Where an image may be looked up: only the local repository, local before the Hub, the Hub
    /// when a newer release may exist there, the Hub before local, or only the Hub.
    /// </summary>
    public enum ImageFetchRule
    {
        LocalOnly,
        LocalFirst,
        AutoUpdate,
        OnlineFirst,
        OnlineOnly
    }

    /// <summary>
    /// How much a downloader or launcher prints; callers compare the levels in this order.
    /// </summary>
    public enum Verbosity
    {
        Quiet,
        Medium,
        Verbose
    }

    /// <summary>
    /// What a start does when the application already runs in a session (the app config's
    /// "existingSessionPolicy"); Default asks the running session.
    /// </summary>
    public enum ExistingSessionPolicy
    {
        Default,
        DoNothing,
        BringToFront,
        LaunchInSession
    }

    /// <summary>
    /// How the started application's main window is shown (the app config's "showWindow").
    /// </summary>
    public enum ShowWindow
    {
        Default,
        Max
    }

    /// <summary>
    /// Which sources a build script's copy accepts: Restricted takes only relative paths inside
    /// the script's folder.
    /// </summary>
    public enum CopyPolicy
    {
        Restricted,
        Unrestricted
    }

    /// <summary>
    /// Whether the build-script handlers print what each command set.
    /// </summary>
    public enum ScriptFeedBack
    {
        InteractiveFeedback,
        NoFeedback
    }

    /// <summary>
    /// The import verb's first argument: the kind of file imported.
    /// </summary>
    public enum ImportType
    {
        svm,
        msi,
        thinapp,
        filesystem,
        registry,
        imagemeta
    }

    /// <summary>
    /// The export verb's --type: the image file itself (the default) or a setup executable.
    /// </summary>
    public enum ExportType
    {
        Svm,
        Exe
    }

    public enum RemoveImageResult
    {
        Success,
        Fail,
        FailRunning
    }
}

namespace Braretro.Cmd.Images
{
    /// <summary>
    /// How an image's release tag is printed: in full, with trailing ".0" parts trimmed, or only its first
    /// token.
    /// </summary>
    public enum TagDisplay
    {
        Full,
        Trimmed,
        Compact
    }
}
