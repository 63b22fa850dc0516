/*
 * Runs KSync transfers and builds their arguments. Each operation creates a fresh SyncObject
 * through GetInstance, routes progress through an OnProgressHandlerWrapper, disposes the object
 * when done, and turns the boolean outcome into a Return with a resource message. The builders
 * fill SyncArguments either for image transfers (credentials, optional indexing, database root,
 * optional access header) or for snapshots. Launch arguments come from a settable override or from
 * the default KSync location, with the database root taken from the repository paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Braretro.Cmd.Properties;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Sync.Status;

namespace Braretro.Cmd.Ksync
{
    public static class SyncOperations
    {
        public static void WarmUp()
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Ksync: Warmup started started");
            // Runs on a task that is not awaited, so WarmUp returns at once and exceptions inside
            // it, such as the IOException from GetInstance, stay on the task and never reach the
            // caller.
            System.Threading.Tasks.Task.Factory.StartNew(()=>
            {
                var sync = GetInstance();
                sync.PrestartInstance();
                sync.Dispose();
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Ksync: Warmup completed");                
            });
        }
        public static Return DownSyncSandbox(string local, Uri remote, SyncArguments syncStyle, Action<SyncStatus> callback)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Ksync: DownSyncSandbox start");
            var progressHandler = new OnProgressHandlerWrapper(callback);
            using (var sync = GetInstance())
            {
                var result = sync.SyncDown(local, remote, syncStyle, progressHandler.OnProgress);
                // Success also requires that a file or directory exists at the local path
                // afterwards; a true result with nothing there still counts as failure.
                bool failure = !LongFile.FileExists(local) && !LongFile.DirectoryExists(local);
                if (!result || failure)
                {
                    return Return.Failed(Resources.Container_Pull_Failed);
                }
            }
            return Return.Success();
        }

        public static Return UpSync(string local, Uri remote, Credential creds, string repoName, SyncArguments syncStyle, Action<SyncStatus> callback)
        {
            var progressHandler = new OnProgressHandlerWrapper(callback);
            using (var sync = GetInstance())
            {
                var result = sync.SyncUp(local, remote, syncStyle, progressHandler.OnProgress);
                if (!result)
                {
                    // The credential check runs first and may throw. Then a repository name
                    // differing from the user name is reported as not allowed, an empty name being
                    // shown as global; a matching name gives the generic push failure. Example:
                    // user "ann" pushing to "" reports global, pushing to "ann" reports
                    // Push_Failed.
                    LoginUtils.ThrowIfCredentialInvalid(creds);
                    string userName = creds == null ? "" : creds.Username;
                    if (repoName != userName)
                    {
                        if (string.IsNullOrEmpty(repoName))
                        {
                            repoName = "global";
                        }
                        return
                            Return.Failed( Resources.Push_NotAllowedFormat1, repoName);
                    }
                    else
                    {
                        return Return.Failed(Resources.Push_Failed);
                    }
                }
            }

            return Return.Success();
        }
        public static Return UpSyncModel(string modelDir, Uri remote, Credential creds, SyncArguments syncStyle, Action<SyncStatus> callback)
        {
            OnProgressHandlerWrapper progressHandler = new OnProgressHandlerWrapper(callback);
            using (SyncObject sync = GetInstance())
            {
                // Passes the absolute form of modelDir, resolved against the current directory
                // when relative.
                var success = sync.SyncUp(new DirectoryInfo(modelDir).FullName, remote, syncStyle, progressHandler.OnProgress);
                if (!success)
                {
                    return Return.Failed(Resources.Push_Failed);
                }
            }

            return Return.Success();
        }

        public static SyncArguments ImagesSync(Credential creds, Paths settings)
        {
            var r = new SyncArguments {Cred = creds};
            AddIndexLocations(settings, r);
            r.DbRoot = DbRootFromPaths(settings);

            // The header is added only when the environment variable read by ImageAccessKey is
            // non-empty.
            if (!String.IsNullOrEmpty(ImageAccessKey))
            {
                r.Headers.Add("X-Braretro-Image-Access", ImageAccessKey);
            }
            return r;
        }

		private static void AddIndexLocations(Paths paths, SyncArguments args)
		{
			// When indexing is off, Index and IndexExcluded are left as SyncArguments sets them;
			// otherwise the exclusion pattern is ImagesDir directly followed by "*.stream".
			if (paths.Settings.EnableImageIndexing)
			{
				args.Index = new string[] { paths.ImagesDir };
				args.IndexExcluded = new string[] { paths.ImagesDir + "*.stream" };
			}
		}

		public static SyncArguments SnapshotSync(Credential creds, IEnumerable<string> excludes)
        {
            // Unlike ImagesSync, sets no index, database root or access header.
            var r = new SyncArguments
            {
                Cred = creds,
                UseSnapshotBehavior = true,
                Excludes = excludes,
            };
            return r;
        }

        public static KSyncOutCatcher KSyncOutReader(Action<SyncStatus> onProgress)
        {
            return new KSyncOutCatcher(onProgress);
        }

        private static string ImageAccessKey { get { return EnvVars.GetEnvVar(EnvVars.TURBOIMAGEACCESS); } }

		/// <summary>
		/// Reads Paths.Current. Keeps the repo root unless the local repo root does not start with
		/// it, compared case-insensitively, in which case the local root is used. Example: repo
		/// C:\R with local C:\R\L gives C:\R; local D:\L gives D:\L.
		/// </summary>
		private static string DbRootFromPaths(Paths paths)
		{
			var c = Paths.Current.RepoRootDir;
			if (!Paths.Current.LocalRepoRootDir.StartsWith(Paths.Current.RepoRootDir, StringComparison.OrdinalIgnoreCase))
			{
				c = Paths.Current.LocalRepoRootDir;
			}
			return c;
		}

        public static SyncObject GetInstance()
        {
            var args = _GetKSyncLaunchArgs();
            return new SyncObject(false, SyncObject.KSyncLogFormat.Json, args);
        }

        /// <summary>
        /// When set, it replaces the computed launch arguments entirely, so the KSync path check
        /// and database root selection are skipped.
        /// </summary>
        internal static SyncObject.KSyncLaunchArguments? KsyncLaunchArgsOverride { get; set; }

        private static SyncObject.KSyncLaunchArguments _GetKSyncLaunchArgs()
        {
            if (KsyncLaunchArgsOverride.HasValue)
            {
                return KsyncLaunchArgsOverride.Value;
            }

            SyncObject.KSyncLaunchArguments args = SyncObject.KSyncLaunchArguments.DefaultKSync();

			// An empty process path means KSync was not found; the warning logs that empty value
			// and the IOException stops GetInstance and every operation using it.
			if (String.IsNullOrEmpty(args.ProcessPath))
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning,
                    "Could not find KSync at '{0}'. Installation may need to be repaired.", args.ProcessPath);
                throw new IOException("Unable to locate ksync.exe");
            }

			var c = DbRootFromPaths(Paths.Current);
			// Keeps the default path and extra arguments, places an empty string third, and adds
			// the chosen database root and client mode.
			return new SyncObject.KSyncLaunchArguments(args.ProcessPath, args.AddionalArguments, String.Empty, c, SyncObject.KSyncLaunchMode.Client);
        }
    }
}
