using System;

namespace Braretro.Common.Utility;

/// <summary>
/// While the scope lasts, processes started from this one are told not to spawn into a VM: the
/// environment variable they inherit is set, and restored on Dispose.
/// </summary>
public sealed class StartNoSpawnVm : IDisposable
{
    public const string VariableName = "__BRARETRO_NO_SPAWN_VM";
    readonly string _previous;

    public StartNoSpawnVm()
    {
        _previous = Environment.GetEnvironmentVariable(VariableName);
        Environment.SetEnvironmentVariable(VariableName, "1");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(VariableName, _previous);
    }
}
