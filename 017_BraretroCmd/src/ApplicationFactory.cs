/*
 * Builds and wires the command-line tool's services. The API client, credentials, local
 * repositories and hub client are created on first request and cached. Downloaders, resolvers,
 * launchers, builders and installers are built anew on each call from those cached parts. The
 * offline flag decides whether endpoint lookups may use the network fallback, so it must be set
 * before the first GetApi or GetHubApi call to take effect.
 */
using Braretro.Cmd.Containers;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images.Build;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Install;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using Braretro.Common.Shared;

namespace Braretro.Cmd
{
    public class ApplicationFactory
    {
        private Api _api;
        /// <summary>
        /// Output defaults to HTML console output until SetLineOutput replaces it; objects built
        /// earlier keep the writer they were given.
        /// </summary>
        private LineOutput _lineOutput = new HtmlConsoleLineOutput();
        private Credential _creds;
        private LocalRepositories _localRepositories;
        private HubApi _hubApi;
        private bool _offline;

        public Api GetApi()
        {
            // If the topology yields no URI, _api stays null and null is returned; the lookup is
            // tried again on the next call.
            if (_api == null)
            {
                var uri = Settings.Current.ServiceTopology.GetApiWebServiceWithFallback(!_offline);
                if (uri != null)
                {
                    _api = new Api(uri);
                }
            }
            return _api;
        }

        public void SetLineOutput(LineOutput lineOutput)
        {
            _lineOutput = lineOutput;
        }

        public LineOutput GetLineOutput()
        {
            return _lineOutput;
        }

        public void SetLocalRespositories(LocalRepositories lr)
        {
            _localRepositories = lr;
        }

        public void SetOffline(bool offline)
        {
            // Only going online calls ResolveIf on the service topology; going offline just stores
            // the flag.
            if (!offline)
            {
                Settings.Current.ServiceTopology.ResolveIf();
            }

            _offline = offline;
        }

        public bool GetOffline()
        {
            return _offline;
        }

        public ImageDownloader GetImageDownloader(Verbosity verbosity)
        {
            return new ImageDownloader(GetHubApi(), GetLocalRepositories(), GetLineOutput(), GetImageResolver(), GetCredential(), verbosity);
        }

        public ImageResolver GetImageResolver()
        {
            return new ImageResolver(GetHubApi(), GetLocalRepositories(), GetCredential(), GetLineOutput());
        }

        public Launcher GetLauncher(Verbosity verbosity, ContainerSession containerSession)
        {
            return new Launcher(this, GetCredential(), GetImageDownloader(verbosity), GetLineOutput(), GetLocalRepositories(), Paths.Current, containerSession);
        }

        public Credential GetCredential(bool invalidateCache = false)
        {
            // invalidateCache forces a reload of the stored login. Unlike SetCredential, it leaves
            // the cached hub client in place.
            if (_creds == null || invalidateCache)
            {
                _creds = LoginUtils.LoadCredentials(Settings.Current.ServiceTopology, true, false);
            }
            return _creds;
        }

        public void SetCredential(Credential creds)
        {
            _creds = creds;
            // The hub client's address comes from the credential's server, so the client is
            // dropped here and rebuilt on the next GetHubApi call.
            _hubApi = null;
        }

        public string GetUsername()
        {
            var creds = GetCredential();
            if (creds != null)
            {
                return creds.Username;
            }

            return "";
        }

        public Builder GetBuilder(ContainerMeta container)
        {
            return new Builder(GetImageDownloader(Verbosity.Verbose), GetLocalRepositories(), this, Paths.Current, container);
        }

        public LocalRepositories GetLocalRepositories()
        {
            if (_localRepositories == null)
            {
                _localRepositories = new LocalRepositories(Paths.Current.LocalRepoRootDir, Paths.CurrentAllUsers.LocalRepoRootDir);
            }

            return _localRepositories;
        }

        public HubApi GetHubApi()
        {
            if (_hubApi == null)
            {
                var creds = GetCredential();
                // Without credentials, the hub endpoint comes from the global service topology
                // instead of the credential's server.
                var uri = (creds != null ? creds.Server : Settings.Current.ServiceTopology).GetIoWebServiceWithFallback(!_offline);
                if (uri != null)
                {
                    _hubApi = new HubApi(uri.AbsoluteUri, GetLineOutput(), Settings.Current.EnableDirectImageDownload, null);
                }

            }
            return _hubApi;
        }

        public Installer GetInstaller()
        {
            return new Installer(GetHubApi(), GetImageResolver(), _lineOutput, GetCredential());
        }
    }
}
