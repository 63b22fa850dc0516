using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.XStream.Model;
using Braretro.XStream.Model.Build;
using Braretro.XStream.Model.Assets;
using System.Net;
using System.Net.Sockets;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Client.Util
{
	/// <summary>
	///		Provides an implementation of the SequencedFileDecoderStream.DecodedFileCallback interface.
	/// </summary>
	public class DecodedCallback : SequencedFileDecoderStream.DecodedFileCallback
	{
		private StreamDownloadHelper _downloader = null;

		/// <summary>
		///		Initializes a new instance of the DecodedCallback class.
		/// </summary>
		public DecodedCallback(StreamDownloadHelper downloader)
		{
			_downloader = downloader;
		}

		/// <summary>
		///		Captures a callback from a SequencedFileDecoderStream for an event that 
		///		indicates a decoded block is available.
		/// </summary>
		/// <param name="iSourceBlockId">The Id of the source block.</param>
		/// <param name="iTargetBlockId">The Id of the decoded block.</param>
		/// <param name="abBlockBuffer">The bytes of the decoded block.</param>
		/// <param name="iBlockStart">The offset of the decoded block in the buffer.</param>
		/// <param name="cbBlock">The size of the decoded block.</param>
		public void OnBlockDecoded(int iSourceBlockId, int iTargetBlockId, byte[] abBlockBuffer, int iBlockStart, int cbBlock)
		{
			// Write the bytes to the assigned layer.
			_downloader.SvmRef.WriteBlock(iTargetBlockId, abBlockBuffer, iBlockStart, cbBlock);

			// Advance the buffering progress bar.
			_downloader.BlockDecoded(iSourceBlockId, iTargetBlockId);
		}
	}

	/// <summary>
	///		Implements the StreamDownloadHelper class for HTTP streamed model execution.
	/// </summary>
	public class HttpStreamDownloader : StreamDownloadHelper
	{
		/// <summary>
		///		Initializes a new instance of the HttpStreamDownloader class with the specified SvmRef.
		/// </summary>
		/// <param name="xlayerRef">A reference to the target SVM.</param>
		/// <param name="sModelPath">The path to the source model.</param>
		public HttpStreamDownloader(StreamedSvmRef xlayerRef, String sModelPath) : this(xlayerRef, sModelPath, false)
		{
		}

		private String _sModelPath = String.Empty;
		private String _sModelDir = String.Empty;

		/// <summary>
		///		Initializes a new instance of the HttpStreamDownloader class with the specified SvmRef.
		/// </summary>
		/// <param name="xlayerRef">A reference to the target SVM.</param>
		/// <param name="sModelPath">The path to the source model.</param>
		/// <param name="fLocalCache">If true, data will be cached locally as it is downloaded.</param>
		public HttpStreamDownloader(StreamedSvmRef xlayerRef, String sModelPath, bool fLocalCache) : base(xlayerRef, fLocalCache)
		{
			_sModelPath = sModelPath;
			// The directory keeps its trailing slash so that the relative Uri in BuildSequencePath resolves
			// inside it rather than replacing the last segment. With no '/' at all, iSlash is -1
			// and the directory becomes empty.
			int iSlash = sModelPath.LastIndexOf('/');
			_sModelDir = sModelPath.Substring(0, iSlash + 1);
		}

		/// <summary>
		///		Builds the path to the specified stream.
		/// </summary>
		/// <param name="eAssetType">Specifies the type of asset to get a path for.</param>
		/// <param name="lStreamId">Id of the asset group if thee asset is a group asset.  Zero otherwise.</param>
		public override Uri BuildSequencePath(AssetTypes eAssetType, long lStreamId)
		{
			String sName = ModelCompiler.GetStreamFilename(eAssetType, lStreamId);
			return new Uri(new Uri(_sModelDir), sName);
		}
		/// <summary>
		///		Creates a web request and sets default properties for it.
		/// </summary>
		/// <param name="uri">The target URI.</param>
		/// <returns>A web request.</returns>
		protected virtual HttpWebRequest CreateWebRequest(Uri uri)
		{
			return (HttpWebRequest) System.Net.WebRequest.Create(uri);
		}
		#region StreamDownloadHelper Overrides

		/// <summary>
		///		Downloads the specified file from the server.
		/// </summary>
		/// <param name="uriPath">The Uri of the file to download.</param>
		/// <param name="stmTarget">The stream to write the data to.</param>
		/// <param name="lOffset">The offset in the file to get.</param>
		/// <param name="lLength">The size of the buffer to get.  If -1, the rest of the file is read.</param>
		/// <returns>True if the file was succcessfully obtained, false if not.</returns>
		protected override bool DownloadFile(Uri uriPath, System.IO.Stream stmTarget, long lOffset, long lLength)
		{
			// Zero or negative length means "to end of file", so the server is asked for the total
			// length first. With lOffset 1000 and a 5000-byte file this reads 4000 bytes.
			if(lLength <= 0)
				lLength = _GetWebFileLength(uriPath) - lOffset;
			byte[] abBuffer = _WebDownload(uriPath, lOffset, lLength);
			// The length is cast to int here, so a single request is limited to what fits in an
			// int and one byte array.
			stmTarget.Write(abBuffer, 0, (int)lLength);
			return true;
		}

		/// <summary>
		///		Issues a request to populate the root decoder's temp buffer cache.
		/// </summary>
		protected override bool PrefetchStream()
		{
			// Only the application stream (id 0) is prefetched. Decoded blocks reach the SVM
			// through Callback as the decoder stream is written to.
			Uri uriDecodePath = BuildSequencePath(AssetTypes.Application, 0);
			using(SequencedFileDecoderStream stmFileDecode = new SequencedFileDecoderStream(this.Callback, null))
				DownloadFile(uriDecodePath, stmFileDecode, 0, -1);
			return true;
		}

		/// <summary>
		///		Shows the buffering UI.
		/// </summary>
		/// <param name="lPageBufferSize">The number of pages to buffer.</param>
		protected override void ShowBufferingUI(long lPageBufferSize)
		{
			// do nothing in non-WPF clients
		}

		/// <summary>
		///		Hides the buffering UI.
		/// </summary>
		protected override void HideBufferingUI()
		{
			// do nothing in non-WPF clients
		}
		/// <summary>
		///		Loads the model.
		/// </summary>
		/// <returns>An initialized model.</returns>
		protected override Model.Model LoadModel()
		{
			Model.Model model = new Model.Model(0);
			Uri uriModelPath = new Uri(_sModelPath);
			long lLength = _GetWebFileLength(uriModelPath);
			// The whole model file is buffered in memory before Load, so its size must fit in one
			// byte array.
			byte[] abBuffer = _WebDownload(uriModelPath, 0, lLength);
			// load the model.
			using (var msModel = new MemoryStream(abBuffer))
				model.Load(msModel, true);
			return model;
		}
		/// <summary>
		///		Sends diagnostic info to the host.
		/// </summary>
		/// <param name="sMsg">The message to trace.</param>
		protected override void TraceInfo(string sMsg)
		{
			Trace.WriteLine(sMsg);	
		}
		#endregion

		#region Internals

		/// <summary>
		///		Executes a simple request followed by a read to fetch a specified buffer.
		/// </summary>
		/// <param name="url">The total Uri to download from.</param>
		/// <param name="lOffsetBytes">The byte offset of the data to get.</param>
		/// <param name="lLengthBytes">The length of the data to get.</param>
		/// <returns>A memory stream with the downloaded data.</returns>
		private byte[] _WebDownload(Uri url, long lOffsetBytes, long lLengthBytes)
		{
			// The result buffer is sized once from the requested length. If the server returns
			// more bytes than requested, Array.Copy throws.
			byte[] abResult = new byte[lLengthBytes];	// create a buffer large enough to hold the chunk.
			// The counter is incremented before each attempt, so a retryable error on the first
			// attempt allows exactly one more attempt. A second failure always rethrows.
			int iRetryCount = 0;
			// lBytesRead is kept across retries, so a retry writes after the bytes already copied.
			// The range sent on retry is the advanced offset and the remaining length.
			long lBytesRead = 0;
			while (true)
			{
				iRetryCount++;
				try
				{
					byte[] abBuffer = new byte[4096];
					// get from the web server - (might throw an exception)
					HttpWebRequest req = CreateWebRequest(url);
					// The range uses the offset and length updated by earlier partial reads, so a
					// retry requests only what is still missing.
					StreamDownloadHelper.AddRequestRange(req, lOffsetBytes, lLengthBytes);
					using (HttpWebResponse hrep = (HttpWebResponse)req.GetResponse())
						// read into the proper offset in the return buffer.
					using (System.IO.Stream stmResponse = hrep.GetResponseStream())
					{
						// reached EOF?
						int iBytesRead = stmResponse.Read(abBuffer, 0, 4096);
						// A Read result of 0 marks the end of the response body. The loop stops
						// only then, not when lLengthBytes reaches zero.
						while (iBytesRead != 0)
						{
							Array.Copy(abBuffer, 0, abResult, lBytesRead, iBytesRead);
							lBytesRead += iBytesRead;
							// advance to the next bit to read in.
							lOffsetBytes += iBytesRead;
							lLengthBytes -= iBytesRead;
							iBytesRead = stmResponse.Read(abBuffer, 0, 4096);
						}
					}
				}
				catch (Exception ex)
				{
					// custom: for some reason we just get a connection reset every once-in-a-while -- just retry.
					if (iRetryCount < 2)
					{
						// socket error for the tunneling servers.
						var socketException = ex as SocketException ?? ex.InnerException as SocketException;
						// 10054 is the Winsock connection-reset code. It is checked on the
						// exception itself or on its inner exception.
						const int WSAECONNRESET = 10054;
						if (socketException != null && socketException.ErrorCode == WSAECONNRESET)
							continue;

						// socket error for the S3 servers
						var webException = ex as WebException;
						// Timeouts are retried the same way as resets. Any other error, or any
						// error on the second attempt, falls through to the rethrow.
						if (webException != null && webException.Status == WebExceptionStatus.Timeout)
							continue;
					}
					// rethrow
					throw;
				}
				// Reached only after a full read without an exception, which ends the retry loop.
				break;
			}
			return abResult;
		}

		/// <summary>
		///		Fetches and returns the length of the specified file
		/// </summary>
		/// <param name="url">The file to fetch length for.</param>
		/// <returns>The length of the file as it is reported by the server.</returns>
		private long _GetWebFileLength(Uri url)
		{
			HttpWebRequest req = CreateWebRequest(url);
			// A HEAD request returns only headers, so ContentLength gives the size without the
			// body. It is -1 when the server does not send a length.
			req.Method = "head";
			using (HttpWebResponse hrep = (HttpWebResponse)req.GetResponse())
				return hrep.ContentLength;
		}
		#endregion
	}

	/// <summary>
	///		Implements the StreamDownloadHelper class for local file system streamed model execution (testing).
	/// </summary>
	public class LocalStreamDownloader : StreamDownloadHelper
	{
		#region Initialization

		private String _sModelPath = String.Empty;
		private String _sModelDir = String.Empty;

		/// <summary>
		///		Initializes a new instance of the LocalStreamDownloader class with the specified SvmRef.
		/// </summary>
		/// <param name="xlayerRef">A reference to the target SVM.</param>
		/// <param name="sModelPath">The path to the source model.</param>
		public LocalStreamDownloader(StreamedSvmRef xlayerRef, String sModelPath) : base(xlayerRef, false)
		{
			_sModelPath = sModelPath;
			// Unlike the HTTP downloader, this is a file-system directory with no trailing
			// separator, so Path.Combine is used to join names to it.
			_sModelDir = Path.GetDirectoryName(sModelPath);
		}

		#endregion

		#region StreamDownloadHelper Overrides

		/// <summary>
		///		Builds the path to the specified stream.
		/// </summary>
		/// <param name="eAssetType">Specifies the type of asset to get a path for.</param>
		/// <param name="lStreamId">Id of the asset group if thee asset is a group asset.  Zero otherwise.</param>
		public override Uri BuildSequencePath(AssetTypes eAssetType, long lStreamId)
		{
			// local, morphing codepath.
			String sName = ModelCompiler.GetStreamFilename(eAssetType, lStreamId);
			// Path.Combine yields an absolute local path here, so the Uri is a file Uri and
			// LocalPath maps back to it.
			return new Uri(Path.Combine(this._sModelDir, sName));
		}

		/// <summary>
		///		Downloads the specified file from the server.
		/// </summary>
		/// <param name="uriPath">The Uri of the file to download.</param>
		/// <param name="stmTarget">The stream to write the data to.</param>
		/// <param name="lOffset">The offset in the file to get.</param>
		/// <param name="lLength">The size of the buffer to get.  If -1, the rest of the file is read.</param>
		/// <returns>True if the file was succcessfully obtained, false if not.</returns>
		protected override bool DownloadFile(Uri uriPath, System.IO.Stream stmTarget, long lOffset, long lLength)
		{
			if (lLength <= 0)
				lLength = new FileInfo(uriPath.LocalPath).Length -lOffset;
			// local, morphing codepath.
			using (var fsLocalFile = File.OpenRead(uriPath.LocalPath))
			{
				// The whole range is read with one Read call, and its return value is not checked.
				// The buffer is written out at its full length either way.
				byte[] abBuffer = new byte[lLength];
				fsLocalFile.Position = lOffset;
				fsLocalFile.Read(abBuffer, 0, (int)lLength);
				stmTarget.Write(abBuffer, 0, (int)lLength);
			}
			return true;
		}

		/// <summary>
		///		Issues a request to populate the root decoder's temp buffer cache.
		/// </summary>
		protected override bool PrefetchStream()
		{
			// local, morphing codepath.
			Uri uriDecodePath = BuildSequencePath(AssetTypes.Application, 0);
			using (SequencedFileDecoderStream stmFileDecode = new SequencedFileDecoderStream(this.Callback, null))
				DownloadFile(uriDecodePath, stmFileDecode, 0, -1);
			return true;
		}

		/// <summary>
		///		Shows the buffering UI.
		/// </summary>
		/// <param name="lPageBufferSize">The number of pages to buffer.</param>
		protected override void ShowBufferingUI(long lPageBufferSize)
		{
			// do nothing in non-WPF clients
		}

		/// <summary>
		///		Hides the buffering UI.
		/// </summary>
		protected override void HideBufferingUI()
		{
			// do nothing in non-WPF clients
		}
		/// <summary>
		///		Loads the model.
		/// </summary>
		/// <returns>An initialized model.</returns>
		protected override Model.Model LoadModel()
		{
			Model.Model model = new Model.Model(0);
			// load the model.
			using (FileStream fsModel = new FileStream(_sModelPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				model.Load(fsModel, true);
			return model;
		}
		/// <summary>
		///		Sends diagnostic info to the host.
		/// </summary>
		/// <param name="sMsg">The message to trace.</param>
		protected override void TraceInfo(string sMsg)
		{
			Trace.WriteLine(sMsg);
		}
		#endregion

	}
}
