/*
 * Loads package configurations by path. Get and GetNoThrow share a process-wide cache keyed
 * case-insensitively by path. GetFull, GetFullNoThrow and GetWithFiles read the package on every
 * call and pass false as the second argument instead of Get's true.
 * DownloadConfigurationsRecursively walks a work queue of images: it takes each configuration from
 * local storage through the cache when the image's hash is found there, from the hub otherwise,
 * and then queues that configuration's dependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Braretro.Cmd.Hub;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Repository;

using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;

namespace Braretro.Cmd
{
	public static class ConfigurationLoader
	{
		static Dictionary<string, Configuration> _cache = new Dictionary<string, Configuration>(StringComparer.OrdinalIgnoreCase);

		public static Configuration Get(string path)
		{
			TraceSpan span = Tracer.Current.StartTrace("Configuration Get", "Loading configuration from path");
			Configuration c;

			if (!_cache.TryGetValue(path, out c))
			{
				c = ConfigStreamerBinary.GetPackageConfig(path, true);
				_cache[path] = c;
			}

            span.End();

			return c;
		}

		public static Configuration GetNoThrow(string path)
		{
			Configuration c;

			if (!_cache.TryGetValue(path, out c))
			{
				try
				{
					c = ConfigStreamerBinary.GetPackageConfig(path, true);
					_cache[path] = c;
				}
				catch (Exception e)
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Info, "Exception while loading config package for '{0}': {1}", path, e);
					return null;
				}
			}

			return c;
		}

		public static Configuration GetFull(string path)
		{
			return ConfigStreamerBinary.GetPackageConfig(path, false);
		}

		public static Configuration GetFullNoThrow(string path)
		{
            try
            {
                return ConfigStreamerBinary.GetPackageConfig(path, false);
            }
            catch
            { 
                return null;
            }
		}

		public static Configuration GetWithFiles(string path)
		{
			return ConfigStreamerBinary.GetPackageConfig(path, false);
		}


		public static IEnumerable<Configuration> DownloadConfigurationsRecursively(HubApi hub, Credential creds, IEnumerable<ResolvedImage> images)
		{
			// Recursively collect all configurations
			List<Images.Image> imagesQueue = new List<Images.Image>();
			imagesQueue.AddRange(images.Select(i => Images.Image.Create(i.Source.Namespace, i.Source.Name, i.Source.Tag, i.Hash, null)));

			List<Configuration> configs = new List<Configuration>();

			// Images are taken first-in first-out, so configurations come out breadth-first: the
			// requested images, then their dependencies. No visited set is kept, so an image
			// reached twice is loaded and added twice.
			while (imagesQueue.Any())
			{
				Images.Image i = imagesQueue.First();
				imagesQueue.RemoveAt(0);

				Configuration c = null;
				SvmPath storeSvm = SvmStorage.FindSvmPath(i.Hash);
				if (storeSvm != null)
				{
					c = Get(storeSvm.FilePath);
				}
				else
				{
					c = hub.GetRepoConfig(i.Namespace, i.Name + "#" + i.Hash, creds);
				}
				// Filename is set only for configurations found in local storage. Hub
				// configurations keep whatever the hub call returned.
				if (storeSvm != null)
					c.Filename = storeSvm.FilePath;
				configs.Add(c);

				imagesQueue.AddRange(DependencyReader.DependenciesOf(c));
			}

			return configs;
		}
	}
}
