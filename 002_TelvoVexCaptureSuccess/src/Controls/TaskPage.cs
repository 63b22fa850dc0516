/*
 * A page tied to running work; it keeps the task and an optional cancellation source, and neither
 * can change after construction.
 */
using System;
using System.Threading.Tasks;

namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// TaskPage
    /// </summary>
    public class TaskPage : Page
    {
        public Task Task { get; private set; }
        public System.Threading.CancellationTokenSource CancelSource { get; private set; }

        public TaskPage(string header, string description, Task task, System.Threading.CancellationTokenSource cancelSource) : base(header, description)
        {
            // A null task is rejected, but cancelSource is not checked and may be null.
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            Task = task;
            CancelSource = cancelSource;
        }
    }
}
