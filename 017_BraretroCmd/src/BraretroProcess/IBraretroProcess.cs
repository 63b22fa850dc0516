using Braretro.Cmd.Output;

namespace Braretro.Cmd.BraretroProcess
{
    /// <summary>A run of braretro, in this process or as a child process, with its collected output.</summary>
    public interface IBraretroProcess
    {
        CommandOutput[] Output { get; }
        int Execute(string[] args);
        void Abort();
    }
}
