namespace Braretro.Cmd.Security
{
	/// <summary>Whether an Active Directory domain or group is let into a container or kept out.</summary>
	public enum Permission
	{
		Allow,
		Deny,
	}
}
