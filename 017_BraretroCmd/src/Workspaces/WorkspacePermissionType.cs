namespace Braretro.Cmd.Workspaces
{
    /// <summary>A workspace permission as the hub names it (parsed without regard to case).</summary>
    public enum WorkspacePermissionType
    {
        Read,
        Write,
        Admin,
        Owner,
    }

    /// <summary>Whom a workspace permission is granted to.</summary>
    public enum WorkspacePermissionUserType
    {
        User,
        Group,
    }
}
