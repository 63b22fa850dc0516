/*
 * A document control that compares two files and exposes both paths.
 */
namespace TelvoVex.UI.Debugger {
   public interface ICompareDocumentControl : IDocumentControl {
      string LeftPath { get; }

      string RightPath { get; }
   }
}
