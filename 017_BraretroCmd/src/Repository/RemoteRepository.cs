/*
 * Uploads local content to the hub and registers it as a new revision. Images are transferred
 * through SyncOperations with the images sync arguments. Native extensions, models, recipes and
 * configs go through a snapshot sync that skips sync metadata. Revision records are then posted
 * through HubApi, whose response says whether the result is public. The composite PushRepo,
 * PushModel and PushRecipe methods run these steps in order and stop at the first failure, so a
 * revision is posted only after its content has uploaded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Sync;
using Braretro.Sync.Status;

namespace Braretro.Cmd.Repository
{
    public class RemoteRepository
    {
        private readonly HubApi _hubApi;
        private readonly Credential _creds;
        private readonly Paths _paths;

        public class PushResult
        {
            /// <summary>
            /// Holds the hub's public flag for the revision that was just posted.
            /// </summary>
            public bool IsPublic { get; private set; } 

            public PushResult(bool isPublic)
            {
                IsPublic = isPublic;
            }
        }
        
        public RemoteRepository(HubApi hubApi, Credential creds, Paths paths)
        {
            _hubApi = hubApi;
            _creds = creds;
            _paths = paths;
        }

        // upsyncImage()
        // : /img/<imgId>
        // no-progress | progress(status)
        // Return None | Return Exception
        public Return PushImage(LocalImage localMeta, System.Action<SyncStatus> progress)
        {
            // The image file is found by hash alone; the hub URL combines the source image with
            // that hash.
            var path = SvmStorage.GetPath(localMeta.Hash);
            var url = _hubApi.RemoteRepoImageUrl(localMeta.Source, localMeta.Hash);
            return SyncOperations.UpSync(path, url, _creds, localMeta.Source.Namespace, SyncOperations.ImagesSync(_creds, _paths), progress);
        }

        public Return PushNativeExtension(LocalImage image, string extensionPath, System.Action<SyncStatus> progress)
        {
            // Native extensions are keyed by source image and hash, with no revision number.
            var path = _hubApi.RemoteNativeExtensionUrl(image.Source, image.Hash);
            return _SyncFileOrDirectory(extensionPath, path, progress);
        }

        public Return PushModel(DownloadedImage image, string modelPath, int modelRevision, System.Action<SyncStatus> progress)
        {
            // The revision number becomes part of the stream URL, so PostModelRevision must post
            // the same number afterwards.
            var targetUri = _hubApi.RemoteStreamUrl(image.Source, image.Hash, modelRevision.ToString());
            return _SyncFileOrDirectory(modelPath, targetUri, progress);
        }
        
        public Return PushRecipe(Image image, string recipePath, Hash recipeHash, int recipeRevision, System.Action<SyncStatus> progress)
        {
            var targetUri = _hubApi.RemoteRecipeUrl(image, recipeHash, recipeRevision.ToString());
            return _SyncFileOrDirectory(recipePath, targetUri, progress);
        }

        // postRevision()
        // /repos/<repoId>/revisions
        // Return<Info> | Return<Exception>
        public Return<PushResult> PostRevision(LocalImage localMeta)
        {
            Image image = localMeta.Source;
            SvmStorage.GetPath(localMeta.Hash);

            // The revision carries one tag, the image's own, plus the pushing user, the hash and
            // the local creation time.
            var revision = new TaggedRevision(new List<string>() { image.Tag.ToString() }, _creds.Username, localMeta.Hash.ToString(), localMeta.Created);
            // Inheritance info is sent only when the local repo has metadata.
            if (localMeta.RepoMeta != null)
            {
                revision.Meta = new RevisionMeta()
                {
                    InheritFrom = localMeta.RepoMeta.InheritFrom
                };
            }
            try
            {
                var newRevision = _hubApi.PostRevision(image, revision, _creds);
                // The hub's response sets PushResult.IsPublic, and the PushResult converts
                // implicitly to the returned Return type.
                return new PushResult(newRevision.Public);
            }
            catch (System.Exception e)
            {
                var urlUsed = _hubApi.RemoteRepoRevisionsUrl(image.Namespace, image.Name);
                LogManager.Current.Trace(LogManager.TraceLevel.ERROR, "PostRevision to URL: `{0}` failed: {1}", urlUsed, e.Message);
                return Return.Failed(Resources.Push_Failed);
            }
        }

        public Return<PushResult> PostModelRevision(DownloadedImage image, int modelRevision)
        {
            // Unlike PostRevision, hub errors here are not caught and reach the caller.
            var newRevision = _hubApi.PostModelRevision(image.Source, image.Hash, modelRevision, _creds);
            return new PushResult(newRevision.Public);
        }

        public Return<PushResult> PostRecipeRevision(Image image, Hash recipeHash, int recipeRevision)
        {
            var newRevision = _hubApi.PostRecipeRevision(image, recipeHash, recipeRevision, _creds);
            return new PushResult(newRevision.Public);
        }

        public void PostFileExtensions(Image image, IEnumerable<ShellRegistrationEntry> extensions)
        {
            _hubApi.PostFileExtensions(image, extensions, _creds);
        }

        public void PutIcon(Image image, byte[] icon)
        {
            try
            {
                _hubApi.PutIcon(image, icon, _creds);
            }
            catch (WebException swe)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.WARN, "Exception while pushing icon: {0}", swe);
            }
        }

        // pushNewRemoteRevision()
        // :
        // progress(initial-progress(msg))
        // progress(status)*
        // Return<Info> | Return<Exception>
        public Return<PushResult> PushRepo(LocalImage localMeta, System.Action<SyncStatus> progress)
        {
            var syncStatus = PushImage(localMeta, progress);
            if (syncStatus.IsFailure) {
                return new Return<PushResult>(syncStatus.Error, true);
            }
            return PostRevision(localMeta);
        }

        internal Return PushConfig(LocalImage localImage, string configPath, System.Action<SyncStatus> progress)
        {
            // Configs are keyed by source image and hash only, with no revision number.
            var targetUri = _hubApi.RemoteConfigUrl(localImage.Source, localImage.Hash);
            return _SyncFileOrDirectory(configPath, targetUri, progress);
        }

        public Return<PushResult> PushModel(DownloadedImage image, string modelLocation, System.Action<SyncStatus> progress)
        {
            // Example: the next revision is 5 when the hub's last stream revision is 4, and 0 when
            // there is none.
            int modelRevision = _GetNextStreamRevision(image);
            var syncResult = PushModel(image, modelLocation, modelRevision, progress);
            if (syncResult.IsFailure)
            {
                return new Return<PushResult>(syncResult.Error, true);
            }
            return PostModelRevision(image, modelRevision);
        }

        public Return<PushResult> PushRecipe(Image image, string recipeLocation, System.Action<SyncStatus> progress)
        {
            // Recipes are keyed by the hash of their braretro.me script, so an unchanged script
            // reuses the same recipe entry.
            var recipeHash = _GetRecipeHash(recipeLocation);
            if (recipeHash.IsFailure)
                return
                    new Return<PushResult>(recipeHash.Error, true);
            // Revision numbers are counted per recipe hash, starting at 0 for a hash the hub has
            // not seen.
            var recipeRevision = _GetNextRecipeRevision(image, recipeHash);
            if (recipeRevision.IsFailure)
                return
                    new Return<PushResult>(recipeRevision.Error, true);
            var syncResult = PushRecipe(image, recipeLocation, recipeHash, recipeRevision, progress);
            if (syncResult.IsFailure)
                return
                    new Return<PushResult>(syncResult.Error, true);
            return PostRecipeRevision(image, recipeHash, recipeRevision);
        }

        private int _GetNextStreamRevision(DownloadedImage image)
        {
            // Reads the hub's stream for this image hash; errors from this call are not caught.
            var lastRev = _hubApi.GetStream(image.Source, image.Hash, _creds).GetLastRevisionOrNull();
            if (lastRev == null)
            {
                return 0;
            }
            // A last revision without a stream id counts as -1, which gives 0.
            return lastRev.GetStreamIdOrDefault(-1) + 1;
        }

        private Return<int> _GetNextRecipeRevision(Image image, Hash recipeHash)
        {
            try
            {
                var repo = _hubApi.GetRecipe(image, recipeHash, _creds);
                var lastRecipeRevision = repo.GetLastRevisionOrNull();
                if (lastRecipeRevision == null)
                {
                    return 0;
                }
                // Same numbering as for streams: a missing revision number also yields 0.
                return lastRecipeRevision.GetRevisionOrDefault(-1) + 1;
            }
            catch (WebException e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Failed to get the latest revision for the recipe {0} in repo {1}: {2}", recipeHash, image.NamespaceAndName, e);
                // Network failures become a failed result; any other exception propagates.
                return Return.Failed(Resources.RemoteRepository_GetRecipeRevision_Failed_NetworkFailure);
            }
        }

        private Return<Hash> _GetRecipeHash(string recipeLocation)
        {
            // The hash covers only the braretro.me script, not the rest of the recipe directory.
            var scriptPath = Path.Combine(recipeLocation, "braretro.me");
            try
            {
                return new Hash(Util.GetHash(scriptPath));
            }
            catch (FileNotFoundException)
            {
                // A missing script gets its own message; other hashing errors are logged and
                // wrapped with their cause.
                return Return.Failed(Resources.RemoteRepository_PushRecipe_Failed_ScriptFileMissing);
            }
            catch (System.Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Failed to compute hash for the recipe saved in {0}: {1}", recipeLocation, e);
                return Return.Failed(new ErrorMsgException(Resources.RemoteRepository_PushRecipe_Failed_ComputeHash, e));
            }
        }

        private Return _SyncFileOrDirectory(string sourcePath, System.Uri targetUri, System.Action<SyncStatus> progress)
        {
            SyncArguments syncArgs = SyncOperations.SnapshotSync(_creds, Enumerable.Empty<string>());
            // Appends --no-sync-meta to the snapshot defaults and keeps the defaults.
            syncArgs.AddionalArguments = syncArgs.AddionalArguments.Concat(new[] { "--no-sync-meta" });

            return SyncOperations.UpSyncModel(sourcePath, targetUri, _creds, syncArgs, progress);
        }
    }
}
