/*
 * Explicit int values 0 to 3 give None as the default value.
 */
namespace Braretro.Common.Config
{
    public enum SC_ACTION_TYPE : int
    {
        None = 0,
        RestartService = 1,
        RebootComputer = 2,
        RunCommand = 3
    }
}
