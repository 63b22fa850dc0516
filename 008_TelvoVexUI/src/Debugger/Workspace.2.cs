/*
 * Saves the debugger's open documents to a JSON file under the local application data folder and
 * reopens them on the next start, depending on the workspace save setting. PersistIf asks each
 * document for a string through Serialize and stores it next to the document's assembly-qualified
 * type name. RestoreIf reads those pairs back and looks each type up in the static _docTypes
 * factory table to build a fresh document. It then feeds that document its stored string through
 * Deserialize. The two methods share only the file at WorkspaceSavePath and the Documents
 * collection.
 */
namespace TelvoVex.UI.Debugger {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Threading;
    using System.Windows;

    using TelvoVex.UI.Debugger.Logs;
    using TelvoVex.Common;

    public class Workspace {
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public enum WorkspaceSaveOptions {
            /// <summary>
            /// Never makes PersistIf skip saving and RestoreIf delete any saved file, Ask shows a
            /// Yes/No box before saving, and Always saves without asking.
            /// </summary>
            Never,
            Ask,
            Always
        }

        [DataContract]
        private class WorkspaceObject {
            /// <summary>
            /// EmitDefaultValue = false leaves a null list out of the JSON, but an empty list is
            /// still written.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "documents")]
            public List<DocumentObject> Documents { get; set; }

            public WorkspaceObject() {
                Documents = new List<DocumentObject>();
            }

            /// <summary>
            /// FileMode.Create replaces any existing file, so each save rewrites the whole
            /// workspace.
            /// </summary>
            public void Save(string path) {
                using (var fs = new FileStream(path, FileMode.Create)) {
                    new DataContractJsonSerializer(typeof(WorkspaceObject)).WriteObject(fs, this);
                }
            }

            /// <summary>
            /// Any failure, such as a missing file or malformed JSON, is logged with the path and
            /// becomes a null result, which RestoreIf treats as nothing to restore.
            /// </summary>
            public static WorkspaceObject Load(string path) {
                try {
                    using (var fs = new FileStream(path, FileMode.Open)) {
                        return (WorkspaceObject)new DataContractJsonSerializer(typeof(WorkspaceObject)).ReadObject(fs);
                    }
                } catch (Exception e) {
                    TelvoVex.Common.Logging.LogManager.Current.Trace(TelvoVex.Common.Logging.LogManager.TraceLevel.Error, "Exception while loading workspace from '{0}': {1}", path, e);
                    return null;
                }
            }
        }

        [DataContract]
        private class DocumentObject {
            [DataMember(EmitDefaultValue = false, Name = "type")]
            public string Type { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "data")]
            public string Data { get; set; }

            public DocumentObject(Type type, string documentSerializationData) {
                // The assembly-qualified name lets Type.GetType in RestoreIf resolve the type even
                // when it is defined in another assembly.
                Type = type.AssemblyQualifiedName;
                Data = documentSerializationData;
            }
        }

        /// <summary>
        /// Maps each restorable document type to a factory, and only types registered here are
        /// recreated on restore; other saved entries are skipped.
        /// </summary>
        private static readonly Dictionary<Type, Func<IDocumentControl>> _docTypes = new Dictionary<Type, Func<IDocumentControl>>();

        private IDocumentManager _docManager;

        public ObservableCollection<IDocumentControl> Documents { get; private set; }

        public Workspace(IDocumentManager docManager) {
            Documents = new ObservableCollection<IDocumentControl>();
            _docManager = docManager;

            _docTypes.Add(typeof(TextDocument), () => new TextDocument());
            _docTypes.Add(typeof(ProcessLogDocument), () => new ProcessLogDocument());
            // These factories capture the instance, so restored session log documents receive the
            // manager passed to this constructor.
            _docTypes.Add(typeof(SessionLogDocument), () => new SessionLogDocument(_docManager));
            _docTypes.Add(typeof(SessionLogCompareDocument), () => new SessionLogCompareDocument(_docManager));
        }

        public static readonly string WorkspaceSavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Braretro", "debugger_workspace.json");

        public void PersistIf() {
            try {
                // Deleting first means that a Never setting, an empty workspace or a No answer
                // leaves no saved file behind, so an old workspace is not restored later.
                File.Delete(WorkspaceSavePath);

                if (Settings.Current.WorkspaceSaveOption == WorkspaceSaveOptions.Never || !Documents.Any())
                    return;

                if (Settings.Current.WorkspaceSaveOption   == WorkspaceSaveOptions.Ask
                 && MessageBox.Show(Application.Current.MainWindow, "Save debugger workspace?", CommonSettings.DebuggerProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;

                var wo = new WorkspaceObject();
                foreach (var doc in Documents) {
                    var type = doc.GetType();
                    // Each document produces its own state string through Serialize, and the
                    // workspace stores only that string with the type name.
                    wo.Documents.Add(new DocumentObject(type, doc.Serialize()));
                }
                wo.Save(WorkspaceSavePath);
            } catch (Exception e) {
                TelvoVex.Common.Logging.LogManager.Current.Trace(TelvoVex.Common.Logging.LogManager.TraceLevel.Error, "Exception while saving workspace: {0}", e);
            }
        }

        public void RestoreIf() {
            // Existing documents are dropped even when no saved file exists, so afterwards the
            // collection holds only restored documents.
            Documents.Clear();

            if (File.Exists(WorkspaceSavePath)) {
                if (Settings.Current.WorkspaceSaveOption == WorkspaceSaveOptions.Never) {
                    File.Delete(WorkspaceSavePath);
                    return;
                }

                var wo = WorkspaceObject.Load(WorkspaceSavePath);
                if (wo != null) {
                    foreach (var docObj in wo.Documents) {
                        try {
                            // A name that cannot be resolved yields null, which makes TryGetValue
                            // throw, and the catch below logs that and moves on to the next entry.
                            var type = Type.GetType(docObj.Type);
                            Func<IDocumentControl> docFunc;
                            if (_docTypes.TryGetValue(type, out docFunc)) {
                                var doc = docFunc();

                                var cts = new CancellationTokenSource();
                                // Deserialization runs through Util.DoAsync with a cancellation
                                // source. When that call returns false, restoring stops: documents
                                // already added stay and the remaining entries are skipped.
                                if (!Util.DoAsync(Application.Current.MainWindow, "Restoring workspace...", () => doc.Deserialize(docObj.Data, cts.Token), cts))
                                    return;

                                Documents.Add(doc);
                            }
                        } catch (Exception e) {
                            TelvoVex.Common.Logging.LogManager.Current.Trace(TelvoVex.Common.Logging.LogManager.TraceLevel.Error, "Exception while restoring workspace: {0}", e);
                        }
                    }
                }
            }
        }
    }
}
