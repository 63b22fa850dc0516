/*
 * Runs the braretro command-line tool as a child process in JSON output mode, collects its
 * standard output and turns the first JSON object's "result" into a CommandResult. The public
 * helpers for listing, exporting, importing, pushing, removing and committing images each build an
 * argument list and go through _Run; most throw with the parsed error message when the exit code
 * is non-zero. _Run waits for either process exit or cancellation, and on cancellation kills the
 * braretro process tree found through WMI before rethrowing. Each argument is quoted before
 * joining so that the child splits the command line back into the same values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Braretro.Cmd.Images;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common.Logging;
using System.Management;

namespace TelvoVex.Common.Container
{
	/// <summary>
	/// Provides access to braretro command line features from studio.
	/// </summary>
	public static class BraretroCli
	{
		/// <summary>
		/// A null credential makes SetCredential leave the environment untouched, so the child sees
		/// only the inherited variables.
		/// </summary>
		public static CommandResult Run(Credential cred, params string[] args)
		{
			return Run(cred, CancellationToken.None, args);
		}

		public static CommandResult Run(Credential cred, CancellationToken cancelToken, params string[] args)
		{
			return _Run(cred, null, cancelToken, args);
		}

		/// <summary>
		/// Points the child at a server by setting only BRARETRO_DOMAIN, with no credential
		/// variables.
		/// </summary>
		public static CommandResult RunAt(Uri server, CancellationToken cancelToken, params string[] args)
		{
			return _Run(null, server, cancelToken, args);
		}

		private static CommandResult _Run(Credential cred, Uri server, CancellationToken cancelToken, string[] args)
		{
			var launcher = AppSettings.ProductName + " - " + CommonSettings.TrueVersionStringWithBuild;
			// The JSON format switch is appended after the caller's arguments because _ParseOutput
			// can only read JSON output.
			var allArgs = args.Concat(new[] {"--format=json", "--TURBOLAUNCHER="+launcher});
			var startInfo = new ProcessStartInfo();
			startInfo.FileName = RpcBraretroProcess.FindBraretroFile();
			// Each argument is quoted separately, so values with spaces or quotes stay single
			// arguments.
			startInfo.Arguments = String.Join(" ", allArgs.Select(_QuoteArgument));
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardInput = true;
			startInfo.CreateNoWindow = true;
			BraretroEnvironment.SetCredential(startInfo.EnvironmentVariables, cred);
			if (server != null)
			{
				startInfo.EnvironmentVariables["BRARETRO_DOMAIN"] = server.GetLeftPart(UriPartial.Authority);
			}
			StringBuilder output = new StringBuilder();
			// Set in the finally block so that output callbacks arriving after this method has
			// returned neither append to the builder nor touch the disposed event.
			var outputDone = false;
			using (var outputClosed = new ManualResetEvent(false))
			using (var proc = new Process())
			{
				try
				{
					proc.StartInfo = startInfo;
					proc.OutputDataReceived += (s, e) =>
					{
						lock (output)
						{
							if (outputDone)
								return;

							// A null Data value marks the end of the output stream, so the event
							// lets the waiting thread stop waiting early.
							if (e.Data == null)
							{
								// end of the output stream
								outputClosed.Set();
								return;
							}
							output.AppendLine(e.Data);
						}
					};
					proc.Start();
					proc.BeginOutputReadLine();
					using (var exited = new RpcBraretroProcess.ProcessWaitHandle(proc))
					{
						// WaitAny returns index 0 when the process exits and index 1 when
						// cancellation is requested.
						int signaled = WaitHandle.WaitAny(new WaitHandle[] { exited, cancelToken.WaitHandle });
						if (signaled == 1)
						{
							// kill all braretro-spawned child processes (the client)
							_KillClient(proc);
							// Throws OperationCanceledException after the kill, so a cancelled run
							// never reaches parsing.
							cancelToken.ThrowIfCancellationRequested();
						}
					}
					// wait a max of 5 seconds for process to close the output stream
					outputClosed.WaitOne(TimeSpan.FromSeconds(5));
					string text;
					lock (output)
					{
						text = output.ToString();
					}
					// If the stream did not close within the timeout, whatever text was collected
					// so far is parsed.
					return _ParseOutput(args, proc.ExitCode, text);
				}
				finally
				{
					lock (output)
					{
						outputDone = true;
					}
				}
			}
		}

		/// <summary>
		/// Throws on a failed "images" run; a missing or non-array "images" entry yields an empty
		/// list instead.
		/// </summary>
		public static List<LocalImage> GetImages()
		{
			var res = Run(null, "images");
			if (!res.IsSuccess)
			{
				throw new Exception(res.ErrorMessage);
			}
			var images = res.Result["images"] as JArray;
			if (images == null)
			{
				return new List<LocalImage>();
			}
			return images.OfType<JObject>().Select(_ToLocalImage).ToList();
		}

		/// <summary>
		/// Namespace, name and tag compare case-insensitively, and a null namespace on either side
		/// counts as empty. With a tag, the tag must match; without one, exactTag accepts only
		/// untagged images, otherwise the first image with that name matches whatever its tag. For
		/// example, searching "ns/app" with no tag finds a local "ns/app:1.0" unless exactTag is
		/// true.
		/// </summary>
		public static LocalImage FindImage(Braretro.Cmd.Images.Image image, IEnumerable<LocalImage> images = null, bool exactTag = false)
		{
			images = images ?? GetImages();
			string ns = image.Namespace == null ? string.Empty : image.Namespace.ToString();
			string name = image.Name.ToString();
			string tag = (image.Tag == null || image.Tag.IsEmpty) ? null : image.Tag.ToString();
			return images.FirstOrDefault(i =>
			{
				if (String.Equals(i.Namespace ?? string.Empty, ns, StringComparison.OrdinalIgnoreCase) &&
					String.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
				{
					if (tag != null)
						return String.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase);
					if (exactTag)
					{
						return String.IsNullOrEmpty(i.Tag);
					}
					return true;
				}
				return false;
			});
		}

		/// <summary>
		/// Lists the local images again on each call.
		/// </summary>
		public static bool ImageExists(Image image)
		{
			return FindImage(image) != null;
		}

		/// <summary>
		/// Returns the result instead of throwing, so callers must check IsSuccess themselves.
		/// </summary>
		public static CommandResult Export(string image, string svmPath)
		{
			return Run(null, "export", "--overwrite", image, svmPath);
		}

		public static void ImportSvm(string svmPath, Image image)
		{
			var res = Run(null, "import", "svm", svmPath, "--name="+image.PrintIdentifierFull, "--overwrite");
			if (!res.IsSuccess)
			{
				throw new Exception(res.ErrorMessage);
			}
		}

		public static void Push(Braretro.Common.Shared.Credential cred, Image image)
		{
			var res = Run(cred, "push", image.PrintIdentifierFull);
			if (!res.IsSuccess)
			{
				throw new Exception(res.ErrorMessage);
			}
		}

		/// <summary>
		/// Returns the error message on failure and null on success instead of throwing;
		/// TemporaryImage.Dispose depends on this.
		/// </summary>
		public static string RemoveImage(Image image)
		{
			var res = Run(null, "rmi", image.PrintIdentifierFull);
			if (!res.IsSuccess)
			{
				return res.ErrorMessage;
			}
			return null;
		}

		/// <summary>
		/// Options come before the container id and image name; "--no-base" is added only when base
		/// images are not merged.
		/// </summary>
		public static void Commit(Braretro.Common.Shared.Credential cred, string containerId, Image image, bool mergeBaseImages, CancellationToken cancelToken)
		{
			List<string> arguments = new List<string>() { "commit", "--overwrite" };
			if (!mergeBaseImages)
				arguments.Add("--no-base");
			arguments.Add(containerId);
			arguments.Add(image.PrintIdentifierFull);
			var res = Run(cred, cancelToken, arguments.ToArray());
			if (!res.IsSuccess)
			{
				throw new Exception(res.ErrorMessage);
			}
		}

		/// <summary>
		/// Takes a WMI snapshot of all processes, maps each parent id to its children and records
		/// creation times, then walks outward from braretro's id. A child is accepted only if it
		/// was created no earlier than its parent, since an older process cannot descend from that
		/// parent and its parent id must belong to an earlier process with the same id.
		/// </summary>
		private static void _KillClient(Process proc)
		{
			var tree = new List<int> { proc.Id };
			try
			{
				var children = new Dictionary<int, List<Tuple<int, string>>>();
				var created = new Dictionary<int, DateTime>();
				using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, Name, CreationDate FROM Win32_Process"))
				using (var results = searcher.Get())
				{
					foreach (ManagementObject mo in results)
					{
						using (mo)
						{
							var childId = Convert.ToInt32(mo["ProcessId"]);
							var parentId = Convert.ToInt32(mo["ParentProcessId"]);
							List<Tuple<int, string>> childs;
							if (!children.TryGetValue(parentId, out childs))
							{
								children[parentId] = childs = new List<Tuple<int, string>>();
							}
							childs.Add(new Tuple<int, string>(childId, (string)mo["Name"]));

							var createTimeStr = mo["CreationDate"] as string;
							if (!string.IsNullOrEmpty(createTimeStr))
							{
								created[childId] = ManagementDateTimeConverter.ToDateTime(createTimeStr);
							}
						}
					}
				}

				// The list grows during the loop and Count is read on each pass, which makes this
				// a breadth-first walk; the Contains check keeps ids from being added twice.
				for (int i = 0; i < tree.Count; ++i)
				{
					DateTime parentCreated;
					List<Tuple<int, string>> childrenOfParent;
					// A parent without a recorded creation time contributes no children.
					if (children.TryGetValue(tree[i], out childrenOfParent) && created.TryGetValue(tree[i], out parentCreated))
					{
						tree.AddRange(
							childrenOfParent.Where(c => !c.Item2.StartsWith("ksync", StringComparison.OrdinalIgnoreCase))
								.Where(c => created.ContainsKey(c.Item1) && created[c.Item1] >= parentCreated).Select(c => c.Item1)
								.Where(id => !tree.Contains(id)));
					}
				}
			}
			catch (Exception ex)
			{
				// If the snapshot fails, the list still holds only braretro's own id.
				LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Unable to find braretro child processes, only killing braretro.exe: {0}", ex);
			}
			// Kills parents before children; a failure for one id does not stop the rest.
			foreach (var childId in tree)
			{
				try
				{
					using (var child = System.Diagnostics.Process.GetProcessById(childId))
					{
						child.Kill();
					}
				}
				catch
				{
					//might be already closed, ignore.
				}
			}
		}

		/// <summary>
		/// Expects a JSON array and reads "result" from its first object. An integer "exitCode"
		/// there replaces the process exit code, and a string "errorMessage" is kept with markup
		/// stripped. On parse failure it logs the raw text and turns an exit code of 0 into -1. A
		/// failure without a message gets a generic one: args ["push", "x"] with exit code 3 gives
		/// "braretro push failed with exit code 3".
		/// </summary>
		internal static CommandResult _ParseOutput(string[] args, int exitCode, string text)
		{
			var outputs = new CommandResult()
			{
				ExitCode = exitCode
			};
			try
			{
				var obj = JArray.Parse(text).OfType<JObject>().FirstOrDefault();
				// A missing result becomes an empty object, so the lookups below and callers'
				// indexing never see null.
				outputs.Result = (obj == null ? null : obj["result"] as JObject) ?? new JObject();
				var controllerExitCode = outputs.Result["exitCode"];
				if (controllerExitCode != null && controllerExitCode.Type == JTokenType.Integer)
				{
					outputs.ExitCode = controllerExitCode.Value<int>();
				}
				var errorMessage = outputs.Result["errorMessage"];
				if (errorMessage != null && errorMessage.Type == JTokenType.String)
				{
					outputs.ErrorMessage = _StripMarkup(errorMessage.Value<string>());
				}
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Unable to parse output of 'braretro {0}' (exit code {1}): {2}\n{3}", String.Join(" ", args), exitCode, ex.Message, text);
				outputs.Result = new JObject();
				if (outputs.ExitCode == 0)
				{
					outputs.ExitCode = -1;
				}
			}
			if (!outputs.IsSuccess && String.IsNullOrEmpty(outputs.ErrorMessage))
			{
				outputs.ErrorMessage = String.Format("braretro {0} failed with exit code {1}", args.FirstOrDefault(), outputs.ExitCode);
			}
			return outputs;
		}

		/// <summary>
		/// Missing fields become null, and Created is DateTime.MinValue unless the token was parsed
		/// as a date.
		/// </summary>
		internal static LocalImage _ToLocalImage(JObject o)
		{
			return new LocalImage()
			{
				Id = (string)o["id"],
				Namespace = (string)o["namespace"],
				Name = (string)o["name"],
				Tag = (string)o["tag"],
				Hash = (string)o["hash"],
				Created = o["created"] != null && o["created"].Type == JTokenType.Date ? o["created"].Value<DateTime>() : DateTime.MinValue
			};
		}

		/// <summary>
		/// A non-empty argument with no space, tab or quote is returned unchanged; anything else is
		/// wrapped in quotes. A run of backslashes before a quote is doubled plus one, a run at the
		/// end is doubled, and other backslashes stay as they are. Tracing a\"b gives "a\\\"b", and
		/// an empty string gives "".
		/// </summary>
		internal static string _QuoteArgument(string arg)
		{
			if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
				return arg;
			StringBuilder builder = new StringBuilder("\"");
			int slashes = 0;
			foreach (var c in arg)
			{
				if (c == '\\')
				{
					++slashes;
					continue;
				}
				builder.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
				slashes = 0;
				builder.Append(c);
			}
			builder.Append('\\', slashes * 2);
			builder.Append('"');
			return builder.ToString();
		}

		private static String _StripMarkup(String message)
		{
			// The pattern is case-sensitive, so only tags made of lowercase letters, such as <b>
			// or </em>, are removed; tags with attributes or uppercase letters stay. A null
			// message gives an empty string.
			return Regex.Replace(message ?? String.Empty, "</?[a-z]+>", String.Empty).Trim();
		}

		public class LocalImage
		{
			public string Id { get; set; }

			public string Namespace { get; set; }

			public string Name { get; set; }

			public string Tag { get; set; }

			public string Hash { get; set; }

			public DateTime Created { get; set; }
		}

		public class CommandResult
		{
			public int ExitCode { get; set; }
			public JObject Result { get; set; }
			public string ErrorMessage { get; set; }

			/// <summary>
			/// Success depends only on the exit code, which _ParseOutput may already have replaced
			/// with the tool's reported code.
			/// </summary>
			public bool IsSuccess { get { return ExitCode == 0; } }
		}
	}
}
