namespace Braretro.Cmd.Progress
{
    /// <summary>
    /// Takes a progress text such as "(45%; 1 MB of 10 MB)"; false asks the caller to stop.
    /// </summary>
    public interface IProgressPrinter
    {
        bool Progress(string message);
    }
}
