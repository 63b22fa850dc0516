using System;
using System.Collections.Generic;
using System.IO;
using Braretro.XStream.Model.Automata;

namespace Braretro.XStream.Model.Transcript {
  /// <summary>
  /// An ordered list of recorded events, plus nested child transcripts, with an index from each
  /// page to its most recent access event.
  /// </summary>
  public class Transcript {
    /// <summary>
    /// The signature is written by BinaryWriter as a length-prefixed string and must match exactly
    /// on load.
    /// </summary>
    public const String Signature = "XSTr";
    /// <summary>
    /// Loading rejects any stored version above this one, and only version 2 and later carry the
    /// application and performance blocks.
    /// </summary>
    public const Int32 Version = 2;

    private Int32 _iTotalPages;
    private PropertyVector _discGlobal;
    public readonly ApplicationProperties ApplicationProperties;
    public readonly PerformanceCharacteristics PerformanceCharacteristics;
    private List<TranscriptEvent> _lEvents;
    private List<Transcript> _lChildTranscripts;
    /// <summary>
    /// Maps each page to the list index of its latest access event, and a later access overwrites
    /// the earlier entry.
    /// </summary>
    private Dictionary<Int64, Int32> _dictAccessedPages;

    /// <summary>Retrieves the number of total pages configured in the virtual machine for recording this transcript.</summary>
    public Int32 TotalPages { get { return _iTotalPages; } }

    /// <summary>Retrieves the global properties in effect for the entire transcript.</summary>
    public PropertyVector GlobalProperties { get { return _discGlobal; } }

    /// <summary>Retrieves any transcript event at a specified index.</summary>
    public TranscriptEvent this[Int32 i] { get { return _lEvents[i]; } }

    /// <summary>Retrieves the most recent event in this transcript.</summary>
    public TranscriptEvent LastEvent { get { return _lEvents.Count > 0 ? _lEvents[_lEvents.Count-1] : null; } }

    /// <summary>Retrieves the most recent page access event in this transcript, or null if no such event exists.</summary>
    public PageAccessTranscriptEvent LastPageAccessEvent {
      get {
        // Scans backward from the end, so the cost grows with the number of trailing events that
        // are not page accesses.
        for(Int32 e=_lEvents.Count-1;e>=0;e--) {
          if(_lEvents[e] is PageAccessTranscriptEvent) return (PageAccessTranscriptEvent)_lEvents[e];
        }
        return null;
      }
    }

    /// <summary>Retrieves the ReadOnlyCollection that represents the children transcripts of this one.</summary>
    public System.Collections.ObjectModel.ReadOnlyCollection<Transcript> Children { get { return _lChildTranscripts.AsReadOnly(); } }

    /// <summary>Retrieves the number of transcript events in this transcript.</summary>
    public Int32 Length { get { return _lEvents.Count; } }

    /// <summary>Constructs a blank Transcript.</summary>
    /// <param name="iTotalPages">The total number of pages in the virtual machine used in generating this transcript.</param>
    public Transcript(Int32 iTotalPages) {
      // Every event, child and page-index collection is created here, so the loading constructor
      // inherits empty collections.
      _lEvents = new List<TranscriptEvent>();
      _lChildTranscripts = new List<Transcript>();
      _dictAccessedPages = new Dictionary<Int64,Int32>();
      _iTotalPages = iTotalPages;
      _discGlobal = new PropertyVector();
      // The operating system is always taken from the running process, even for a transcript that
      // is later loaded from a stream.
      _discGlobal.SetIntValue(PropertyVector.Properties.OperatingSystem,(Int32)PropertyVector.GetCurrentOperatingSystem());
      ApplicationProperties = new ApplicationProperties();
      PerformanceCharacteristics = new PerformanceCharacteristics();
    }

