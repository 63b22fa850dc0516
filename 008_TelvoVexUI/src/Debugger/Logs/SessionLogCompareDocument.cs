/*
 * Shows two log-folder views side by side so they can be compared, and passes loading, refreshing
 * and saving through to both of them. The constructor builds the two SessionLogDocument panes and
 * ties their info panels together so they stay the same height. ActiveLogFile reports the log
 * selected in whichever pane has keyboard focus. Refresh runs both panes on separate tasks and
 * waits for both. Serialize stores only the two folder paths, and Deserialize loads both panes
 * again from those paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common.Debugger.Logs;

namespace TelvoVex.UI.Debugger.Logs
{
    /// <summary>
    /// Interaction logic for SessionLogCompareDocument.xaml
    /// </summary>
    public partial class SessionLogCompareDocument : UserControl, ILogCompareDocumentControl
    {
        /// <summary>
        /// The left and right panes are created in the constructor and are not reassigned
        /// afterwards, so every member can use them without a null check.
        /// </summary>
        private SessionLogDocument _leftDoc;
        private SessionLogDocument _rightDoc;

        #region ILogCompareDocumentControl

        /// <summary>
        /// These are null when a pane has no LogFile selected, for example when its root node or a
        /// placeholder is the selection.
        /// </summary>
        public String LeftPath { get { return _leftDoc.SelectedLogFile?.Path; } }
        public String RightPath { get { return _rightDoc.SelectedLogFile?.Path; } }

        public LogFile LeftLogFile { get { return _leftDoc.SelectedLogFile; } }
        public LogFile RightLogFile { get { return _rightDoc.SelectedLogFile; } }

        /// <summary>
        /// Checks the left pane first. If keyboard focus is outside both panes, this returns null
        /// even when both panes have a log selected.
        /// </summary>
        public LogFile ActiveLogFile
        {
            get
            {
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

        #region ICompareDocumentControl

        /// <summary>
        /// Only the last segment of each folder path is shown, so two folders with the same name in
        /// different places look alike here. LongName shows the full paths.
        /// </summary>
        public string DisplayName { get { return $"Session Compare: {System.IO.Path.GetFileName(_leftDoc.Path)} - {System.IO.Path.GetFileName(_rightDoc.Path)}"; } }
        public string LongName { get { return $"Session Compare: {_leftDoc.Path} - {_rightDoc.Path}"; } }
        /// <summary>
        /// A comparison has no single backing path, so this is always null. The two folder paths
        /// are stored through Serialize instead.
        /// </summary>
        public String Path { get { return null; } }

        #endregion

        /// <summary>
        /// Both panes share the same document manager, so a document opened from either side is
        /// added to the same host.
        /// </summary>
        public SessionLogCompareDocument(IDocumentManager docManager)
        {
            InitializeComponent();

            _leftDoc = new SessionLogDocument(docManager);
            _leftDoc.info.SizeChanged += Info_SizeChanged;
            Grid.SetColumn(_leftDoc, 0);
            grid.Children.Add(_leftDoc);

            _rightDoc = new SessionLogDocument(docManager);
            _rightDoc.info.SizeChanged += Info_SizeChanged;
            Grid.SetColumn(_rightDoc, 3);
            grid.Children.Add(_rightDoc);
        }

        #region ICompareDocumentControl

        /// <summary>
        /// Loads the left pane and then the right pane on the calling thread with one token. The
        /// right pane starts only after the left one returns.
        /// </summary>
        public void Load(String leftLogSetPath, String rightLogSetPath, CancellationToken token)
        {
            _leftDoc.Load(leftLogSetPath, token);
            _rightDoc.Load(rightLogSetPath, token);
        }

        /// <summary>
        /// Each pane copies the folder path and the already built tree of its source document
        /// instead of scanning the folder again.
        /// </summary>
        public void Load(SessionLogDocument leftLogDoc, SessionLogDocument rightLogDoc, CancellationToken token)
        {
            _leftDoc.Load(leftLogDoc, token);
            _rightDoc.Load(rightLogDoc, token);
        }


        #endregion

        #region IDocumentControl

        public void Refresh()
        {
            CancellationTokenSource cancelSource = new CancellationTokenSource();

            Util.DoAsync(this, "Refreshing view...", () => { Refresh(cancelSource.Token); }, cancelSource);
        }

        /// <summary>
        /// Both panes refresh at the same time and this call blocks until both tasks end. A failure
        /// in either task is thrown from Task.WaitAll as an AggregateException after both have
        /// finished. Each pane updates its tree view through Dispatcher.BeginInvoke, so that step
        /// does not wait for this thread.
        /// </summary>
        public void Refresh(CancellationToken cancelToken)
        {
            var t1 = new Task(() => { _leftDoc.Refresh(cancelToken); });
            t1.Start();
            var t2 = new Task(() => { _rightDoc.Refresh(cancelToken); });
            t2.Start();
            Task.WaitAll(t1, t2);
        }

        /// <summary>
        /// Only the two folder paths are stored. The selection and tree contents are not kept, so
        /// Deserialize has to load both panes again from the paths.
        /// </summary>
        public String Serialize()
        {
            var doc = new DocumentSerializationObject
            {
                LeftPath = _leftDoc.Path,
                RightPath = _rightDoc.Path
            };
            return doc.Serialize();
        }

        public void Deserialize(String serializedData, CancellationToken cancelToken)
        {
            var doc = DocumentSerializationObject.Deserialize(serializedData);
            Load(doc.LeftPath, doc.RightPath, cancelToken);
        }

        #endregion

        /// <summary>
        /// The panel that just changed size sets the minimum height of both panels, so the two
        /// panels stay at least as tall as the latest measured height and their contents line up.
        /// </summary>
        private void Info_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double minHeight = e.NewSize.Height;
            _leftDoc.info.MinHeight = minHeight;
            _rightDoc.info.MinHeight = minHeight;
        }
    }
}
