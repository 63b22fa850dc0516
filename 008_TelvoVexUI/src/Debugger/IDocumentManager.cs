/*
 * Contract for a component that takes document controls to add.
 */
namespace TelvoVex.UI.Debugger {
   public interface IDocumentManager {

      void AddDocument(IDocumentControl doc);
   }
}
