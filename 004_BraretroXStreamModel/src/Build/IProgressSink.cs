namespace Braretro.XStream.Model.Build
{
  using System;

  /// <summary>
  /// A source of progress over several phases that a progress display polls.
  /// </summary>
  public interface IProgressSink
  {
    String CustomHeading { get; }

    int Phases { get; }

    Boolean Marquee { get; }

    Boolean Exception { get; }

    Boolean CanCancel { get; }

    void RequestCancel();

    void GetProgress(out int iCurrentPhase, out long lTotalProgress, out long lCurrentProgress, out String sCurrentPhase, out String sCurrentObject);
  }
}