    /// <summary>Constructs a Transcript from a BinaryReader.</summary>
    /// <param name="reader">The BinaryReader from which to read a Transcript.</param>
    public Transcript(BinaryReader reader) : this(-1) {
      // Starts from -1 total pages, and that value is replaced by the stored count during the
      // load.
      _Load(reader);
    }

    /// <summary>Adds a transcript event to the end of the transcript.  This should largely be done in
    /// conjunction with the Transcript.LastEvent property.</summary>
    /// <param name="e">The event to append to the transcript.</param>
    public void AddTranscriptEvent(TranscriptEvent e) {
      // The event is added before its index is taken, so Count-1 is the position of this event.
      _lEvents.Add(e);
      // Gives the event a back-reference to its owning transcript, and an event added to a second
      // transcript would point only at the last one.
      e.Transcript = this;
      if(e is PageAccessTranscriptEvent) {
        PageAccessTranscriptEvent ev = ((PageAccessTranscriptEvent)e);
        // Overwriting keeps only the newest index per page, so an earlier access to the same page
        // can no longer be looked up.
        _dictAccessedPages[ev.Page] = _lEvents.Count-1;
      }
    }

    /// <summary>Adds the specified transcript as a child transcript of this transcript.  Use as part of building nested transcripts.</summary>
    /// <param name="t">The child transcript to append to this transcript.</param>
    public void AddTranscript(Transcript t) {
      _lChildTranscripts.Add(t);
    }

    /// <summary>Finds the first index of a transcript containing a page access.</summary>
    /// <param name="i">The index in this transcript from which to start the scan.</param>
    /// <returns>The index of the first transcript entry that contains a page access.</returns>
    public Int32 FindFirstPageAccessEvent(Int32 i) {
      // Returns -1 when the start index is at or past the end.
      for(;i<_lEvents.Count;i++) {
        if(_lEvents[i] is PageAccessTranscriptEvent) return i;
      }
      return -1;
    }

    /// <summary>Finds the Nth page access event from a specified index.</summary>
    /// <param name="i">The index in this transcript from which to start scanning.</param>
    /// <param name="n">The Nth instance of a page access event.</param>
    /// <returns>The transcript index just past the Nth page access event from index <paramref name="i"/>, or -1 if not such index/page access event exists.</returns>
    public Int32 FindNthPageAccessEvent(Int32 i, Int32 n) {
      // Counts page accesses from i and returns the index just past the nth one. For events
      // [P,x,P] with i=0 and n=2 it returns 3. With n<=0 it returns -1 unless the list is empty,
      // because n only decreases.
      while(i<_lEvents.Count) {
        if(_lEvents[i] is PageAccessTranscriptEvent) n--;
        i++;
        if(n==0) return i;
      }
      return -1;
    }

    /// <summary>Finds the first transcript event of type PageAccessTranscriptEvent scanning backward from a specified index.</summary>
    /// <param name="i">The index in this transcript from which to start scanning.</param>
    /// <returns>The first transcript entry index scanning backward from index <paramref name="i"/> that represents a TranscriptEvent
    /// of type PageAccessTranscriptEvent.  Returns -1 if not such transcript event exists.</returns>
    public Int32 FindPreviousPageAccessEvent(Int32 i) {
      // The caller must keep i below Length, since the first read happens at i itself.
      for(;i>=0;i--) {
        if(_lEvents[i] is PageAccessTranscriptEvent) return i;
      }
      return -1;
    }

    /// <summary>Retrieves the last instance of a PageAccessTranscriptEvent for a particular page.</summary>
    /// <param name="lPage">The page for which to retrieve the last page access event.</param>
    /// <returns>The last instance of a PageAccessTranscriptEvent in the transcript for page <paramref name="lPage"/>, or null if not such
    /// page access event exists.</returns>
    public PageAccessTranscriptEvent GetPageAccessEvent(Int64 lPage) {
      // Returns null for pages that were never accessed rather than throwing.
      if(!_dictAccessedPages.ContainsKey(lPage)) return null;
      return _lEvents[_dictAccessedPages[lPage]] as PageAccessTranscriptEvent;
    }

