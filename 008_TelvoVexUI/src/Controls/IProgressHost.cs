/*
 * A host contract for showing a captioned wait on a cancellable task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelvoVex.UI.Controls
{
    public interface IProgressHost
    {
        void Wait(string caption, Task task, CancellationTokenSource cancellationTokenSource);
    }
}
