/*
 * Data contracts for the hub's revision and tag JSON. Reading goes through Json.NET and writing
 * through DataContractJsonSerializer. Both honour the DataContract and DataMember attributes, so
 * the Name values set the JSON field names in both directions. Members without DataMember, such as
 * Created, are carried only through the members that do have it. ToStream results are rewound to
 * position zero so callers can read them at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;

namespace Braretro.Cmd.Hub
{
	[DataContract]
	public class Revision
	{
		[DataMember(Name = "dependencies", IsRequired = false)]
		private Revision[] _dependencies;
		private string[] _streams;

		[DataMember(Name = "public")]
		public bool Public;

		[DataMember(Name = "created")]
		private string FormattedCreated
		{
			get { return Created.ToString("s", CultureInfo.InvariantCulture); }
			set { Created = DateTime.Parse(value); }
		}

		public DateTime Created { get; set; }

		[DataMember(Name = "imageId")]
		public string ImageId { get; set; }

		[DataMember(Name = "user")]
		public string User { get; set; }

		[DataMember(Name = "meta", IsRequired = false)]
		public RevisionMeta Meta { get; set; }

		[DataMember(Name = "downloadSize", IsRequired = false)]
		public long DownloadSize { get; set; }

		public IEnumerable<Revision> Dependencies
		{
			get { return _dependencies ?? Enumerable.Empty<Revision>(); }
		}

		[DataMember(Name = "streams", IsRequired = false)]
		public string[] Streams
		{
			get
			{
				if (_streams == null) _streams = new string[0];
				return _streams;
			}
			set { _streams = value; }
		}

		[DataMember(Name = "clientVersion")]
		public string ClientVersion { get; set; }

		/// <summary>
		/// Stamps the current client version on revisions created in code.
		/// </summary>
		public Revision(string user, string id, DateTime created)
		{
			User = user;
			ImageId = id;
			Created = created;
			ClientVersion = Util.ClientVersion;
		}
	}

	[DataContract]
	public class RevisionMeta
	{
		[DataMember(Name = "inheritFrom")]
		public string InheritFrom;
	}

	[DataContract]
	public class TaggedRevision : Revision
	{
		[DataMember(Name = "tags")]
		public List<string> Tags { get; set; }

		public TaggedRevision(List<string> tags, string user, string hash, DateTime created)
			: base(user, hash, created)
		{
			Tags = tags;
		}

		public static TaggedRevision FromJson(string json)
		{
			return JsonConvert.DeserializeObject<TaggedRevision>(json);
		}

		/// <summary>
		/// The caller owns the returned MemoryStream; rewinding it lets it be read or uploaded from
		/// the start.
		/// </summary>
		public Stream ToStream()
		{
			var serializer = new DataContractJsonSerializer(typeof(TaggedRevision));
			var stream = new MemoryStream();
			serializer.WriteObject(stream, this);
			stream.Position = 0;
			return stream;
		}

		/// <summary>
		/// Produces the DataContract JSON text; disposing the reader also disposes the stream it
		/// wraps.
		/// </summary>
		public override string ToString()
		{
			using (var r = new StreamReader(this.ToStream()))
				return r.ReadToEnd();
		}
	}

	[DataContract]
	public class TagMeta
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }

		[DataMember(Name = "revision")]
		public Revision Revision { get; set; }

		public static TagMeta FromJson(string json)
		{
			return JsonConvert.DeserializeObject<TagMeta>(json);
		}

		public Stream ToStream()
		{
			var serializer = new DataContractJsonSerializer(typeof (TagMeta));
			var stream = new MemoryStream();
			serializer.WriteObject(stream, this);
			stream.Position = 0;
			return stream;
		}
	}

	[DataContract]
	public class MutliRequestTagInfo
	{
		[DataMember(Name = "url")] 
		public string Url { get; set; }

		[DataMember(Name = "tags")]
		public IEnumerable<TagMeta> Tags { get; set; }

		public static IEnumerable<MutliRequestTagInfo> FromJson(string json)
		{
			return JsonConvert.DeserializeObject<IEnumerable<MutliRequestTagInfo>>(json);
		}
	}
}