    /// <summary>Retrieves the index of a PageAccessTranscriptEvent in the transcript for a particular page.</summary>
    /// <param name="lPage">The page for which to retrieve the index of the last page access event.</param>
    /// <returns>The index of the last instance of a PageAccessTranscriptEvent in the transcript for page <paramref name="lPage"/>, or -1 if not such
    /// page access event exists.</returns>
    public Int64 GetPageAccessEventIndex(Int64 lPage) {
      if(!_dictAccessedPages.ContainsKey(lPage)) return -1;
      return _dictAccessedPages[lPage];
    }

    /// <summary>Saves the transcript to the specified BinaryWriter.</summary>
    /// <param name="writer">The BinaryWriter to which to write the transcript.</param>
    public void Save(BinaryWriter writer) {
      // Field order here must match _Load exactly: signature, version, application properties,
      // performance data, page count, events, children.
      writer.Write(Signature);
      writer.Write(Version);
      ApplicationProperties.Save(writer);
      PerformanceCharacteristics.Save(writer);
      // The page count is stored unsigned, so -1 is written as 0xFFFFFFFF and reads back as -1
      // after the cast in _Load.
      writer.Write((UInt32)TotalPages);
      writer.Write((UInt32)_lEvents.Count);
      foreach(TranscriptEvent e in _lEvents) {
        e.Save(writer);
      }
      writer.Write((UInt32)_lChildTranscripts.Count);
      foreach(Transcript t in _lChildTranscripts) {
        // Each child writes its own signature and version, and _Load reads them back recursively.
        t.Save(writer);
      }
    }

    /// <summary>Loads a serialized transcript from the specified BinaryReader.</summary>
    /// <param name="reader">The BinaryReader from which to load the transcript.</param>
    private void _Load(BinaryReader reader) {
      if(reader.ReadString() != Signature) {
        throw new InvalidDataException("Invalid transcript signature");
      }
      Int32 iVer = reader.ReadInt32();
      // Newer versions are refused, and older ones skip the property blocks because those were
      // absent before version 2.
      if(iVer > Version) {
        throw new InvalidDataException("Forward transcript version");
      }
      else if(iVer >= 2) {
        ApplicationProperties.Load(reader);
        PerformanceCharacteristics.Load(reader);
      }
      _iTotalPages = (Int32)reader.ReadUInt32();
      UInt32 iCount = reader.ReadUInt32();
      for(UInt32 i=0;i<iCount;i++) {
        // The type byte is read here, and each event's Load then reads only the fields that follow
        // it.
        TranscriptEvent.TranscriptEventTypes type = (TranscriptEvent.TranscriptEventTypes) reader.ReadByte();
        TranscriptEvent e = null;
        switch(type) {
          // A type byte not listed below leaves e null.
          case TranscriptEvent.TranscriptEventTypes.ProcessStartEvent: e = new ProcessStartTranscriptEvent(); break;
          case TranscriptEvent.TranscriptEventTypes.ThreadStartEvent: e = new ThreadStartTranscriptEvent(); break;
          case TranscriptEvent.TranscriptEventTypes.PageAccessEvent: e = new PageAccessTranscriptEvent(); break;
          case TranscriptEvent.TranscriptEventTypes.BlockedExecutionEvent: e = new BlockedExecutionTranscriptEvent(); break;
        }
        e.Load(reader);
        // Each event goes through AddTranscriptEvent so that the page index and back-references
        // are rebuilt.
        AddTranscriptEvent(e);
      }
      UInt32 iTCount = reader.ReadUInt32();
      for(UInt32 i=0;i<iTCount;i++) {
        // Children get the parent's page count from the constructor, but each child's own _Load
        // then overwrites it with the stored value.
        Transcript t = new Transcript(_iTotalPages);
        t._Load(reader);
        _lChildTranscripts.Add(t);
      }
    }
    }
  }
