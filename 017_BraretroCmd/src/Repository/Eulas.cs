/*
 * Decides which images still need EULA acceptance, gets each EULA text, asks through an injected
 * UI and records acceptance in the local repositories. Create chooses the UI: the console pager
 * when interactive, the JSON line protocol when not interactive but explicitly requested, and
 * otherwise a no-op that accepts everything. Eula.Show drops images whose local repo already
 * records acceptance and fetches the text for the rest. It records images with no text as accepted
 * without asking, then prompts for the others in order. The first decline stops prompting, so
 * later images stay unaccepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Repository
{
    public static class Eulas
    {
        public class Eula : IEulas
        {
            private readonly LocalRepositories _localRepos;
            private readonly HubApi _hub;
            private readonly Credential _creds;
            private readonly IEulaUI _ui;

            public Eula(IEulaUI ui, LocalRepositories localRepo, HubApi hub, Credential creds) 
            {
                _ui = ui;
                _localRepos = localRepo;
                _hub = hub;
                _creds = creds;
            }

            public EulaResult Show(IEnumerable<Image> images)
            {
                // The first ToList runs every acceptance check before any EULA is fetched. The
                // second makes each fetch run only once, since the list is filtered twice below.
                var withEulas =
                    images.Where(_HasNotAcceptedEula)
                        .ToList()
                        .Select(FetchEula)
                        .ToList();
                List<ImageWithEula> noEulas = withEulas.Where(i => i.HasNoEula).ToList();
                // This includes images whose EULA could be read neither from the local file nor
                // from the hub.
                _StoreAsAccepted(noEulas);
                List<ImageWithEula> withEula = withEulas.Where(i => i.HasEula).ToList();
                return _AcceptEulaOneByOne(withEula);
            }

            private EulaResult _AcceptEulaOneByOne(List<ImageWithEula> withEulas)
            {
                // Accept eula one by one
                // If there is a decline, stop; if there is no eula, move to the next
                foreach (ImageWithEula withEula in withEulas)
                {
                    var answer = _ui.ShowEulaAndWaitForAnwer(withEula.Image.NamespaceAndName, withEula.Eula);
                    if (answer == EulaResult.DeclinedSome)
                    {
                        return answer;
                    }
                    // Acceptance is saved right after each yes, so a later decline keeps the
                    // earlier acceptances.
                    _StoreAsAccepted(withEula.Image);
                }
                return EulaResult.AcceptedAll;
            }

            private void _StoreAsAccepted(IEnumerable<ImageWithEula> accepted)
            {
                foreach (var withEula in accepted)
                {
                    _StoreAsAccepted(withEula.Image);
                }
            }

            private void _StoreAsAccepted(Image accepted)
            {
                _localRepos.UpdateRepo(accepted.Namespace, accepted.Name, true);
            }

            public ImageWithEula FetchEula(Image image)
            {
                // The eula is distributed when pulling images down to the machine.
                string eulaFile = Path.Combine(Paths.Current.ImagesDir, "eulas", image.Hash + ".txt");
                if (LongFile.FileExists(eulaFile))
                {
                    return new ImageWithEula(File.ReadAllText(eulaFile), image);
                }

                // A failsafe if the image does not exist locally
                var repoOrNull = _GetRepoOrNull(image);
                if (repoOrNull != null)
                {
                    return new ImageWithEula(repoOrNull.Eula, image);
                }

                // An empty EULA makes HasNoEula true, so Show records the image as accepted.
                return new ImageWithEula("", image);
            }

            private Repo _GetRepoOrNull(Image image)
            {
                // Get the eula from the hub
                // In case we have downloaded the images with the 0.9 version the eula may not been handed down
                try
                {
                    return _hub.Get(_creds, image.Namespace, image.Name);
                }
                catch (WebException webException)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Couldn't get any remote info on the repo. Ok for local repo. Repo {0}. Failed with: {1}", image, webException);
                }
                    
                catch (Exception e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Exception while retrieving remote repo: {0}", e);
                }
                // Every failure, network or otherwise, is logged at debug level and turned into
                // null, so FetchEula falls back to an empty EULA.
                return null;
            }

            private bool _HasNotAcceptedEula(Image image)
            {
                var localRepo = _RepoForImage(image);
                if (localRepo == null)
                {
                    // An image with no local repo entry is treated as not yet accepted.
                    return true;
                }
                return !localRepo.AcceptedEula;
            }

            private LocalRepository _RepoForImage(Image image)
            {
                return _localRepos.GetRepo(image.Namespace, image.Name);
            }
        }

        public class ImageWithEula
        {
            public readonly Image Image;
            public readonly string Eula;

            public ImageWithEula(string eula, Image image)
            {
                Eula = eula;
                Image = image;
            }

            /// <summary>
            /// HasEula and HasNoEula are exact opposites; null text and empty text both count as no
            /// EULA.
            /// </summary>
            public bool HasEula
            {
                get { return !string.IsNullOrEmpty(Eula); }
            }

            public bool HasNoEula
            {
                get { return string.IsNullOrEmpty(Eula); }
            }
        }

        public class SkipEulas : IEulas
        {
            /// <summary>
            /// Used when no UI is available: nothing is checked and nothing is recorded.
            /// </summary>
            public EulaResult Show(IEnumerable<Image> images)
            {
                return EulaResult.AcceptedAll;
            }
        }

        /// <summary>
        /// Process-wide override for interactivity; while it is null, the attached console decides.
        /// </summary>
        private static bool? _isInteractive = null;
        public static void SetInteractive(bool isInteractive)
        {
            _isInteractive = isInteractive;
        }
        public static EulaResult ShowEulas(ApplicationFactory app, IEnumerable<Image> images, bool showForNonInteractive)
        {
            // The chosen IEulas is built anew on each call, using collaborators from the
            // application factory.
            return Create(app.GetLocalRepositories(), app.GetHubApi(), app.GetCredential(false), showForNonInteractive).Show(images);
        }

        public static IEulas Create(LocalRepositories local, HubApi hub, Credential creds, bool showForNonInteractive)
        {
            if (_IsInteractive())
            {
                return new Eula(EulaUI.ConsoleBasedUi(), local, hub, creds);
            }

            if (showForNonInteractive)
            {
                return new Eula(new EulaRpc(System.Console.Out, System.Console.In), local, hub, creds);
            }

            LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "No interactive console attached. Skipping checking for EULAs");
            return new SkipEulas();
        }

        private static bool _IsInteractive()
        {
            if (_isInteractive != null)
            {
                return _isInteractive.Value;
            }
            return RawOutput.IsInteractiveConsoleAttached();
        }
    }
}
