/*
 * A comparison document whose left and right sides are also exposed as LogFile objects.
 */
namespace TelvoVex.UI.Debugger {
   using Common.Debugger.Logs;

   public interface ILogCompareDocumentControl : ICompareDocumentControl, IDocumentControl {
      LogFile LeftLogFile { get; }

      LogFile RightLogFile { get; }
   }
}
