/*
 * Shows the session logs of one container as a document that can be saved and reopened. The
 * constructor puts a SessionLogDocument in the first grid column. Load stores the container's id,
 * name and sandbox path, builds the logs folder path from the sandbox path, and loads it. Refresh
 * reloads that folder, either as a background job with a progress message or directly with the
 * caller's token. Serialize keeps only the id, name and sandbox path, and Deserialize passes them
 * back through Load, so the logs path is rebuilt on restore rather than saved.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common;
using TelvoVex.Common.Debugger;
using TelvoVex.Common.Logging;

namespace TelvoVex.UI.Debugger.Containers
{
	/// <summary>
	/// Interaction logic for ContainerDocument.SessionLogs.xaml
	/// </summary>
	public partial class ContainerDocument : UserControl, IDocumentControl
	{
		string _sandboxPath;
		string _logPath;

		string _id;
		string _name;

		Logs.SessionLogDocument _logs;

		public string DisplayName
		{
			get { return $"Container: {_name}"; }
		}

		public string LongName
		{
			// LongName and Path both return the sandbox path, not the logs folder.
			get { return _sandboxPath; }
		}

		public string Path
		{
			get { return _sandboxPath; }
		}

		public ContainerDocument( IDocumentManager docManager )
		{
			InitializeComponent();

			_logs = new Logs.SessionLogDocument( docManager );
			Grid.SetColumn( _logs, 0 );
			grid.Children.Add( _logs );
		}

		public void Refresh()
		{
			CancellationTokenSource cancelSource = new CancellationTokenSource();
			// Util.DoAsync gets the same source whose token the inner Refresh watches, so the load
			// and the progress UI share one cancellation.
			Util.DoAsync( this, "Refreshing view...", () =>
			{
				Refresh( cancelSource.Token );
			}, cancelSource );
		}

		public void Refresh( CancellationToken token )
		{
			_logs.Load( _logPath, token );
		}

		public void Load( string id, string name, string sandboxPath, CancellationToken token )
		{
			_id = id;
			_name = name;
			_sandboxPath = sandboxPath;

			// For a sandbox path of C:\sb\abc this gives C:\sb\abc\logs.
			_logPath = System.IO.Path.Combine( _sandboxPath, "logs" );
			Refresh( token );
		}

		public string Serialize()
		{
			DocumentSerializationObject ser = new DocumentSerializationObject() { Id = _id, Path = _sandboxPath, Name = _name };
			return ser.Serialize();
		}

		public void Deserialize( string serializedData, CancellationToken cancelToken )
		{
			DocumentSerializationObject ser = DocumentSerializationObject.Deserialize( serializedData );
			Load( ser.Id, ser.Name, ser.Path, cancelToken );
		}

		private void TakeSnapshotButton_Click( object sender, RoutedEventArgs e )
		{
		}
	}
}
