/*
 * Caches each resolved image's remote configuration as a file named after the image hash with an
 * ".xreg" extension, plugging into CachedStorage through the Name, CacheDir, GetFileName, Load and
 * Download overrides. Download fetches the file from the hub into a temporary directory with the
 * stored credentials, and Load parses a cached file with ConfigurationLoader. Both report problems
 * as failed Return values instead of throwing.
 */
using System;
using System.IO;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images.Resolver;
using PelvaZa.Config;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Images.Config
{
    public class ImageHeaderStorage : CachedStorage<ResolvedImage, Configuration>
    {
        private readonly HubApi _hubApi;
        private readonly Credential _creds;
        private readonly string _cacheDir;

        public ImageHeaderStorage(HubApi hubApi, Credential creds)
        {
            _hubApi = hubApi;
            _creds = creds;
            // The directory is read once here, so later changes to Paths.Current do not move an
            // existing instance's cache.
            _cacheDir = Paths.Current.ImageHeaderStorageDir();
        }

        /// <summary>
        /// Lets callers check or remove a cached header from a bare hash; it builds the same
        /// "&lt;hash&gt;.xreg" name that the ResolvedImage overload produces.
        /// </summary>
        public bool Exists(Hash imageHash)
        {
            var fileName = GetFileName(imageHash);
            return Exists(fileName);
        }

        public Return Delete(Hash imageHash)
        {
            var fileName = GetFileName(imageHash);
            return Delete(fileName);
        }

        protected override string Name
        {
            get { return "headers"; }
        }

        protected override string CacheDir
        {
            get { return _cacheDir; }
        }

        protected override string GetFileName(ResolvedImage image)
        {
            return GetFileName(image.Hash);
        }

        protected string GetFileName(Hash imageHash)
        {
            return imageHash + ".xreg";
        }

        /// <summary>
        /// Any exception from parsing becomes a failed Return that names the image source and keeps
        /// the original exception as the inner one.
        /// </summary>
        protected override Return<Configuration> Load(ResolvedImage image, string filePath)
        {
            try
            {
                return ConfigurationLoader.Get(filePath);
            }
            catch (Exception ex)
            {
                return Return.Failed(new ErrorMsgException(string.Format("Failed to load config for repo {0}", image.Source), ex));
            }
        }

        protected override Return<string> Download(ResolvedImage image, TempDir tempDir)
        {
            var path = Path.Combine(tempDir.Path, GetFileName(image));
            var response = RestUtils.GetResponse(_hubApi.RemoteConfigUrl(image.Source, image.Hash),
                _creds, "GET", null, false);
            // A null response is turned into a failed Return before any file is created in the
            // temp directory.
            if (response == null)
            {
                return Return.Failed(
                    "Remote config not found for repo {0}. Expected for old revsions/repos: Those never had a configuration", image.Source);
            }
            try
            {
                using (var stream = response.GetResponseStream())
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(file);
                }
                return Return.Success(path);
            }
            catch (Exception ex)
            {
                return Return.Failed(
                    new ErrorMsgException(string.Format("Failed to download config for repo {0}", image.Source), ex));
            }
            finally
            {
                // Runs after both a successful and a failed copy, so the response is closed even
                // when writing the file throws.
                response.Close();
            }
        }
    }
}
