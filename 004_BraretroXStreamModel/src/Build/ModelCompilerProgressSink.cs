/*
 * Reports compile progress to a reader that polls GetProgress. Each Start method advances the
 * phase counter and resets the progress count and current object name, while IncrementProgress
 * counts work items within the phase. Phase numbers map to resource strings through
 * _GetPhaseDescription.
 */
namespace Braretro.XStream.Model.Build
{
  using System;
  using Braretro.Common.Utility;
  using Braretro.XStream.Model.Properties;

  public class ModelCompilerProgressSink : IProgressSink
  {
    /// <summary>
    /// Starts at 0 and rises by one per Start call, so the first started phase reports 1.
    /// </summary>
    private int _iCurrentPhase;
    private int _iTotalProgress;
    private int _iCurrentProgress;
    private String _sCurrentObject;

    public ModelCompilerProgressSink()
    {
      _iCurrentPhase = 0;
      _iCurrentProgress = 0;
      _sCurrentObject = "";
    }

    public void StartSequencesOrRest(int iSequenceCount)
    {
      lock (this)
      {
        ++_iCurrentPhase;
        _iCurrentProgress = 0;
        // Sets a known total; StartPrefetch and StartPanic set the total to 0 instead.
        _iTotalProgress = iSequenceCount;
        _sCurrentObject = "";
      }
    }

    public void StartPrefetch()
    {
      lock (this)
      {
        ++_iCurrentPhase;
        _iCurrentProgress = 0;
        _iTotalProgress = 0;
        _sCurrentObject = "";
      }
    }

    public void StartPanic()
    {
      lock (this)
      {
        ++_iCurrentPhase;
        _iCurrentProgress = 0;
        _iTotalProgress = 0;
        _sCurrentObject = "";
      }
    }

    public String CustomHeading => String.Empty;

    public int Phases => 5;

    public Boolean Marquee => false;

    public Boolean Exception => false;

    public Boolean CanCancel => false;

    public void RequestCancel() { }
    public void GetProgress(out int iCurrentPhase, out long lTotalProgress, out long lCurrentProgress, out String sCurrentPhase, out String sCurrentObject)
    {
      // Reads all fields under the same lock the Start methods take.
      lock (this)
      {
        iCurrentPhase = _iCurrentPhase;
        lTotalProgress = _iTotalProgress;
        lCurrentProgress = _iCurrentProgress;
        sCurrentPhase = _GetPhaseDescription(_iCurrentPhase);
        sCurrentObject = _sCurrentObject;
      }
    }

    public void IncrementProgress(String sCurrentObject)
    {
      ++_iCurrentProgress;
      _sCurrentObject = sCurrentObject;
    }

    /// <summary>
    /// Phases 0 through 4 have resource text; any later phase, such as 5 after a fifth Start call,
    /// gets an empty string.
    /// </summary>
    private String _GetPhaseDescription(int iPhase)
    {
      switch (iPhase)
      {
        case 0:
          return Resources.CompilePhase0;
        case 1:
          return Resources.CompilePhase1;
        case 2:
          return Resources.CompilePhase2;
        case 3:
          return Resources.CompilePhase3;
        case 4:
          return Resources.CompilePhase4;
        default:
          return "";
      }
    }
  }
}
