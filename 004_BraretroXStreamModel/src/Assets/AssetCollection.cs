/*
 * Keeps a manifest that maps each transition to the page sequence holding its assets. It also
 * keeps the ordered list of distinct sequences, a rest sequence for pages outside any of them, and
 * a set of transitions whose pages are fetched ahead. Entries are added while the collection is
 * built, and a sequence's id is its position in the sequence list; manifest entries write that id
 * on Save. Save and Load use the same field order: manifest entries, sequence lengths, rest
 * sequence, rest block size, then prefetch transition ids. After a Load only sequence ids and
 * lengths are known, so GetSequenceLength falls back to the lengths read from the stream.
 */
using System;
using System.Collections.Generic;

using Braretro.Common.Utility;
using System.IO;
using Braretro.XStream.Model.Automata;

namespace Braretro.XStream.Model.Assets
{
  public class AssetCollection
  {
    private Model _m;

    // List of sequences
    private List<PageSequence> _seqs;
    /// <summary>
    /// Sequence lengths read by Load, indexed by sequence id.
    /// </summary>
    private List<int> _lSeqLengths;

    // Manifest
    private Dictionary<Transition, AssetCollectionManifestEntry> _dictTransitions;

    // List of prefetch transitions
    private List<Transition> _lPrefetch;

    // Holds remainder of model if there is any
    private PageSequence _seqRest;

    // Allocation factor
    private const long kiPagesPerRestSequenceBlock = 256;
    /// <summary>
    /// Pages per block when the rest sequence is split. It starts at kiPagesPerRestSequenceBlock
    /// and is replaced by the value Load reads.
    /// </summary>
    private long _lRestPagesPerStream;

    /////////////////////////////////////////////////////////////////////////////////////////
    #region Properties

    public IEnumerable<PageSequence> Sequences
    {
      get { return _seqs; }
    }

    public int SequenceCount
    {
      get { return _seqs.Count; }
    }

    public PageSequence RestSequence
    {
      get { return _seqRest; }
      set { _seqRest = value; }
    }

    public long RestPagesPerStream
    {
      get { return _lRestPagesPerStream; }
    }

    public int RestSequenceCount
    {
      // Ceiling division of the rest length by the block size. With 600 pages and 256 pages per
      // block, (600 + 255) / 256 gives 3 blocks; an empty rest sequence gives 0.
      get { return (int)((_seqRest.Length + _lRestPagesPerStream - 1) / _lRestPagesPerStream); }
    }

    public IEnumerable<Transition> PrefetchTransitions
    {
      get { return _lPrefetch; }
    }

    public IEnumerable<AssetCollectionManifestEntry> ManifestEntries
    {
      get { return _dictTransitions.Values; }
    }

    #endregion // Properties

    /////////////////////////////////////////////////////////////////////////////////////////
    #region Constructors

    public AssetCollection(Model m)
    {
      _m = m;
      _lRestPagesPerStream = kiPagesPerRestSequenceBlock;

      _seqs = new List<PageSequence>();
      _lSeqLengths = new List<int>();

      _dictTransitions = new Dictionary<Transition, AssetCollectionManifestEntry>();

      _seqRest = new PageSequence();

      _lPrefetch = new List<Transition>();
    }

    #endregion Constructors

    /////////////////////////////////////////////////////////////////////////////////////////
    #region Manifest

    public void Add(AssetCollectionManifestEntry entry)
    {
      // Entries with no transition are dropped entirely, so their sequence is not registered
      // either. A sequence is appended only the first time it is seen, so its id stays the same.
      // An entry for a transition equal to an earlier one replaces it in the manifest.
      if (entry.Transition != null)
      {
        if (!_seqs.Contains(entry.Sequence))
        {
          _seqs.Add(entry.Sequence);
        }

        _dictTransitions[entry.Transition] = entry;
      }
    }

    public void AddPrefetchTransition(Transition e)
    {
      if (!_lPrefetch.Contains(e))
      {
        _lPrefetch.Add(e);
      }
    }

