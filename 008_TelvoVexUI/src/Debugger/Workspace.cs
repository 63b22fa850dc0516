/*
 * Saves the debugger's open documents to a JSON file under local application data, and rebuilds
 * them from that file, following the Never/Ask/Always setting. PersistIf pairs each document's own
 * Serialize string with its type name in a DocumentObject, collects these in a WorkspaceObject and
 * writes that out with DataContractJsonSerializer. RestoreIf reads the file back and resolves each
 * type name. It then creates a fresh control from the factory map filled in the constructor and
 * hands it the saved string through a cancellable Deserialize run by Util.DoAsync. Both methods
 * work on the shared Documents collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using Braretro.Common.Logging;
using TelvoVex.UI.Debugger.Logs;
using TelvoVex.UI;

namespace TelvoVex.UI.Debugger
{
    public class Workspace
    {
        public static readonly string WorkspaceSavePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Braretro", "debugger_workspace.json");
        
        public ObservableCollection<IDocumentControl> Documents { get; private set; }

        private IDocumentManager _docManager;
        
        /// <summary>
        /// Maps each document control type to a factory for a new instance. RestoreIf only
        /// recreates types found here; saved entries of any other type are skipped without a log
        /// entry. Being static, the map is shared by every Workspace instance.
        /// </summary>
        private static readonly Dictionary<Type, Func<IDocumentControl>> _docTypes = new Dictionary<Type, Func<IDocumentControl>>();

        public Workspace(IDocumentManager docManager)
        {
            Documents = new ObservableCollection<IDocumentControl>();
            _docManager = docManager;

            _docTypes.Add(typeof(TextDocument), () => new TextDocument());
            _docTypes.Add(typeof(ProcessLogDocument), () => new ProcessLogDocument());
            // These two factories capture _docManager, so restored session log documents get the
            // manager passed to this constructor.
            _docTypes.Add(typeof(SessionLogDocument), () => new SessionLogDocument(_docManager));
            _docTypes.Add(typeof(SessionLogCompareDocument), () => new SessionLogCompareDocument(_docManager));
        }

        /// <summary>
        /// The earlier save is removed first, so no workspace file is left for RestoreIf after a
        /// Never setting, an empty document list, a No answer or an exception. Every exception,
        /// including one from a document's Serialize or from Save, is only logged.
        /// </summary>
        public void PersistIf()
        {
            try
            {
                // Delete any saved workspace whether we persist or not
                File.Delete(WorkspaceSavePath);

                // Don't bother if there is nothing to persist, or they have disabled this setting
                if (Settings.Current.WorkspaceSaveOption == WorkspaceSaveOptions.Never || !Documents.Any())
                {
                    return;
                }

                // Don't actually persist until they confirm
                if (Settings.Current.WorkspaceSaveOption == WorkspaceSaveOptions.Ask)
                {
                    var result = MessageBox.Show(Application.Current.MainWindow, "Save debugger workspace?", Common.CommonSettings.DebuggerProductName, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                var workspace = new WorkspaceObject();

                foreach (var doc in Documents)
                {
                    var type = doc.GetType();
                    workspace.Documents.Add(new DocumentObject(type, doc.Serialize()));
                }

                workspace.Save(WorkspaceSavePath);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while saving workspace: {0}", e);
            }
        }

        /// <summary>
        /// Documents is cleared before loading, so documents open at call time are dropped even
        /// when no file exists. With the Never setting a leftover file is deleted and nothing is
        /// restored. A file that fails to load gives null from Load and leaves the list empty.
        /// </summary>
        public void RestoreIf()
        {
            Documents.Clear();

            // Restore a saved workspace if it exists
            if (File.Exists(WorkspaceSavePath))
            {

                if (Settings.Current.WorkspaceSaveOption == WorkspaceSaveOptions.Never)
                {
                    File.Delete(WorkspaceSavePath);
                    return;
                }

                // Get saved workspace
                var savedWorkspace = WorkspaceObject.Load(WorkspaceSavePath);

                if (savedWorkspace != null)
                {
                    foreach (var doc in savedWorkspace.Documents)
                    {
                        IDocumentControl newDoc;
                        // Create a new proper user control for the document type

                        try
                        {
                            // An unresolvable name makes Type.GetType return null. TryGetValue
                            // then throws ArgumentNullException, and the catch below logs it and
                            // moves on to the next document.
                            var type = Type.GetType(doc.Type);

                            Func<IDocumentControl> ctor;
                            if (_docTypes.TryGetValue(type, out ctor))
                            {

                                newDoc = ctor();

                                // Source that allows the deserialize to be cancelled
                                var cancelSource = new CancellationTokenSource();

                                // A false result ends the whole restore. Documents restored before
                                // this one stay in the list, and this one and all later ones are
                                // skipped.
                                if (!Util.DoAsync(Application.Current.MainWindow, "Restoring workspace...", () =>
                                {
                                    newDoc.Deserialize(doc.Data, cancelSource.Token);
                                }, cancelSource))
                                {
                                    return; // Cancelled out of restore
                                }

                                Documents.Add(newDoc);
                            }
                        }
                        catch (Exception e)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while restoring workspace: {0}", e);
                        }
                    }
                }
            }
        }

        [DataContract()]
        class WorkspaceObject
        {
            [DataMember(Name = "documents", EmitDefaultValue = false)]
            public List<DocumentObject> Documents { get; set; }

            public WorkspaceObject()
            {
                Documents = new List<DocumentObject>();
            }

            public void Save(string path)
            {
                using (var fs = new FileStream(path, FileMode.Create))
                {
                    // Writes the whole object graph; because EmitDefaultValue is false, a null
                    // Type or Data is left out of the JSON.
                    var ser = new DataContractJsonSerializer(typeof(WorkspaceObject));
                    ser.WriteObject(fs, this);
                }
            }

            /// <summary>
            /// Returns null instead of throwing for a locked or malformed file, after logging the
            /// error, and RestoreIf treats null as nothing to restore.
            /// </summary>
            public static WorkspaceObject Load(string path)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open))
                    {
                        var ser = new DataContractJsonSerializer(typeof(WorkspaceObject));
                        return ser.ReadObject(fs) as WorkspaceObject;
                    }
                }
                catch (Exception e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while loading workspace from '{0}': {1}", path, e);
                }
                return null;
            }
        }

        [DataContract()]
        class DocumentObject
        {
            /// <summary>
            /// Assembly-qualified type name
            /// </summary>
            [DataMember(Name = "type", EmitDefaultValue = false)]
            public string Type { get; set; }

            [DataMember(Name = "data", EmitDefaultValue = false)]
            public string Data { get; set; }

            public DocumentObject(Type type, string documentSerializationData)
            {
                // Storing this form lets Type.GetType in RestoreIf find the type without knowing
                // its assembly in advance.
                Type = type.AssemblyQualifiedName;
                Data = documentSerializationData;
            }
        }

        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public enum WorkspaceSaveOptions
        {
            Never = 0,
            Ask = 1,
            Always = 2
        }
    }
}
