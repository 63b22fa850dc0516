/*
 * Drive engine identifiers stored in one byte; zero means None.
 */
namespace Braretro.Cmd.BraretroDrive
{
	internal enum BraretroDriveEngineId : byte
	{
		None = 0,
		Cloud = 1,
		Local = 2,
	}
}
