using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using PelvaZa.Config;
using PelvaZa.Config.Requirements;
using PelvaZa;

namespace Braretro.Cmd.Commands
{
	/// <summary>
	/// Fetches an image, local copy first, and prints the selected sections. Each section returns
	/// null when empty, so it is neither printed nor set on the result.
	/// </summary>
	public class InspectCommand : OutputCommand
	{
		private string _image = null;
		private List<string> _subsystems = null;
		private List<string> _excludeSubsystems = null;

		public InspectCommand()
			: base(true)
		{
			IsCommand("inspect", Properties.Resources.Inspect_Command_ShortDescription);

			// Subsystem lists are lower-cased and may be separated by ':', ';' or ','. For
			// "Files;ENV" the list is ["files", "env"].
			Func<string, List<string>> subsystemParser = v => new List<string>(v.ToLower().Split(new[] { ":", ";", "," }, StringSplitOptions.RemoveEmptyEntries));
			HasOption<string>(@"include=", Properties.Resources.Inspect_Command_IncludeSubsystemsHelp, v => _subsystems = subsystemParser(v));
			HasOption<string>(@"exclude=", Properties.Resources.Inspect_Command_ExcludeSubsystemsHelp, v => _excludeSubsystems = subsystemParser(v));

			HasAdditionalArguments(1, Properties.Resources.Inspect_Command_AdditionalArguments);
		}

		/// <summary>
		/// Runs after option parsing, so the include and exclude lists are already filled.
		/// </summary>
		public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
		{
			// default list of subsystems
			if (_subsystems == null || _subsystems.Count == 0)
			{
				_subsystems = new List<string>();
				_subsystems.Add("dependencies");
				_subsystems.Add("requirements");
				_subsystems.Add("startup");
				_subsystems.Add("services");
				_subsystems.Add("dns");
				_subsystems.Add("ports");
				_subsystems.Add("mappings");
				_subsystems.Add("env");
				_subsystems.Add("files");
				_subsystems.Add("registry");
			}

			// Exclusion is applied after the defaults are filled, so --exclude also works without
			// --include. Except also removes duplicate entries.
			if (_excludeSubsystems != null)
				_subsystems = _subsystems.Except(_excludeSubsystems).ToList();

			_image = remainingArguments[0];
			return null;
		}

		public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
		{
			var image = Image.Parse(_image);
			if (image.IsFailure)
				return image.ToResult();

			var imageDownloader = factory.GetImageDownloader(Verbosity.Verbose);
			// Uses a local copy when one exists; the image is only downloaded if it is missing.
			var downloadResult = imageDownloader.DownloadImageFully(image, ImageFetchRule.LocalFirst, false, false, false);
			if (downloadResult.IsFailure)
				return downloadResult.ToResult();

			var resolvedImage = downloadResult.Value;

			var config = ConfigurationLoader.GetFull(resolvedImage.Path);

			InspectResult ir = new InspectResult();

			// Sections print in list order. Names that match no case are skipped silently.
			foreach (var subsystem in _subsystems)
			{
				switch (subsystem)
				{
					case "dependencies":
						ir.Dependencies = _ShowDependencies(resolvedImage, lineOutput);
						break;
					case "requirements":
						ir.Requirements = _ShowRequirements(config, lineOutput);
						break;
					case "files":
						ir.Files = _ShowFileSystemDiff(config, lineOutput);
						break;
					case "registry":
						ir.Registry = _ShowRegistryDiff(config, lineOutput);
						break;
					case "services":
						ir.Services = _ShowServices(config, lineOutput);
						break;
					case "startup":
						ir.Startup = _ShowStartupFiles(config, lineOutput);
						break;
					case "dns":
						ir.Dns = _ShowDnsMappings(config, lineOutput);
						break;
					case "ports":
						ir.Ports = _ShowPortMappings(config, lineOutput);
						break;
					case "env":
						ir.Env = _ShowEnv(config, lineOutput);
						break;
					case "mappings":
						ir.ObjectMappings = _ShowObjectMappings(config, lineOutput);
						break;
				}
			}

			return new Result
			{
				Inspect = ir
			};
		}

