/*
 * Keeps trust or block decisions per source, where a source is a lowercased scheme-plus-authority
 * string or the wildcard "*". The decisions are saved as JSON with a "sources" array of
 * hub/trusted pairs. An optional parent (the all-users file) is combined through a composition
 * mode: with Inherit the instance's own records win, and with Override the parent's records win.
 * Lookups in _GetRecord also fall back to the URL without credentials and then to the wildcard.
 * Trust, Block, Remove and Save act only on the instance's own records, never on the parent's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Output;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Braretro.Common.Shared;

namespace Braretro.Cmd
{
	public class TrustedSources
	{
		public const string Wildcard = "*";
		
		private TrustedSources _parent;
		private Settings.CompositionMode _compMode;
		private Dictionary<Source, SourceRecord> _sources = new Dictionary<Source, SourceRecord>();
		private string _path;

		/// <summary>
		/// Built for display. With Inherit, parent entries are written first and then overwritten
		/// by the instance's own; with Override, the parent entries are written last. FromParent
		/// records which side supplied each entry.
		/// </summary>
		private Dictionary<Source, SourceRecordOwner> ComposedSources
		{
			get
			{
				Dictionary<Source, SourceRecordOwner> ret = new Dictionary<Source, SourceRecordOwner>();
				if (_parent != null && _compMode == Settings.CompositionMode.Inherit)
					foreach (KeyValuePair<Source, SourceRecord> v in _parent._sources)
						ret[v.Key] = new SourceRecordOwner(v.Value, true);
				foreach (KeyValuePair<Source, SourceRecord> v in _sources)
					ret[v.Key] = new SourceRecordOwner(v.Value, false);
				if (_parent != null && _compMode == Settings.CompositionMode.Override)
					foreach (KeyValuePair<Source, SourceRecord> v in _parent._sources)
						ret[v.Key] = new SourceRecordOwner(v.Value, true);
				return ret;
			}
		}
		
		
		/// <summary>
		/// Clear seeds the two built-in trusted hosts, so a new instance trusts them even when no
		/// file is loaded or the file is missing, empty or unreadable.
		/// </summary>
		public TrustedSources()
		{
			Clear();
		}

		public TrustedSources(TrustedSources parent, Settings.CompositionMode compMode) : this()
		{
			_parent = parent;
			_compMode = compMode;
		}
		
		
		public static TrustedSources Load()
		{
			string path = Path.Combine(Paths.Current.RootDir, "trusted-sources.json");
			var ret = new TrustedSources();
			ret._Load(path);
			return ret;
		}

		public static TrustedSources Load(Settings.CompositionMode compMode)
		{
			string path1 = Paths.Current.TrustedSourcesFile(allUsers: true);
			string path2 = Paths.Current.TrustedSourcesFile(allUsers: false);

			// When both paths are the same, the all-users context is assumed and no parent is
			// attached.
			if (String.Equals(path1, path2))
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "TrustedSources loaded with composition mode in all-users context");
				return Load();
			}

			TrustedSources parent = new TrustedSources();
			// A parent whose file is missing still holds the seeded default records.
			if (File.Exists(path1))
				parent._Load(path1);
			TrustedSources ret = new TrustedSources(parent, compMode);
			// _path becomes the per-user file, so Save() writes there even when that file did not
			// exist yet.
			ret._Load(path2);
			return ret;
		}
		
		
		/// <summary>
		/// A record whose Trusted is null ("indifferent") counts as neither blocked nor trusted.
		/// </summary>
		public bool IsBlocked(string source)
		{
			SourceRecord r = _GetRecord(source);
			return (r != null && r.Trusted.HasValue && r.Trusted.Value == false);
		}
		
		
		public bool IsTrusted(string source)
		{
			SourceRecord r = _GetRecord(source);
			return (r != null && r.Trusted.HasValue && r.Trusted.Value == true);
		}
		
		
		/// <summary>
		/// An existing record is flipped in place; otherwise a new one is added. A parent record is
		/// never touched, so in Override mode a parent block still decides the lookup.
		/// </summary>
		public Return<SourceRecord> Trust(string source)
		{
			Return<Source> ret = Source.Create(source);
			if (ret.IsFailure)
				return (Return<SourceRecord>)ret.AsFailed();

			Source src = (Source)ret;
			SourceRecord record;
			if (_sources.TryGetValue(src, out record))
				record.Trusted = true;
			else
			{
				record = new SourceRecord(src, true);
				_sources[src] = record;
			}
			return record;
		}
		
		
		public Return<SourceRecord> Block(string source)
		{
			Return<Source> ret = Source.Create(source);
			if (ret.IsFailure)
				return (Return<SourceRecord>)ret.AsFailed();

			Source src = (Source)ret;
			SourceRecord record;
			if (_sources.TryGetValue(src, out record))
				record.Trusted = false;
			else
			{
				record = new SourceRecord(src, false);
				_sources[src] = record;
			}
			return record;
		}
		
		
		/// <summary>
		/// Succeeds with true only when the normalized source was present among this instance's
		/// records, which includes the seeded defaults.
		/// </summary>
		public Return<bool> Remove(string source)
		{
			Return<Source> ret = Source.Create(source);
			if (ret.IsFailure)
				return (Return<bool>)ret.AsFailed();

			return Return.Success(_sources.Remove((Source)ret));
		}
		
		
		public void Clear()
		{
			_sources.Clear();
			SourceRecord rec;
			rec = new SourceRecord(new Uri("https://vendor.example"), true);
			_sources[rec.Source] = rec;
			rec = new SourceRecord(new Uri("http://vendor.example"), true);
			_sources[rec.Source] = rec;
		}


		public void Save()
		{
			if (string.IsNullOrEmpty(_path))
				throw new InvalidOperationException("Was not loaded from file");
			
			Save(_path);
		}


		/// <summary>
		/// FileMode.Create truncates any existing file, and only this instance's records are
		/// written, not the parent's.
		/// </summary>
		public void Save(string path)
		{
			SourceRules rules = new SourceRules { Hubs = _sources.Values };
			using (FileStream fileStream = File.Open(path, FileMode.Create, FileAccess.Write))
				new DataContractJsonSerializer(typeof(SourceRules)).WriteObject(fileStream, rules);
		}
		
		
		public void PrintValues(LineOutput lineOutput)
		{
			// Print list of source rules
			var s = ComposedSources;

			IEnumerable<SourceRecordOwner> trustedSources = s.Values.Where(v => v.Record.Trusted.HasValue && v.Record.Trusted.Value);
			IEnumerable<SourceRecordOwner> blockedSources = s.Values.Where(v => v.Record.Trusted.HasValue && !v.Record.Trusted.Value);
			if (trustedSources.Any())
			{
				lineOutput.OutputLine("Trusted sources:");
				_PrintSources(lineOutput, trustedSources);
			}
			if (blockedSources.Any())
			{
				lineOutput.OutputLine("Blocked sources:");
				_PrintSources(lineOutput, blockedSources);
			}
		}


		private void _PrintSources(LineOutput lineOutput, IEnumerable<SourceRecordOwner> sources)
		{
			// The suffix is shown only for entries that came from the parent.
			string msgAdmin = " (inherited by administrator)";
			if (_compMode == Settings.CompositionMode.Override)
				msgAdmin = " (overridden by administrator)";

			foreach (SourceRecordOwner recordOwner in sources)
			{
				lineOutput.Output("  " + recordOwner.Record.Source);
				if (recordOwner.FromParent)
					lineOutput.OutputLine(msgAdmin);
				else
					lineOutput.OutputLine("");
			}
		}


		/// <summary>
		/// _path is set before the existence check so Save() can later create the file. Records are
		/// replaced only after a successful parse, so a file without the default hosts drops them,
		/// while a corrupt file keeps the current records and is only logged.
		/// </summary>
		private void _Load(string path)
		{
			_path = path;
			if (!File.Exists(path))
				return;
			
			using (var fileStream = File.OpenRead(path))
			{
				DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(SourceRules));
				if (fileStream.Length == 0)
					return;
				try
				{
					SourceRules rules = (SourceRules)s.ReadObject(fileStream);
					_sources.Clear();
					foreach (SourceRecord r in rules.Hubs)
						_sources[r.Source] = r;
				}
				catch (Exception e)
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Corruption of file '{0}': {1}", path, e);
				}
			}
		}
		
		
		[DataContract]
		class SourceRules
		{
			[DataMember(Name="sources")]
			public IEnumerable<SourceRecord> Hubs;
		}
		
		
		public class Source
		{
			private string _val;
			
			/// <summary>
			/// Used only for the wildcard, which is stored as given without normalization.
			/// </summary>
			private Source(string value)
			{
				_val = value;
			}
			
			private Source(Uri location)
			{
				UriBuilder ub = new UriBuilder(location);
				if (ub.Scheme == Uri.UriSchemeFile)
				{
					if (string.IsNullOrEmpty(ub.Host))
						ub.Host = "localhost";
				}
				else if (ub.Scheme != Uri.UriSchemeHttp &&
				         ub.Scheme != Uri.UriSchemeHttps)
					throw new ArgumentException("Invalid source scheme");

				string authority = ub.Uri.GetLeftPart(UriPartial.Authority);
				_val = authority.ToLower();
				
				if (string.IsNullOrEmpty(_val))
					throw new ArgumentException("Invalid source format");
			}
			
			public static Source Create(Uri source)
			{
				return new Source(source);
			}
			
			public static Return<Source> Create(string source)
			{
				if (source == Wildcard)
					return new Source(Wildcard);

				var retHubFix = Util.StringToHttpUri(source, "https");
				if (retHubFix.IsFailure)
					return Return.Failed(Resources.TrustedSourceInvalidURL, source);
				else
					return new Source(retHubFix.Value);
			}
			
			public override string ToString()
			{
				return _val;
			}

			/// <summary>
			/// Equality and hashing use only the normalized string, so differently written URLs for
			/// the same authority share one dictionary key.
			/// </summary>
			public override bool Equals(object obj)
			{
				Source s = obj as Source;
				if (s == null)
					return false;
				return (s._val == _val);
			}
			
			public override int GetHashCode()
			{
				return _val.GetHashCode();
			}
		}
		
		
		[DataContract]
		public class SourceRecord
		{
			/// <summary>
			/// Only _hub and trusted are serialized; _source is rebuilt lazily from Hub, because
			/// the data contract serializer does not run the constructors that set it.
			/// </summary>
			[DataMember(Name="hub")]
			private string _hub;
			
			private Source _source;
			
			/// <summary>
			/// The null ("indifferent") state is left out of the JSON, while false is still
			/// written.
			/// </summary>
			[DataMember(Name="trusted", EmitDefaultValue=false)]
			public bool? Trusted;
			
			public SourceRecord(Uri location, bool trusted) : this(Source.Create(location), trusted)
			{
			}
			
			public SourceRecord(Source source, bool trusted)
			{
				Source = source;
				Trusted = trusted;
			}
			
			public string Hub
			{
				get { return _hub; }
			}
			
			public Source Source
			{
				get
				{
					if (_source == null)
						_source = Source.Create(Hub).Value;
					return _source;
				}
				set
				{
					_source = value;
					_hub = _source.ToString();
				}
			}

			public override string ToString()
			{
				return Source + " - " + (!Trusted.HasValue ? "indifferent" : (Trusted.Value ? "trusted" : "blocked"));
			}
		}


		class SourceRecordOwner
		{
			public SourceRecord Record { get; private set; }
			public bool FromParent { get; private set; }
			
			public SourceRecordOwner(SourceRecord rec, bool fromParent)
			{
				Record = rec;
				FromParent = fromParent;
			}
		}


		/// <summary>
		/// The instance's own record is looked up first, and the parent is then consulted per
		/// composition mode. The parent's lookup applies its own wildcard fallback, so with
		/// Override a parent "*" record takes precedence over this instance's exact entry. With
		/// Inherit, a parent "*" record is used before this instance's "*" record.
		/// </summary>
		private SourceRecord _GetRecord(string location)
		{
			SourceRecord r;
			_sources.TryGetValue((Source)Source.Create(location), out r);
			if (_parent != null)
				switch (_compMode)
				{
					case Settings.CompositionMode.Inherit:
						if (r == null)
							r = _parent._GetRecord(location);
						break;
					case Settings.CompositionMode.Override:
						SourceRecord rP = _parent._GetRecord(location);
						if (rP != null)
							r = rP;
						break;
					default:
						throw new NotImplementedException("Unknown composition mode");
				}
			// Only tried when nothing matched, so a record for the exact URL with credentials
			// takes precedence; an at-sign in the path or query is no login to strip.
			if (r == null && location.Contains("@") && new UriBuilder(location).Uri.UserInfo.Length > 0)
			{
				UriBuilder ub = new UriBuilder(location);
				ub.UserName = null; //remove username
				ub.Password = null; //remove password if any
				r = _GetRecord(ub.Uri.AbsoluteUri); //fix url with possible login included by removing the login string
			}
			// The check against Wildcard ends the recursion: the "*" lookup itself never falls
			// back again.
			if (r == null && location != Wildcard)
				r = _GetRecord(Wildcard);
			return r;
		}
	}
}
