/*
 * Derives a stream's hash, revision and asset URLs from its base URL path. FromModel cuts the
 * query, fragment and last path segment from a model URL to get that base. The constructor reads
 * the hash from the third-last segment and the revision from the last one. Asset URLs are resolved
 * relative to the base.
 */
using System;
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;

namespace Braretro.Cmd.Hub
{
	public class StreamPaths
	{
		public readonly string BaseUrl;
						
		private readonly Uri _basePath;
		private readonly string _revision;
		private readonly Hash _hash;

		public static StreamPaths FromModel(string baseUrl, string modelUrl)
		{
			var modelBaseUri = new Uri(new Uri(modelUrl).GetLeftPart(UriPartial.Path));
			if (!modelBaseUri.Segments.Any()) throw new ArgumentException("modelUrl");

			var basePath = modelBaseUri.AbsoluteUri.Remove(
				modelBaseUri.AbsoluteUri.Length - modelBaseUri.Segments.Last().Length);

			return new StreamPaths(baseUrl, new Uri(basePath));
		}

		public StreamPaths(string baseUrl, Uri basePath)
		{
			BaseUrl = baseUrl;
			
			_basePath = basePath;
			var segments = _basePath.Segments;
			// At least three segments are needed because the hash sits two segments before the
			// revision; _Sanitize drops their trailing slashes.
			if(segments.Length < 3) throw new ArgumentException("basePath");

			_hash = new Hash(_Sanitize(segments[segments.Length - 3]));
			_revision = _Sanitize(segments[segments.Length - 1]);
		}

		public string Revision
		{
			get { return _revision; }
		}

		public Hash Hash
		{
			get { return _hash; }
		}

		public Uri Model
		{
			// Relative resolution appends to the base only when it ends in a slash, as FromModel's
			// output does; otherwise the last segment would be replaced.
			get { return new Uri(_basePath, "model.xm"); }
		}

		public Uri Prefetch
		{
			get { return new Uri(_basePath, ModelCompiler.GetStreamFilename(AssetTypes.Prefetch, 0)); }
		}

		public Uri PackageConfig
		{
			get { return new Uri(_basePath, ModelCompiler.GetStreamFilename(AssetTypes.PackageConfigTransient, 0)); }
		}

		private static string _Sanitize(string urlSegment)
		{
			return urlSegment.Replace("/", "");
		}
	}
}
