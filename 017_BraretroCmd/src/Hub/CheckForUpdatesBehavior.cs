namespace Braretro.Cmd.Hub {

/// <summary>When a start looks on the hub for newer images, as an app config may ask.</summary>
public enum CheckForUpdatesBehavior {
    Always,
    IfExpired,
    IfRequired,
    Never,
}
}
