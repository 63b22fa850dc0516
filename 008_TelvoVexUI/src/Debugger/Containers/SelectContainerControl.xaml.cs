/*
 * Lists the containers found on disk so the user can pick one. The constructor shows a wait cursor
 * and scans on a background task with _GetContainers. It then returns to the UI thread to bind the
 * list, or, if the scan faulted, to log the error, show a message and close the owning window.
 * Selection changes turn the owner's action button on or off, and SelectedContainer exposes the
 * chosen item to SelectContainerWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Braretro.Cmd;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Rpc;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Logging;

namespace TelvoVex.UI.Debugger.Containers
{
	/// <summary>
	/// Interaction logic for SelectContainerControl.xaml
	/// </summary>
	public partial class SelectContainerControl : UserControl
	{
		SelectContainerWindow _parent;

		public ContainerInfo SelectedContainer
		{
			get
			{
				return containers.SelectedItem as ContainerInfo;
			}
		}

		public SelectContainerControl( SelectContainerWindow owner )
		{
			InitializeComponent();

			_parent = owner;

			// The wait cursor is cleared on both the success path and the failure path of the
			// continuation.
			Mouse.OverrideCursor = Cursors.Wait;
			Task.Factory.StartNew( _GetContainers ).ContinueWith( t =>
			{
				// The continuation runs on a pool thread, and WPF controls and message boxes must
				// be used on the dispatcher thread, so all UI work is marshalled here.
				this.Dispatcher.BeginInvoke( new Action( () =>
				{
					if( t.IsFaulted )
					{
						// The cursor is reset before the modal error box so the wait cursor is not
						// shown while the user reads it.
						Mouse.OverrideCursor = null;
						LogManager.Current.Trace( LogManager.TraceLevel.Error, "Exception while retrieving container info: {0}", t.Exception.Flatten() );
						MessageBox.Show( _parent, "There was an error while retrieving container information. Check the logs and try again.", Common.CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Error );
						_parent.Close();
						return;
					}

					// t.Result is read only after the fault check, because reading Result on a
					// faulted task throws an AggregateException.
					containers.ItemsSource = t.Result;
					Mouse.OverrideCursor = null;
				} ) );
			} );
		}

		private void Containers_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			ContainerInfo container = containers.SelectedItem as ContainerInfo;
			_parent.SetActionButtonEnabled( container != null );
		}

		/// <summary>
		/// Checks each top-level folder under the sandbox root and skips folders without a meta
		/// file. A folder whose metadata fails to load is logged and skipped, so one bad folder
		/// does not fail the whole scan. A missing root gives an empty list.
		/// </summary>
		static IEnumerable<ContainerInfo> _GetContainers()
		{
			Paths paths = Paths.Current;
			List<ContainerInfo> list = new List<ContainerInfo>();
			if( LongFile.DirectoryExists( paths.SandboxRootDir ) )
			{
				foreach( var d in LongFile.GetDirectories( paths.SandboxRootDir, "*", SearchOption.TopDirectoryOnly ) )
				{
					try
					{
						string path = paths.GetContainerMetaPath( d );
						if( !LongFile.FileExists( path ) )
							continue;

						ContainerMeta meta = ContainerStorage.LoadFromFile( path );
						// Each entry queries live status through the ContainerMeta constructor,
						// and that happens here on the background task.
						list.Add( new ContainerInfo( meta, paths ) );
					}
					catch( Exception exc )
					{
						LogManager.Current.Trace( LogManager.TraceLevel.Error, "Exception while retrieving container info: {0}\n{1}", d, exc );
					}
				}
			}
			return list;
		}
	}
}
