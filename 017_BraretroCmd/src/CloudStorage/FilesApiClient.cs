/*
 * Talks to an HTTP files API over requests built by Http.Create with the caller's credentials.
 * Download posts a JSON-serialized argument and copies the response body into the caller's stream.
 * After a failure it resumes with a byte range, as long as the last attempt received more data
 * than the one before. Upload sends a local file as a raw octet-stream body and parses the JSON
 * reply into FileMetadata. On an upload error, the server's JSON error body becomes the thrown
 * exception's message.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

using Braretro.Common.Logging;
using Braretro.Common.Shared;


namespace Braretro.Cmd.CloudStorage
{
	public class FilesApiClient
	{
		public static void Download<T>(Uri url, T data, Stream stream, Credential creds)
		{
			// start is the byte offset the current attempt asks for; size counts bytes received
			// over all attempts, so it passes start only when an attempt made progress.
			long start = 0;
			long size = 0;
			int retry = 0;
			while (true)
			{
				try
				{
					HttpWebRequest request = Http.Create(url, "POST", creds);

					// The first attempt has start 0 and sends no Range header.
					if (start > 0)
						request.AddRange(start); //Start the request at the furthest location we have already read from

					// The JSON body is written on every attempt, including retries.
					new DataContractJsonSerializer(typeof(T)).WriteObject(request.GetRequestStream(), data);
					using (var response = request.GetResponse())
					using (var responseStream = response.GetResponseStream())
					{
						byte[] buffer = new byte[256 * 1024];
						while (true)
						{
							int bytesRead = responseStream.Read(buffer, 0, buffer.Length);
							size += bytesRead;
							if (bytesRead == 0)
								break;

							stream.Write(buffer, 0, bytesRead);
						}
					}
					// Only a clean end of the response stream leaves the outer loop.
					break;
				}
				catch (Exception ex)
				{
					//If downloaded data increased from last try, try again starting where the last try stopped
					if (size > start)
					{
						// Example: the first attempt writes 1,000,000 bytes then fails, so start
						// becomes 1,000,000 and the next request ranges from there. A retry that
						// fails with no new bytes leaves size equal to start and rethrows, so no
						// fixed retry limit is needed.
						retry++;
						start = size;
						LogManager.Current.Trace(LogManager.TraceLevel.Info, "Retrying download: {0} Retries: {1}", ex.Message, retry);
					}
					else
					{
						string message = ex.Message;
						var webEx = ex as WebException;
						if (webEx != null && webEx.Response != null)
							message = message + ": " + new StreamReader(webEx.Response.GetResponseStream()).ReadToEnd();
						LogManager.Current.Trace(LogManager.TraceLevel.Info, "Download failed, no progress made: {0} Retries: {1}", message, retry);
						throw;
					}
				}
			}
		}

		public static FileMetadata Upload(Uri domain, string srcContainerPath, string destAddress, string destName, Credential creds, CancellationToken cancellationToken)
		{
			try
			{
				// These share flags let other processes read, write or delete the source file
				// while it is being uploaded.
				using (FileStream fileStream = new FileStream(srcContainerPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
				{
					HttpWebRequest request = Http.Create(new Uri(string.Format("{0}/rest/0.1/files/upload", domain.AbsoluteUri.TrimEnd('/'))), "POST", creds);

					// The destination folder and file name travel as headers because the body
					// carries only the file bytes.
					request.Headers.Add("Parent-Address", destAddress);
					request.Headers.Add("File-Name", destName);
					request.ContentLength = fileStream.Length;
					request.ContentType = "application/octet-stream";
					using (Stream requestStream = request.GetRequestStream())
					{
						byte[] buffer = new byte[4096];
						int bytesRead;
						while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
						{
							// Cancellation is checked once per 4 KB chunk, after reading and
							// before writing; the resulting exception goes through the catch below
							// and is rethrown.
							cancellationToken.ThrowIfCancellationRequested();
							requestStream.Write(buffer, 0, bytesRead);
						}
					}

					using (WebResponse response = request.GetResponse())
					using (Stream read = response.GetResponseStream())
						return new DataContractJsonSerializer(typeof(FileMetadata)).ReadObject(read) as FileMetadata;
				}
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Info, "FilesApiClient: [StartUploadAsync] exception: '{0}' {1}", srcContainerPath, ex.Message);
				var webEx = ex as WebException;
				if (webEx != null && webEx.Response != null)
				{
					using (Stream read = webEx.Response.GetResponseStream())
					{
						// When the server sent an error body, the thrown exception carries only
						// its message field.
						var obj = new DataContractJsonSerializer(typeof(ErrorResponse)).ReadObject(read) as ErrorResponse;
						throw new Exception(obj.Message);
					}
				}
				throw ex;
			}
		}
	}

	[DataContract]
	public class DownloadArg
	{
		[DataMember(Name = "address")]
		public string Address;

		[DataMember(Name = "name")]
		public string Name;
	}

	/// <summary>
	/// JSON contract for file metadata returned by Upload.
	/// </summary>
	[DataContract]
	public class FileMetadata
	{
		[DataMember(Name = "id")]
		public string Id;
		[DataMember(Name = "address")]
		public string Address;
		[DataMember(Name = "path")]
		public string Path;
		[DataMember(Name = "drivePath")]
		public string DrivePath;
		[DataMember(Name = "name")]
		public string Name;
		[DataMember(Name = "itemType")]
		public string ItemType;
		[DataMember(Name = "created")]
		public string Created;
		[DataMember(Name = "modified")]
		public string Modified;
		[DataMember(Name = "permissions")]
		public string[] Permissions;
		[DataMember(Name = "attributes")]
		public string[] Attributes;
		[DataMember(Name = "webViewLink")]
		public string webViewLink;
		/// <summary>
		/// Nullable so a reply without a size deserializes as null instead of 0.
		/// </summary>
		[DataMember(Name = "size")]
		public ulong? Size;
	}

	/// <summary>
	/// JSON shape of an error body that Upload reads from a failed response.
	/// </summary>
	[DataContract]
	public class ErrorResponse
	{
		[DataMember(Name = "code")]
		public string Code;
		[DataMember(Name = "message")]
		public string Message;
	}
}
