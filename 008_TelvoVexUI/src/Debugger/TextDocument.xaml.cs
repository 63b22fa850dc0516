using System;
using System.IO;
using System.Threading;
using System.Windows.Controls;

namespace TelvoVex.UI.Debugger
{
    /// <summary>
    /// A tab of plain text: a file (a report, a network log), or text made in memory such as
    /// search results. A file is read again on Refresh; text from memory is kept in the saved
    /// workspace itself.
    /// </summary>
    public partial class TextDocument : UserControl, IDocumentControl
    {
        private string _path;
        private string _displayName;
        private string _content;

        public TextDocument()
        {
            InitializeComponent();
        }

        public string DisplayName { get { return _displayName ?? System.IO.Path.GetFileName(_path); } }
        public string LongName { get { return _path ?? _displayName; } }
        public string Path { get { return _path; } }

        /// <summary>
        /// Shows the file; a null display name shows the file's name.
        /// </summary>
        public void Load(string path, string displayName)
        {
            _path = path;
            _displayName = displayName;
            Refresh();
        }

        public void Load(TextReader reader, string displayName)
        {
            _path = null;
            _displayName = displayName;
            _SetContent(reader.ReadToEnd());
        }

        public void Refresh()
        {
            if (String.IsNullOrEmpty(_path))
                return;

            // The file may still be written by another process.
            using (var sr = new StreamReader(File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                _SetContent(sr.ReadToEnd());
            }
        }

        public string Serialize()
        {
            return new DocumentSerializationObject
            {
                Path = _path,
                Name = _displayName,
                Content = _path == null ? _content : null,
            }.Serialize();
        }

        /// <summary>
        /// Reading may run on a worker thread while the workspace is restored, so the editor is
        /// filled through the dispatcher.
        /// </summary>
        public void Deserialize(string serializedData, CancellationToken cancelToken)
        {
            var doc = DocumentSerializationObject.Deserialize(serializedData);
            Dispatcher.Invoke((Action)(() =>
            {
                if (doc.Path != null)
                    Load(doc.Path, doc.Name);
                else
                    Load(new StringReader(doc.Content ?? ""), doc.Name);
            }));
        }

        private void _SetContent(string content)
        {
            _content = content;
            editor.SetContent(content);
        }
    }
}
