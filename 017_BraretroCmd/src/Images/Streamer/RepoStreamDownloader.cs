/*
 * Extends the HTTP stream downloader so that a requested asset is read from a local repository
 * cache when present and fetched over HTTP otherwise. Credential headers are added to each request
 * when credentials exist. The prefetch asset must already be cached and is decoded from there.
 * Finished block cache files are moved into the cache under their file name without extension, so
 * later requests find them under that name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Repository;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.XStream.Client.Util;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;

namespace Braretro.Cmd.Images.Streamer
{
	public class RepoStreamDownloader : HttpStreamDownloader
	{
		private static readonly string PrefetchAssetName = ModelCompiler.GetStreamFilename(AssetTypes.Prefetch, 0);

		private readonly StreamRepoCache _cache;
		private readonly Credential _creds;

		public RepoStreamDownloader(Credential creds, StreamedSvmRef xlayerRef, string sModelPath, StreamRepoCache cache)
			: base(xlayerRef, sModelPath, true)
		{
			_creds = creds;
			_cache = cache;
			BlockCacheComplete += _OnBlockCacheComplete;
		}

		protected override HttpWebRequest CreateWebRequest(Uri uri)
		{
			var request = base.CreateWebRequest(uri);
			if (_creds != null)
			{
				RestUtils.WithCredentialHeaders(request, _creds.Username, _creds.Ticket, null);
			}
			return request;
		}

		protected override bool PrefetchStream()
		{
			if (_StreamFromCache(PrefetchAssetName))
			{
				return true;
			}

			// Getting here means the prefetch asset is not in the cache, and the exception stops
			// streaming instead of downloading it.
			throw new InvalidOperationException("Invalid state. When start streaming, the prefecht should downloaded.Failing to download the prefetch should fail early and never launch the stream");
		}

		protected override bool DownloadFile(Uri uriPath, Stream stmTarget, long lOffset, long lLength)
		{
			return _DownloadFile(uriPath, stmTarget, lOffset, lLength);
		}

		public bool _DownloadFile(Uri uriPath, Stream stmTarget, long lOffset, long lLength)
		{
			// The last URI segment is the cache key, so a path ending in /abc looks up abc.
			var assetName = uriPath.Segments.Last();
			if (_StreamFromCache(assetName, stmTarget, lOffset, lLength))
			{
				return true;
			}

			return base.DownloadFile(uriPath, stmTarget, lOffset, lLength);
		}

		private bool _StreamFromCache(string assetName)
		{
			if (!_cache.Contains(assetName))
			{
				return false;
			}

			using (var decoder = new SequencedFileDecoderStream(Callback, null))
			{
				// Offset 0 and length -1 copy the whole cached asset into a decoder built with the
				// base class Callback.
				_DoStreamFromCache(assetName, decoder, 0, -1);
			}
			return true;
		}

		private bool _StreamFromCache(string assetName, Stream dest, long offset, long length)
		{
			if (!_cache.Contains(assetName))
			{
				return false;
			}

			_DoStreamFromCache(assetName, dest, offset, length);
			return true;
		}

		private void _DoStreamFromCache(string assetName, Stream dest, long offset = 0, long length = -1)
		{
			try
			{
				using (var source = _cache.Get(assetName))
				{
					if (offset > 0)
					{
						source.Seek(offset, SeekOrigin.Begin);
					}

					// A negative length copies from the offset to the end of the source; otherwise
					// length bytes are copied.
					if (length < 0)
					{
						source.CopyTo(dest);
					}
					else
					{
						Braretro.Common.Utility.Util.CopyStream(source, dest, length);
					}
				}
			}
			catch (Exception)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to stream '{0}' from cache. The asset will be deleted to force new download next time.", assetName);
				// Deleting the entry makes the next request miss the cache and go to HTTP, and the
				// exception is still rethrown.
				_cache.Delete(assetName);
				throw;
			}
		}

		private void _OnBlockCacheComplete(StreamDownloadHelper sender, string cacheFilePath)
		{
			var assetName = Path.GetFileNameWithoutExtension(cacheFilePath);
			_cache.MoveIntoCache(cacheFilePath, assetName);
		}
	}
}