    public PageSequence GetPrefetchPageSequence()
    {
      // The dictionary keys act as a set, so a page shared by several prefetch transitions is
      // emitted once. The result is sorted ascending, not kept in access order: pages 5,3 and 3,9
      // give the sequence 3,5,9.
      Dictionary<long, bool> dictAllPages = new Dictionary<long, bool>();

      foreach (Transition e in _lPrefetch)
      {
        for (int iPageOffset = 0; iPageOffset < e.PageSequence.Length; iPageOffset++)
        {
          dictAllPages[e.PageSequence[iPageOffset]] = true;
        }
      }

      List<long> lPages = new List<long>();
      lPages.AddRange(dictAllPages.Keys);
      lPages.Sort();

      PageSequence seqAllPages = new PageSequence();

      foreach (long lPage in lPages)
      {
        int iPage = (int) lPage;
        seqAllPages.Append(iPage);
      }

      return seqAllPages;
    }

    public AssetCollectionManifestEntry GetAssetForTransition(Transition e)
    {
      // Throws KeyNotFoundException if the transition has no manifest entry.
      return _dictTransitions[e];
    }

    public int GetSequenceId(PageSequence seq)
    {
      // Returns -1 for a sequence that was never added.
      return _seqs.IndexOf(seq);
    }

    public int GetSequenceLength(int i)
    {
      // the SeqLengths list is only populated if the sequences were never loaded
      if (_seqs.Count > 0)
      {
        return _seqs[i].Length;
      }

      return _lSeqLengths[i];
    }

    #endregion // Manifest

    /////////////////////////////////////////////////////////////////////////////////////////
    #region Save

    public void Save(BinaryWriter writer)
    {
      writer.Write((uint)_dictTransitions.Count);

      foreach (AssetCollectionManifestEntry entry in _dictTransitions.Values)
      {
        entry.Save(this, writer);
      }

      writer.Write((uint)_seqs.Count);

      for (int iSeq = 0; iSeq < _seqs.Count; iSeq++)
      {
        writer.Write((uint)_seqs[iSeq].Length);
      }

      _seqRest.Save(writer);
      // The constant is written here rather than _lRestPagesPerStream, and Load reads it back into
      // _lRestPagesPerStream.
      writer.Write((uint)kiPagesPerRestSequenceBlock);

      writer.Write((uint)_lPrefetch.Count);

      // The sort is in place, so the prefetch list keeps ascending id order after Save returns.
      _lPrefetch.Sort(delegate (Transition e1, Transition e2) { return e1.Id.CompareTo(e2.Id); });

      foreach (Transition e in _lPrefetch)
      {
        writer.Write((uint)e.Id);
      }
    }


    #endregion // Save

    /////////////////////////////////////////////////////////////////////////////////////////
    #region Load

    public void Load(Model m, bool fApplyPrefetch, BinaryReader reader)
    {
      _dictTransitions.Clear();
      _seqRest.Clear();
      _lPrefetch.Clear();

      // Transitions
      {
        // Ids in the stream are resolved through m.GetTransitionForId, so the model's transitions
        // must already carry those ids.
        uint iTransitions = reader.ReadUInt32();

        for (uint iTransition = 0; iTransition < iTransitions; iTransition++)
        {
          uint iId = reader.ReadUInt32();
          uint iSequenceId = reader.ReadUInt32();

          // Loaded entries hold only the sequence id, not a PageSequence object.
          AssetCollectionManifestEntry entry = new AssetCollectionManifestEntry(m.GetTransitionForId(iId), (int) iSequenceId);

          _dictTransitions[entry.Transition] = entry;
        }
      }

      // Sequence lengths
      uint cSequenceCount = reader.ReadUInt32();

      for (int cSeq = 0; cSeq < cSequenceCount; cSeq++)
      {
        _lSeqLengths.Add((int)reader.ReadUInt32());
      }

      // Remaining
      _seqRest.Load(reader);
      _lRestPagesPerStream = reader.ReadUInt32();

      // Prefetch candidates
      uint cPrefetchEntries = reader.ReadUInt32();

      for (int i = 0; i < cPrefetchEntries; i++)
      {
        uint iTransition = reader.ReadUInt32();
        Transition e = m.GetTransitionForId(iTransition);

        _lPrefetch.Add(e);
      }
    }

    #endregion // Load
  }
}
