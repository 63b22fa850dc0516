/*
 * Shows two session log views side by side so their logs can be compared. The constructor creates
 * both SessionLogDocument children and places them in grid columns 0 and 3. Load, Refresh,
 * Serialize and Deserialize forward to both children, and the path and log properties report each
 * child's selected log file. The children's info panels share a minimum height so the two columns
 * line up, and the active log is the one on whichever side holds keyboard focus.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.IO;
using TelvoVex.Common.Debugger.Logs;
using Braretro.Cmd;
using Exceptions = TelvoVex.Common.Debugger.Logs.Exceptions;
using System.Runtime.CompilerServices;
using Xenocode.Client.Attributes;


namespace TelvoVex.UI.Debugger.Logs
{
    /// <summary>
    /// Interaction logic for SessionLogCompareDocument.xaml
    /// </summary>
    public partial class SessionLogCompareDocument : UserControl, ILogCompareDocumentControl
    {
        private SessionLogDocument _leftDoc;
        private SessionLogDocument _rightDoc;

        #region ILogCompareDocumentControl Members
        public string LeftPath
        {
            get
            {
                // Null when this side has no log file selected; RightPath follows the same rule.
                var log = _leftDoc.SelectedLogFile;
                if (log != null)
                {
                    return log.Path;
                }

                return null;
            }
        }

        public string RightPath
        {
            get
            {
                var log = _rightDoc.SelectedLogFile;
                if (log != null)
                {
                    return log.Path;
                }

                return null;
            }
        }

        public Common.Debugger.Logs.LogFile LeftLogFile => _leftDoc.SelectedLogFile;
        public Common.Debugger.Logs.LogFile RightLogFile => _rightDoc.SelectedLogFile;

        public Common.Debugger.Logs.LogFile ActiveLogFile
        {
            get
            {
                // The left side is checked first. If focus is in neither side, null is returned.
                if (_leftDoc.IsKeyboardFocusWithin)
                {
                    return _leftDoc.SelectedLogFile;
                }

                if (_rightDoc.IsKeyboardFocusWithin)
                {
                    return _rightDoc.SelectedLogFile;
                }

                return null;
            }
        }
        #endregion

        #region IDocumentControl Members
        public string DisplayName
        {
            get
            {
                // Only file names are used for the title, while LongName gives the full paths of
                // both children.
                return string.Format("Session Compare: {0} - {1}", System.IO.Path.GetFileName(_leftDoc.Path), System.IO.Path.GetFileName(_rightDoc.Path));
            }
        }

        public string LongName
        {
            get
            {
                return string.Format("Session Compare: {0} - {1}", _leftDoc.Path, _rightDoc.Path);
            }
        }

        /// <summary>
        /// A comparison has no single file of its own, so Path is null.
        /// </summary>
        public string Path => null;
        #endregion

        public SessionLogCompareDocument(IDocumentManager docManager)
        {
            InitializeComponent();

            // Both children share the same document manager, and both info panels report size
            // changes to one handler.
            _leftDoc = new SessionLogDocument(docManager);
            _leftDoc.info.SizeChanged += Info_SizeChanged;
            Grid.SetColumn(_leftDoc, 0);
            grid.Children.Add(_leftDoc);

            _rightDoc = new SessionLogDocument(docManager);
            _rightDoc.info.SizeChanged += Info_SizeChanged;
            Grid.SetColumn(_rightDoc, 3);
            grid.Children.Add(_rightDoc);
        }

        #region ILogCompareDocumentControl Members
        public void Load(string leftLogSetPath, string rightLogSetPath, CancellationToken token)
        {
            _leftDoc.Load(leftLogSetPath, token);
            _rightDoc.Load(rightLogSetPath, token);
        }
        #endregion

        #region IDocumentControl Members
        public void Refresh()
        {
            var cancelSource = new CancellationTokenSource();
            // The parameterless overload wraps the token-taking one in DoAsync with a new cancel
            // source, so that source's token reaches both child refreshes.
            this.DoAsync("Refreshing view...", () => this.Refresh(cancelSource.Token), cancelSource);
        }

        public void Refresh(CancellationToken cancelToken)
        {
            // Each side refreshes on its own task. WaitAll blocks until both finish and rethrows
            // any failures wrapped in an AggregateException.
            var leftTask = new Task(() => _leftDoc.Refresh(cancelToken));
            leftTask.Start();

            var rightTask = new Task(() => _rightDoc.Refresh(cancelToken));
            rightTask.Start();

            Task.WaitAll(leftTask, rightTask);
        }

        public string Serialize()
        {
            var obj = new DocumentSerializationObject
            {
                LeftPath = _leftDoc.Path,
                RightPath = _rightDoc.Path
            };

            return obj.Serialize();
        }

        public void Deserialize(string serializedData, CancellationToken cancelToken)
        {
            // Restoring goes through Load with the two stored paths, so the same pair of session
            // logs is opened again.
            var obj = DocumentSerializationObject.Deserialize(serializedData);
            this.Load(obj.LeftPath, obj.RightPath, cancelToken);
        }
        #endregion

        private void Info_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Whichever info panel resized sets the minimum height of both. For example, if the
            // left panel grows to 120, both get MinHeight 120 and the right one stretches to
            // match.
            _leftDoc.info.MinHeight = _rightDoc.info.MinHeight = e.NewSize.Height;
        }
    }
}
