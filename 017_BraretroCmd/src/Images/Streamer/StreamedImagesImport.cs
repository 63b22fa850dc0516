/*
 * Saves a streamed image into the local repositories. It reuses repository metadata already held
 * locally, or else fetches it from the hub. Any exception is logged at verbose level and
 * swallowed, so a failed import does not reach the caller. A failed metadata download passes null
 * metadata on to the import.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Common.Logging;
using Braretro.Common.Shared;

namespace Braretro.Cmd.Images.Streamer
{
    public static class StreamedImagesImport
    {
        #region Public Interface

        public static void ImportImage(LocalRepositories repos, HubApi hub, Credential creds, LineOutput output, string svmRefFile, DownloadedImages image, Hash hash)
        {
            try
            {
                LocalRepository repository = repos.GetRepo(image.Namespace, image.Name);
                LocalRepositoryMeta meta = repository == null ? null : repository.Meta;

                if (meta == null)
                {
                    meta = _DownloadRepoMeta(hub, creds, image.Source);
                }

                // meta can still be null here when the hub request failed.
                repos.ImportSvm(svmRefFile, hash, image.Source, meta);

                // The type string is title-cased with the invariant culture, so image becomes
                // Image.
                output.OutputLine(Resources.Utils_StreamedImageSavedFormat2,
                        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(image.Source.GetTypeString()),
                        image.Source.PrintNameTag(TagDisplay.Trimmed));

            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                    "Failed to save image {0} in the local repo: {1}",
                    image.Source.PrintIdentifier(TagDisplay.Trimmed, true), ex);
            }
        }


        #endregion

        #region Private Members

        private static LocalRepositoryMeta _DownloadRepoMeta(HubApi hub, Credential cred, Image image)
        {
            try
            {
                return new LocalRepositoryMeta(hub.Get(cred, image.Namespace, image.Name));
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failed to download repo metadata for image {0}: {1}\n{2}",
                    image.PrintIdentifier(TagDisplay.Trimmed, true),
                    ex.Message, ex.StackTrace);
                // Null is returned instead of throwing, so the import still runs.
                return null;
            }
        }

        #endregion
    }
}
