/*
 * Contract for a document view: its names and path, a refresh, and saving or restoring its state
 * as a string.
 */
namespace TelvoVex.UI.Debugger {
   using System.Threading;

   public interface IDocumentControl {
      string DisplayName { get; }

      string LongName { get; }

      string Path { get; }

      void Refresh();

      string Serialize();

      void Deserialize(string serializedData, CancellationToken cancelToken);
   }
}
