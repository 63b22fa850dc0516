/*
 * Pairs one transition with its asset page sequence. An entry is built with the sequence itself
 * while a collection is assembled, or with just the sequence's numeric id when
 * AssetCollection.Load reads it back. Save writes the transition id and the sequence's index in
 * the owning collection.
 */
using System.IO;
using Braretro.XStream.Model.Automata;

namespace Braretro.XStream.Model.Assets
{
  public class AssetCollectionManifestEntry
  {
    private Transition _e;
    private PageSequence _seq;
    private int _iSequenceId;

    /////////////////////////////////////////////////////////////////////////////////////////
    #region Properties

    public Transition Transition
    {
      get { return _e; }
    }

    public PageSequence Sequence
    {
      get { return _seq; }
    }

    public int SequenceId
    {
      get { return _iSequenceId; }
    }

    #endregion // Properties

    /////////////////////////////////////////////////////////////////////////////////////////
    #region Constructors

    public AssetCollectionManifestEntry(Transition e, PageSequence seq)
    {
      _e = e;
      _seq = seq;
    }

    public AssetCollectionManifestEntry(Transition e, int iSequenceId)
    {
      _e = e;
      _iSequenceId = iSequenceId;
    }

    #endregion // Constructors

    /////////////////////////////////////////////////////////////////////////////////////////
    #region Load/Save

    public void Save(AssetCollection assets, BinaryWriter writer)
    {
      writer.Write((uint)_e.Id);
      // A sequence absent from the collection has index -1, which the cast writes as
      // uint.MaxValue.
      writer.Write((uint)assets.GetSequenceId(_seq));
    }
    #endregion // Load/Save
  }
}