		private List<ImageResult> _ShowDependencies(DownloadedImages resolvedImage, LineOutput lineOutput)
		{
			var deps = resolvedImage.Dependencies;
			if (deps.Count == 0) return null;

			var result = new List<ImageResult>();

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Dependencies);
			foreach (var dep in deps)
			{
				lineOutput.OutputLine(" " + dep.Source.PrintIdentifier(TagDisplay.Trimmed, true));
				result.Add(ImageResult.FromImage(dep.Source));
			}
			lineOutput.OutputLine(String.Empty);
			return result;
		}

		private List<DiffChangeResult> _ShowFileSystemDiff(Configuration config, LineOutput lineOutput)
		{
			var changes = new List<Diff.Change>();
			var result = new List<DiffChangeResult>();
			foreach (var layer in config.Layers)
			{
				foreach (var file in layer.Filesystem.All())
				{
					// Redirect-isolated nodes are shown as hidden; every other isolation is shown
					// as a default change.
					var change = new Diff.Change(file.Isolation == VirtualNodeIsolation.Hide ? Diff.ChangeType.Hide : Diff.ChangeType.Default,
							PathReplacer.RevertPath(file.GetFullPath(), false));
					changes.Add(change);
					result.Add(DiffChangeResult.FromChange(change));
				}
			}
			if (changes.Count == 0) return null;

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Files);
			foreach (var change in changes)
				lineOutput.OutputLine(change.Display());
			lineOutput.OutputLine(String.Empty);
			return result;
		}

		private List<DiffChangeResult> _ShowRegistryDiff(Configuration config, LineOutput lineOutput)
		{
			var changes = new List<Diff.Change>();
			var result = new List<DiffChangeResult>();
			foreach (var layer in config.Layers)
			{
				foreach (var reg in layer.Registry.All())
				{
					var change = new Diff.Change(reg.Isolation == VirtualNodeIsolation.Hide ? Diff.ChangeType.Hide : Diff.ChangeType.Default,
						PathReplacer.GetNativeRegPathFromVirtual(reg.GetFullPath()));
					changes.Add(change);
					result.Add(DiffChangeResult.FromChange(change));
				}
			}
			if (changes.Count == 0) return null;

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Registry);
			foreach (var change in changes)
				lineOutput.OutputLine(change.Display());
			lineOutput.OutputLine(String.Empty);
			return result;
		}

		private List<string> _ShowServices(Configuration config, LineOutput lineOutput)
		{
			var services = new List<PelvaZa.Config.Service>();
			foreach (var layer in config.Layers)
				foreach (var service in layer.Services)
					services.Add(service);
			if (services.Count == 0) return null;

			var result = new List<string>();

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Services);
			foreach (var service in services)
			{
				lineOutput.OutputLine(" " + service.Name + "\t" + (service.AutoStart ? "Auto\t" : "Manual\t") + service.CommandLine);
				result.Add(service.Name);
			}
			lineOutput.OutputLine(String.Empty);
			return result;
		}

		private List<StartupFileResult> _ShowStartupFiles(Configuration config, LineOutput lineOutput)
		{
			var result = new List<StartupFileResult>();
			foreach (var sf in config.StartupFiles)
			{
				result.Add(StartupFileResult.FromStartupFile(sf));
			}
			if (result.Count == 0) return null;

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Startup);
			foreach (var sf in result)
				lineOutput.OutputLine(String.Format(" {0}\t{1}\t{2}\t{3}", sf.FullPath, sf.CommandLine, sf.Tag, sf.Default ? "default" : ""));
			lineOutput.OutputLine(String.Empty);
			return result;
		}

		private List<string> _ShowRequirements(Configuration config, LineOutput lineOutput)
		{
			var requirements = new List<string>();
			foreach (Requirement r in config.Requirements.RequirementList)
			{
				requirements.Add(r.Type + ": " + r.Value);
			}
			if (requirements.Count == 0) return null;

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Requirements);
			foreach (string s in requirements)
				lineOutput.OutputLine(" " + s);
			lineOutput.OutputLine(String.Empty);
			return requirements;
		}

		private List<DnsMappingResult> _ShowDnsMappings(Configuration config, LineOutput lineOutput)
		{
			// The set removes duplicate display lines, ignoring case, but the result list keeps
			// every entry. So printed output can have fewer lines than the returned data.
			var mappings = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			var result = new List<DnsMappingResult>();
			foreach (var dnsentry in config.Dns)
			{
				mappings.Add(dnsentry.Name + " -> " + dnsentry.Redirect);
				result.Add(DnsMappingResult.FromDnsEntry(dnsentry));
			}
			if (mappings.Count == 0) return null;

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Dns);
			foreach (string f in mappings)
				lineOutput.OutputLine(" " + f);
			lineOutput.OutputLine(String.Empty);
			return result;
		}

		private List<PortMappingResult> _ShowPortMappings(Configuration config, LineOutput lineOutput)
		{
			// Same split as the DNS section: duplicate strings print once, but each one still
			// gives its own result entry.
			var portmaps = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			var result = new List<PortMappingResult>();
			foreach (var layer in config.Layers)
				foreach (string portmap in layer.PortMaps)
				{
					portmaps.Add(portmap);
					// Each port map string is parsed here, so a malformed entry affects the whole
					// inspect run.
					result.Add(PortMappingResult.FromRuntimePortMapping(RuntimePortMapping.FromString(portmap)));
				}
			if (portmaps.Count == 0) return null;

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Ports);

			foreach (string portmap in portmaps)
				lineOutput.OutputLine(" " + portmap);

			lineOutput.OutputLine(String.Empty);
			return result;
		}

		private List<ObjectMappingResult> _ShowObjectMappings(Configuration config, LineOutput lineOutput)
		{
			// Printed mappings are de-duplicated ignoring case; the returned list keeps every
			// entry.
			var mappings = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			var result = new List<ObjectMappingResult>();
			foreach (var layer in config.Layers)
			{
				foreach (string map in layer.ObjectMaps)
				{
					mappings.Add(map);
					result.Add(ObjectMappingResult.FromString(map));
				}
			}
			if (mappings.Count == 0) return null;

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Mappings);
			foreach (string mapping in mappings)
				lineOutput.OutputLine(" " + mapping);
			lineOutput.OutputLine(String.Empty);
			return result;
		}

		private Dictionary<string, List<Tuple<string, string>>> _ShowEnv(Configuration config, LineOutput lineOutput)
		{
			// Groups values by variable name across layers. Names are compared case-sensitively,
			// so "Path" and "PATH" form separate entries.
			var variables = new Dictionary<string, List<Tuple<string, string>>>();
			foreach (var layer in config.Layers)
				foreach (var variable in layer.EnvironmentVariables)
				{
					List<Tuple<string, string>> collisions;
					if (!variables.TryGetValue(variable.Name, out collisions))
					{
						collisions = new List<Tuple<string, string>>();
						variables.Add(variable.Name, collisions);
					}
					collisions.Add(new Tuple<string, string>(layer.Name, variable.Value));
				}
			// Extended variables are added after all plain ones, so within each name plain values
			// are listed first and then layer order.
			foreach (var layer in config.Layers)
				foreach (var variable in layer.EnvironmentVariablesEx)
				{
					List<Tuple<string, string>> collisions;
					if (!variables.TryGetValue(variable.Name, out collisions))
					{
						collisions = new List<Tuple<string, string>>();
						variables.Add(variable.Name, collisions);
					}
					collisions.Add(new Tuple<string, string>(layer.Name, variable.Value));
				}
			if (variables.Count == 0) return null;

			lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Env);

			foreach (var collision in variables)
			{
				// When a name is set more than once, each layer's value is listed under the name.
				// For two layers setting X, this prints " X=" followed by two indented "layer:
				// value" lines.
				if (collision.Value.Count > 1)
				{
					lineOutput.OutputLine(" " + collision.Key + "=");
					foreach (var c in collision.Value)
						lineOutput.OutputLine("   " + c.Item1 + ": " + c.Item2);
				}
				else
					lineOutput.OutputLine(" " + collision.Key + "=" + collision.Value.First().Item2);
			}
			lineOutput.OutputLine(String.Empty);
			return variables;
		}
	}
}
