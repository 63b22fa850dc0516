/*
 * Shows a container's logs as a document and lets the user pick a container from those found on
 * disk. ContainerDocument keeps a container's id, name and sandbox path, derives the logs folder
 * under the sandbox, and hands that folder to an embedded SessionLogDocument. Load, called
 * directly or through Deserialize, has to run before Refresh so the folder is set.
 * SelectContainerWindow hosts a SelectContainerControl, which reads container metadata on a
 * background task and fills its list back on the UI thread. The window's action button is enabled
 * only while an item is selected, and ContainerInfo turns each container's metadata into display
 * strings, including a live status query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Braretro.Common.Logging;
using TelvoVex.Common;
using TelvoVex.Common.Debugger;
using TelvoVex.UI.Debugger.Logs;

namespace TelvoVex.UI.Debugger.Containers
{
    /// <summary>
    /// Interaction logic for ContainerDocument.xaml
    /// </summary>
    public partial class ContainerDocument : UserControl, IDocumentControl
    {
        string _sandboxPath;
        string _logPath;
        string _id;
        string _name;
        SessionLogDocument _logs;

        public string DisplayName { get { return string.Format("Container: {0}", _name); } }
        public string LongName { get { return _sandboxPath;} }
        public string Path { get { return _sandboxPath;} }

        public ContainerDocument(IDocumentManager docManager)
        {
            InitializeComponent();

            // Embed the log listing
            _logs = new SessionLogDocument(docManager);
            // The log listing goes into the grid's first column; the rest of the layout comes from
            // the XAML.
            Grid.SetColumn(_logs, 0);
            grid.Children.Add(_logs);
        }

        public void Refresh()
        {
            // Each call gets a fresh token source, which is handed to Util.DoAsync together with
            // the work whose log load observes that token.
            var cancelSource = new CancellationTokenSource();
            Util.DoAsync(this, "Refreshing view...", () => {
                Refresh(cancelSource.Token);
            }, cancelSource);
        }
        public void Refresh(CancellationToken token)
        {
            // Reloads the logs folder that Load set; before any Load, _logPath is null.
            _logs.Load(_logPath, token);
        }

        public void Load(string id, string name, string sandboxPath, CancellationToken token)
        {
            _id = id;
            _name = name;
            _sandboxPath = sandboxPath;
            // Logs are read from a "logs" subfolder; for example, sandbox C:\sb\abc gives
            // C:\sb\abc\logs.
            _logPath = System.IO.Path.Combine(_sandboxPath, "logs");

            Refresh(token);
        }

        #region Document Manager Stuff
        /// <summary>
        /// Only the id, sandbox path and name are persisted. Deserialize feeds them back through
        /// Load, which recomputes the log path and reloads the listing.
        /// </summary>
        public string Serialize()
        {
            return new DocumentSerializationObject() {
                Id = _id,
                Path = _sandboxPath,
                Name = _name,
            }.Serialize();
        }

        public void Deserialize(string serializedData, CancellationToken cancelToken)
        {
            var v = DocumentSerializationObject.Deserialize(serializedData);
            Load(v.Id, v.Name, v.Path, cancelToken);
        }
        #endregion

        private void TakeSnapshotButton_Click(object sender, RoutedEventArgs e)
        {
        }
    }

    /// <summary>
    /// Interaction logic for SelectContainerWindow.xaml
    /// </summary>
    public partial class SelectContainerControl : UserControl
    {
        SelectContainerWindow _parent;

        public ContainerInfo SelectedContainer { get { return containers.SelectedItem as ContainerInfo; } }

        public SelectContainerControl(SelectContainerWindow owner)
        {
            InitializeComponent();
            _parent = owner;

            // The wait cursor is cleared in the success branch of the continuation, once the list
            // is bound.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // The scan runs off the UI thread because it reads every container's metadata and
            // queries each status. The continuation runs on a pool thread, so it goes back through
            // the Dispatcher before touching controls or showing a message box.
            System.Threading.Tasks.Task.Factory.StartNew<IEnumerable<ContainerInfo>>(_GetContainers).ContinueWith(t => {
                Dispatcher.BeginInvoke((Action)(() => {
                    // A faulted scan logs the flattened exception, tells the user, and closes the
                    // selection window.
                    if (t.IsFaulted) {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while retrieving container info: {0}", t.Exception.Flatten());
                        MessageBox.Show(_parent, "There was an error while retrieving container information. Check the logs and try again.", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                        _parent.Close();
                        return;
                    }
                    containers.ItemsSource = t.Result;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }));
            });
        }

        private void Containers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = containers.SelectedItem as ContainerInfo;
            // A selection is required before the window's action can be used.
            _parent.SetActionButtonEnabled(selected != null);
        }

        /// <summary>
        /// Returns an empty list when the sandbox root directory doesn't exist.
        /// </summary>
        private static IEnumerable<ContainerInfo> _GetContainers()
        {
            var containers = new List<ContainerInfo>();
            if (Braretro.Common.Utility.LongFile.DirectoryExists(Braretro.Cmd.Paths.Current.SandboxRootDir)) {
                // Get all containers
                foreach (var dir in Braretro.Common.Utility.LongFile.GetDirectories(Braretro.Cmd.Paths.Current.SandboxRootDir)) {
                    // Each directory is handled on its own. One without a metadata file is
                    // skipped, and one whose load or status query throws is logged and left out,
                    // so a single bad container doesn't abort the list.
                    try {
                        // Deserialize container
                        var metaPath = Braretro.Cmd.Paths.Current.GetContainerMetaPath(dir);
                        if (!Braretro.Common.Utility.LongFile.FileExists(metaPath)) {
                            continue;
                        }
                        var meta = Braretro.Cmd.Containers.ContainerStorage.LoadFromFile(metaPath);
                        containers.Add(new ContainerInfo(meta));
                    } catch(Exception ex) {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while retrieving container info: {0}\n{1}", dir, ex);
                    }
                }
            }

            return containers;
        }
    }

    /// <summary>
    /// Shows the container selection dialog
    /// </summary>
    public class SelectContainerWindow : TelvoVex.UI.Controls.WindowBase
    {
        public SelectContainerWindow() : base(CommonSettings.DebuggerProductName, "Select Container", true, true, false)
        {
            SetActionButtonEnabled(false);
        }

        public static ContainerInfo ShowDialog(Window owner)
        {
            var dlg = new SelectContainerWindow();
            var ctl = new SelectContainerControl(dlg);
            dlg.Child = ctl;
            dlg.Owner = owner;
            // Any dialog result other than true yields null; otherwise the list's selection at
            // close time is returned.
            if (!dlg.ShowDialog().GetValueOrDefault(false)) {
                return null;
            }

            return ctl.SelectedContainer;
        }
    }

    /// <summary>
    /// Container properties used by the selection window
    /// </summary>
    public class ContainerInfo
    {
        public string Id { get; private set; }

        public string Name { get; private set; }

        public string Status { get; private set; }

        public string LastModified { get; private set; }

        public string SandboxPath { get; private set; }

        public string LogPath { get; private set; }

        /// <summary>
        /// Built from a command result: the status is its run state, and the timestamp uses the
        /// default local ToString format. The log path is the sandbox's "logs" subfolder.
        /// </summary>
        public ContainerInfo(Braretro.Cmd.Output.ContainerResult res)
        {
            Id = res.Id;
            Name = res.Name;
            Status = res.RunState;
            LastModified = res.Modified.ToLocalTime().ToString();
            SandboxPath = Braretro.Cmd.Paths.Current.GetContainerSandboxPath(res.Id);
            LogPath = System.IO.Path.Combine(SandboxPath, "logs");
        }

        /// <summary>
        /// Built from stored metadata: the status is queried live, and the timestamp is formatted
        /// as two-digit month/day/year with 12-hour time and an AM/PM marker. The log path comes
        /// from the path provider instead of being built from the sandbox path.
        /// </summary>
        public ContainerInfo(Braretro.Cmd.Containers.ContainerMeta meta)
        {
            Id = meta.Id;
            Name = meta.Name;
            Status = _QueryStatus(meta.Id);
            LastModified = meta.LastModified().ToLocalTime().ToString("MM/dd/yy hh:mm tt");
            SandboxPath = Braretro.Cmd.Paths.Current.GetContainerSandboxPath(meta.Id);
            LogPath = Braretro.Cmd.Paths.Current.GetLogsPath(meta.Id);
        }

        /// <summary>
        /// Asks for the VM status only when the client reports the container running. A container
        /// that isn't running, or an UnauthorizedAccessException during the query, gives "Stopped".
        /// Other exceptions propagate; in _GetContainers they cause that container to be dropped.
        /// </summary>
        private static string _QueryStatus(string containerId)
        {
            // Create container client
            var client = new Braretro.Cmd.Rpc.CmdClient(containerId);
            // Check if VM is running inside the container
            if (client.IsRunning()) {
                // Query VM status
                try {
                    var status = client.GetContainerStatus();
                    return status.ToString();
                } catch (UnauthorizedAccessException) {
                }
            }
            return "Stopped";
        }
    }
}
