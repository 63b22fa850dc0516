/*
 * Turns a model and its transcripts into streaming assets on disk. Compile fills an asset
 * collection in a fixed order: prefetch transitions from a buffering schedule, merged page groups
 * for similar transitions near branching states, path streams in breadth-first order that use
 * those groups, and a rest sequence built from transcript page counts. Save then writes the model
 * file, the prefetch, path, rest and panic streams, and a registration file, copying pages from
 * the application file. Save needs Compile first, since the asset collection is null until Compile
 * runs.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Braretro.Common.Utility;

using PelvaZa.Config;
using Braretro.XStream.Model;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Automata.Traversals;
using Braretro.XStream.Model.Prediction;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Model.Build
{
	public class ModelCompiler
	{
		public const string ModelFilename = "model.xm";
		public const string ModelExtension = "xm";
		public const string XStreamPrefix = "s";
		public const string RestPrefix = "r";
		public const string PanicPrefix = "q";
		public const string PrefetchPrefix = "p";
		public const string XStreamExtension = "xs";
		public const string XRegExtension = "xreg";

		/// <summary>
		/// A path stream is closed once it holds at least this many pages.
		/// </summary>
		public const int MinPagesPerStream = 128;
		/// <summary>
		/// Save splits the rest sequence into files of this many pages.
		/// </summary>
		public const int RestPagesPerStream = 256;
		/// <summary>
		/// A file enters the object index only when its last page minus its first page reaches this
		/// value.
		/// </summary>
		public const int ObjectIndexPageThreshold = 128;
		public const double MergeThreshold = 0.2;
		/// <summary>
		/// The search stops once more than this many transitions are collected, so up to 65 are
		/// compared.
		/// </summary>
		public const int MaxMergeSearchSet = 64;
		public const int PageSize = 4096;

		private ModelSettings _settings;
		private Model _m;
		private AssetCollection _assets;
		private Dictionary<State, PageSequenceMetric> _dictMetrics;
		private Dictionary<Transition, PageSequence> _dictMergeSequences;
	
		/// <summary>
		/// Ceiling division into 4096-byte pages: 0 bytes give 0 pages, 4096 give 1, and 4097 give
		/// 2.
		/// </summary>
		public static int TotalPages(long cbTotalSize)
		{
			return (int) ((cbTotalSize + PageSize - 1)/PageSize);
		}

		public ModelCompiler(Model m)
			: this(m, ModelSettings.Default)
		{
		}

		public ModelCompiler(Model m, ModelSettings settings)
		{
			_m = m;
			_settings = settings;

			_assets = null;
		}

		public void Compile(IEnumerable<Transcript.Transcript> lTranscripts, out AssetCollection assets)
		{
			_assets = new AssetCollection(_m);
			_dictMergeSequences = new Dictionary<Transition, PageSequence>();

			_CompilePrefetch();
			// Merge groups must exist before _CompilePaths, which reads them through
			// _GetPageSequenceForTransition.
			_CompileMergeSequences();
			_CompilePaths();
			_CompileRest(lTranscripts, _m.TotalPages);

			assets = _assets;
		}

		// computes the prefetch size without writing to disk
		public int ComputePrefetchSizePages()
		{
			List<Transition> lTransitions = _CompilePrefetchPages();
			Dictionary<int, bool> dictUniquePfPages = new Dictionary<int, bool>();

			foreach (Transition t in lTransitions)
			{
				for (int i=0; i < t.PageSequence.Length; i++)
				{
					dictUniquePfPages[t.PageSequence[i]] = true;
				}
			}

			return dictUniquePfPages.Keys.Count;
		}		

		// compiles the prefetch: returns a list of transitions via buffering sched.
		private List<Transition> _CompilePrefetch()
		{
			List<Transition> lPrefetchTransitions = _CompilePrefetchPages();
			foreach (Transition t in lPrefetchTransitions)
			{
				_assets.AddPrefetchTransition(t);
			}

			return lPrefetchTransitions;
		}

		private List<Transition> _CompilePrefetchPages()
		{
			List<Transition> lPrefetchTransitions = new List<Transition>();

			foreach (Transition t in new BufferingSchedule(_m, _m.OriginState, null, null, _m.DefaultPerformanceCharacteristics.BufferingXferRateKbps, _m.DefaultPerformanceCharacteristics.PrefetchExecutionSeconds, true))
			{
				lPrefetchTransitions.Add(t);
			}

			return lPrefetchTransitions;
		}

		/// <summary>
		/// For each state with more than one outgoing transition, gathers transitions in
		/// breadth-first edge order starting there and measures every pair of their page sequences
		/// with PageSequenceMetric. Pairs whose distance is at most 0.2 are merged. A transition
		/// reached from several states can join merges for each of them.
		/// </summary>
		private void _CompileMergeSequences()
		{
			_dictMetrics = new Dictionary<State, PageSequenceMetric>();

			foreach (State st in _m.States)
			{
				if (st.Degree > 1)
				{
					List<Transition> lTrans = new List<Transition>();
					List<PageSequence> lSeq = new List<PageSequence>();
					foreach (Transition t in new BFSEdgeTraversal(_m, st))
					{
						if (lTrans.Count > MaxMergeSearchSet) { break; }
						
						lTrans.Add(t);
						lSeq.Add(t.PageSequence);
					}

					PageSequenceMetric m = new PageSequenceMetric(lSeq);
					

					for (int seq1 = 0; seq1 < lSeq.Count; seq1++)
					{
						for (int seq2 = seq1 + 1; seq2 < lSeq.Count; seq2++)
						{
							if (m.GetDistance(seq1, seq2) <= MergeThreshold)
							{
								_CompileMergeSequences(seq1, seq2, lTrans);
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Takes the group already mapped to t1, else the one mapped to t2, else a new group seeded
		/// with t1's pages and mapped to t1. It then appends t2's missing pages, maps t2 to the
		/// group and sorts it. Because the groups are shared objects, later pairs extend earlier
		/// ones: t1 with pages 5 and 3 and t2 with pages 3 and 9 give one group holding 3, 5 and 9.
		/// </summary>
		private void _CompileMergeSequences(int s1, int s2, List<Transition> lTransitions)
		{
			Transition t1 = lTransitions[s1];
			Transition t2 = lTransitions[s2];
			
			PageSequence s;
			if (_dictMergeSequences.ContainsKey(t1))
			{
				s = _dictMergeSequences[t1];
			}
			else if (_dictMergeSequences.ContainsKey(t2))
			{
				s = _dictMergeSequences[t2];
			}
			else
			{
				s = new PageSequence();
				_dictMergeSequences[t1] = s;
				s.Append(t1.PageSequence);
			}

			for (int i=0; i < t2.PageSequence.Length; i++)
			{
				if (!s.ContainsPage(t2.PageSequence[i]))
				{
					s.Append(t2.PageSequence[i]);
				}
			}
			
			_dictMergeSequences[t2] = s;
			s.Sort();
		}

		/// <summary>
		/// Returns the merged group when one exists, so a merged transition streams every page of
		/// its group.
		/// </summary>
		private PageSequence _GetPageSequenceForTransition(Transition e)
		{
			if (_dictMergeSequences.ContainsKey(e)) { return _dictMergeSequences[e]; }
			return e.PageSequence;
		}

		/// <summary>
		/// Walks the states breadth-first. For each outgoing transition it records a manifest entry
		/// with the stream being filled, then appends that transition's pages. A stream closes at
		/// 128 pages or at the final transition, so a stream can exceed 128: transitions of 100, 50
		/// and 30 pages put the first two in one 150-page stream and start the third in a new one.
		/// </summary>
		private void _CompilePaths()
		{
			List<State> lStates = new List<State>();
			foreach (State st in new BFSStateTraversal(_m))
			{
				lStates.Add(st);
			}

			PageSequence seq = new PageSequence();

			for (int i = 0; i < lStates.Count; i++)
			{
				for (int j = 0; j < lStates[i].Degree; j++)
				{
					Transition e = lStates[i][j];
					AssetCollectionManifestEntry stream = new AssetCollectionManifestEntry(e, seq);
					_assets.Add(stream);
					
					seq.Append(_GetPageSequenceForTransition(e));

					if (seq.Length >= MinPagesPerStream ||
						(i == lStates.Count - 1 && j == lStates[i].Degree - 1))
					{
						seq.Sort();
						seq = new PageSequence();
					}
				}
			}
						
		}

		// compiles the "rest": a stream of all pages not accessed in every
		// transcript, starting with the pages that are accessed the least
		private void _CompileRest(IEnumerable<Transcript.Transcript> lTranscripts, long lTotalPages)
		{
			long[] lCounts = new long[lTotalPages];

			// count the number of accesses to each page; they are recorded in the thread
			// transcripts, the children of each process transcript
			int cImages = 0;
			foreach (Transcript.Transcript tRoot in lTranscripts)
			{
				foreach (Transcript.Transcript tProcess in tRoot.Children)
				foreach (Transcript.Transcript t in tProcess.Children)
				for (int i = 0; i < t.Length; i++)
				{
					if (t[i] is PageAccessTranscriptEvent)
					{
						// The counts array is indexed by page number, so an access to a page
						// outside 0 to lTotalPages-1 throws.
						lCounts[((PageAccessTranscriptEvent)t[i]).Page]++;
					}
				}

				// Counts the root transcripts; this is the value the page counts are compared
				// against below.
				cImages++;
			}

			// sort the pages into bins by the number of times they are accessed
			Dictionary<long, List<long>> dictCountsToPages = new Dictionary<long,List<long>>();
			for (int i=0; i < lTotalPages; i++)
			{
				if (!dictCountsToPages.ContainsKey(lCounts[i]))
				{
					dictCountsToPages[lCounts[i]] = new List<long>();
				}
				dictCountsToPages[lCounts[i]].Add(i);
			}
			
			// compile them into one giant page sequence, starting with
			// the pages that are accessed the least
			PageSequence seq = new PageSequence();
			List<long> lCountKeys = new List<long>();
			foreach (long l in dictCountsToPages.Keys) { lCountKeys.Add(l); }
			lCountKeys.Sort();

			for (int i=0; i < lCountKeys.Count; i++)
			{
				// Skips only pages whose total count equals the number of root transcripts. With 3
				// roots, a page counted 3 times is left out, while counts 0 and 5 are kept, with 0
				// first.
				if (lCountKeys[i] == cImages) continue;
				// Within a bin, pages stay in ascending order, since the bins were filled by
				// increasing index.
				for (int j=0; j < dictCountsToPages[lCountKeys[i]].Count; j++)
				{
					int p = (int) dictCountsToPages[lCountKeys[i]][j];
					seq.Append(p, 0);
				}
			}

			_assets.RestSequence = seq;
		}

		/// <summary>
		/// Maps large files inside the application package to page ranges. Offsets become absolute
		/// by adding the stream position left after the package configuration is read.
		/// </summary>
		public static ObjectIndex CompileObjectIndex(Model m)
		{
			ObjectIndex oi = new ObjectIndex(m);
			long lOffsetInSpace = 0;
			long lSizeOnDisk = 0;

			using (FileStream fs = new FileStream(m.ApplicationPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (Configuration fp = ConfigStreamerBinary.GetPackageConfig(fs, false, false))
				{
					long lBase = fs.Position;
					foreach (PelvaZa.Config.Layer l in fp.Layers)
					{
						foreach (VirtualFileNode vfn in l.Filesystem.Files())
						{
							vfn.GetFileSvmInfo(out lOffsetInSpace, out lSizeOnDisk);

							if (lSizeOnDisk != 0)
							{
								lOffsetInSpace += lBase;
								// The end page holds the file's last byte. 524288 bytes from
								// offset 0 end on page 127, a span of 127 that misses the
								// threshold, while 1048576 bytes from absolute offset 8192 span
								// pages 2 to 257 and are indexed.
								long lEndOffset = lOffsetInSpace + lSizeOnDisk - 1;
								int ixStartPage = (int) (lOffsetInSpace/PageSize);
								int ixEndPage = (int) (lEndOffset/PageSize);
									
								if ((ixEndPage - ixStartPage) >= ObjectIndexPageThreshold)
								{
									oi.Add(new ObjectIndexEntry(vfn.GetFullPath(), ObjectIndexEntryType.File, ixStartPage, ixEndPage));
								}
							}
						}
					}
				}
			}

			return oi;
		}

		public void Save(string sPath, ModelCompilerProgressSink progress)
		{
			if (!Directory.Exists(sPath))
			{
				Directory.CreateDirectory(sPath);
			}

			using (FileStream fs = new FileStream(System.IO.Path.Combine(sPath, ModelFilename), FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				_m.Save(fs);
			}

			using (FileStream appsvmfs = new FileStream(_m.ApplicationPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				progress.StartPrefetch();
				using (FileStream fs = new FileStream(System.IO.Path.Combine(sPath, GetStreamFilename(AssetTypes.Prefetch, -1)), FileMode.Create, FileAccess.Write, FileShare.Read))
				{
					_assets.GetPrefetchPageSequence().SaveXStream(appsvmfs, fs, _settings.CompressPrefetch, _settings.UseForwardHeadersPrefetch);
				}
				
				progress.StartSequencesOrRest(_assets.SequenceCount);
				foreach (PageSequence seq in _assets.Sequences)
				{
					using (FileStream fs = new FileStream(System.IO.Path.Combine(sPath, GetStreamFilename(AssetTypes.Sequence, _assets.GetSequenceId(seq))), FileMode.Create, FileAccess.Write, FileShare.Read))
					{
						// The two flags that the prefetch call takes from settings are fixed here
						// to true and false.
						seq.SaveXStream(appsvmfs, fs, true, false);
						progress.IncrementProgress(fs.Name);
					}
				}

				progress.StartSequencesOrRest(_assets.RestSequenceCount);
				// One file per 256 pages, rounded up: a 600-page rest sequence gives r0, r1 and
				// r2, starting at pages 0, 256 and 512.
				for (int i = 0; i < (_assets.RestSequence.Length + RestPagesPerStream - 1) / RestPagesPerStream; i++)
				{
					PageSequence seq = _assets.RestSequence.GetSubsequence(i * RestPagesPerStream, RestPagesPerStream);
					using (FileStream fs = new FileStream(System.IO.Path.Combine(sPath, GetStreamFilename(AssetTypes.Rest, i)), FileMode.Create, FileAccess.Write, FileShare.Read))
					{
						seq.SaveXStream(appsvmfs, fs, true, false);
						progress.IncrementProgress(fs.Name);
					}
				}

				progress.StartPanic();

				// The panic stream covers every page of the model in ascending order.
				List<int> lSequentialPages = new List<int>();
				for (int i = 0; i < _m.TotalPages; i++)
				{
					lSequentialPages.Add(i);
				}

				using (FileStream fs = new FileStream(System.IO.Path.Combine(sPath, GetStreamFilename(AssetTypes.Panic, -1)), FileMode.Create, FileAccess.Write, FileShare.Read))
				{
					SequencedFile.MakeSequencedFile(appsvmfs, lSequentialPages, fs, PageSize);
				}

				using (FileStream fs = new FileStream(System.IO.Path.Combine(sPath, GetStreamFilename(AssetTypes.Registration, -1)), FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
				{
					// The writers above were handed this same stream, so it is rewound before the
					// package configuration is parsed again.
					appsvmfs.Seek(0, SeekOrigin.Begin);
					PelvaZa.Config.Configuration fp = ConfigStreamerBinary.GetPackageConfig(appsvmfs, true, false);
					// Legacy settings write the setup configuration; Default settings save the
					// whole parsed configuration.
					if (_settings.SaveSetupConfig)
					{
						ConfigStreamerBinary.SaveSetupConfig(fs, fp);
					}
					else
					{
						ConfigStreamerBinary configStreamer = new ConfigStreamerBinary(fp);
						configStreamer.Save(fs);
					}
				}
			}			
		}	

		/// <summary>
		/// Fixed names ignore lSequenceId, and Save passes -1 for them. Rest with id 2 gives r2.xs,
		/// Sequence with id 7 gives s7.xs, and unlisted types give null.
		/// </summary>
		public static string GetStreamFilename(AssetTypes type, long lSequenceId)
		{
			switch (type)
			{
				case AssetTypes.Rest:
					return RestPrefix + lSequenceId.ToString() + "." + ModelCompiler.XStreamExtension;
				case AssetTypes.Panic:
				// Object blocks are page ranges of the panic stream, which holds every page in order.
				case AssetTypes.Object:
					return ModelCompiler.PanicPrefix + "." + ModelCompiler.XStreamExtension;
				case AssetTypes.Prefetch:
				case AssetTypes.Application:
				case AssetTypes.StreamingPrefetch:
					return ModelCompiler.PrefetchPrefix + "." + ModelCompiler.XStreamExtension;
				// Save writes the object index inside the model file.
				case AssetTypes.Model:
				case AssetTypes.ObjectIndex:
					return ModelCompiler.ModelFilename;
				case AssetTypes.Registration:
				case AssetTypes.AppConfig:
				case AssetTypes.Build:
				case AssetTypes.Package:
				case AssetTypes.PackageConfigTransient:
					return ModelCompiler.PrefetchPrefix + "." + ModelCompiler.XRegExtension;
				case AssetTypes.Sequence:
				case AssetTypes.Transition:
					return ModelCompiler.XStreamPrefix + lSequenceId.ToString() + "." + ModelCompiler.XStreamExtension;
				default:
					return null;
			}
		}
	}

	/// <summary>
	/// Flag sets fixed at construction through initializers. Legacy and Default differ on all three
	/// flags, and the one-argument ModelCompiler constructor uses Default.
	/// </summary>
	public sealed class ModelSettings
	{
		public bool CompressPrefetch { get; private set; }
		public bool UseForwardHeadersPrefetch { get; private set; }
		public bool SaveSetupConfig { get; private set; }
		public static readonly ModelSettings Legacy = new ModelSettings { CompressPrefetch = true, UseForwardHeadersPrefetch = false, SaveSetupConfig = true };
		public static readonly ModelSettings Default = new ModelSettings { CompressPrefetch = false, UseForwardHeadersPrefetch = true, SaveSetupConfig = false };
	}
}
