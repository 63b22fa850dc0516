using System.Windows.Interop;
using Braretro.Cmd.Images.Resolver;
using PelvaZa.Config;
using TelvoVex.Common;
using TelvoVex.Common.Container;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Container
{
    /// <summary>
    /// Runs a configuration's dependency images in a container and shows its state until the
    /// container stops; closing the window aborts a start, or stops a running container.
    /// </summary>
    public static class RunContainerWindow
    {
        public static void Show(System.Windows.Forms.IWin32Window owner, Configuration config, StudioCredential credential,
            bool tempContainer, string title)
        {
            // No credential: the sign-in was cancelled, so there is nothing to run.
            if (credential == null)
                return;

            var control = new RunContainerControl();
            var window = new WindowBase(CommonSettings.ProductNameFlavored, title ?? "Run container", false, true, false);
            window.Child = control;
            if (owner != null)
                new WindowInteropHelper(window).Owner = owner.Handle;

            using (var container = new RunningContainer(DependencyReader.DependenciesOf(config), credential, tempContainer))
            {
                container.StateChangedEvent += (oldState, newState) =>
                    window.Dispatcher.BeginInvoke((System.Action) (() => _ShowState(window, control, container, newState)));
                _ShowState(window, control, container, container.State);
                window.ShowDialog();
                if (container.State == RunningContainerState.Starting)
                    container.Abort();
            }
        }

        private static void _ShowState(WindowBase window, RunContainerControl control, RunningContainer container,
            RunningContainerState state)
        {
            switch (state)
            {
                case RunningContainerState.Starting:
                    control.ShowState("Starting the container...", true);
                    break;
                case RunningContainerState.Started:
                    control.ShowState("The container " + container.ContainerId + " is running. Closing this window stops it.", false);
                    break;
                case RunningContainerState.Stopping:
                    control.ShowState("Stopping the container...", true);
                    break;
                case RunningContainerState.NeedClient:
                    control.ShowState("The command-line client was not found; install it to run containers.", false);
                    break;
                case RunningContainerState.Error:
                    control.ShowState(container.ErrorMessage, false);
                    break;
                default:
                    // Stopped or aborted: the run is over.
                    if (window.IsVisible)
                        window.Close();
                    break;
            }
        }
    }
}
