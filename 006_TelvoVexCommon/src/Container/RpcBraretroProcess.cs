/*
 * Runs braretro with "--format=rpc", deserializes each non-empty standard output line into an
 * RpcOutput raised through DataReceived, and reports process end through Exited. It also provides
 * the executable search used by BraretroCli and ProcessWaitHandle, which lets a process's exit be
 * waited on together with other handles in WaitHandle.WaitAny. Kill and Dispose act only after
 * Start has created the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using Environment = System.Environment;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Braretro.Cmd.Output;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Container
{
	public class RpcBraretroProcess : IDisposable
	{
		private Process _proc;

		public event Action<RpcBraretroProcess, RpcOutput> DataReceived;
		public event Action<RpcBraretroProcess> Exited;

		/// <summary>
		/// The rpc format switch is appended to the raw argument string without quoting. With
		/// waitForExit the call blocks and returns whether the exit code was 0; otherwise it
		/// returns true as soon as the process has started.
		/// </summary>
		public bool Start(string args, Credential cred, bool waitForExit)
		{
			var startInfo = new ProcessStartInfo();
			startInfo.FileName = FindBraretroFile();
			startInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardInput = true;
			startInfo.CreateNoWindow = true;
			startInfo.EnvironmentVariables.Add("TURBOLAUNCHER", "studio");
			BraretroEnvironment.SetCredential(startInfo.EnvironmentVariables, cred);
			startInfo.Arguments = args + " " + "--format=rpc";

			_proc = new Process();
			_proc.StartInfo = startInfo;
			// Without this the Process class does not raise its Exited event, so the Exited
			// forwarding would never run.
			_proc.EnableRaisingEvents = true;
			_proc.OutputDataReceived += proc_OutputDataReceived;
			_proc.Exited += proc_Exited;
			_proc.Start();
			_proc.BeginOutputReadLine();
			if (waitForExit)
			{
				new ProcessWaitHandle(_proc).WaitOne();
				return (_proc.ExitCode == 0);
			}
			return true;
		}

		/// <summary>
		/// Errors are swallowed, which covers the process exiting between the HasExited check and
		/// the kill.
		/// </summary>
		public void Kill()
		{
			try
			{
				if (_proc != null && !_proc.HasExited)
					_proc.Kill();
			}
			catch { }
		}

		public void Dispose()
		{
			if (_proc != null)
				_proc.Dispose();
		}

		/// <summary>
		/// Search order: client install folders, then braretro or spoon "cmd" folders, then each
		/// PATH entry. The bare file name is returned last so that Start fails in the usual way
		/// when nothing is found.
		/// </summary>
		public static string FindBraretroFile()
		{
			// look for the client installation folders
			string programW6432 = Environment.GetEnvironmentVariable("PROGRAMW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			// PROGRAMW6432 names the native Program Files folder even in a 32-bit process; the
			// per-user install folder is checked second.
			foreach (string dir in new[] { Path.Combine(programW6432, "Braretro", "Client"), Path.Combine(localAppData, "Programs", "Braretro", "Client") })
			{
				string clientFile = Path.Combine(dir, "Bin", "braretro.exe");
				if (File.Exists(clientFile))
				{
					return clientFile;
				}
			}

			// look for braretro.exe installed
			foreach (
				var folder in 
				new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
			)
			{
				foreach (var subdir in new[] { "braretro", "spoon" })
				{
					string braretroDir = Path.Combine(Environment.GetFolderPath(folder), subdir, "cmd");
					string braretroFile = Path.Combine(braretroDir, "braretro.exe");
					if (File.Exists(braretroFile))
					{
						return braretroFile;
					}
				}
			}
			// Surrounding quotes and whitespace are trimmed from each PATH entry, and entries that
			// make Path.Combine throw ArgumentException are skipped.
			foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
			{
				try
				{
					var path = Path.Combine(dir.Trim().Trim('"'), "braretro.exe");
					if (File.Exists(path))
						return path;
				}
				catch (ArgumentException)
				{
					// ignore
				}
			}
			return "braretro.exe";
		}

		private void proc_Exited(object sender, EventArgs e)
		{
			if (Exited != null)
				Exited(this);
		}

		private void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			// Empty lines and lines that arrive while no handler is attached are dropped.
			if (DataReceived != null && !String.IsNullOrEmpty(e.Data))
			{
				RpcOutput output = JsonConvert.DeserializeObject<RpcOutput>(e.Data);
				DataReceived(this, output);
			}
		}

		/// <summary>
		/// Gives the process's exit an ordinary WaitHandle. On Windows it owns a duplicate of the
		/// process handle, so disposing this object closes the copy and not the handle owned by the
		/// Process object.
		/// </summary>
		internal class ProcessWaitHandle : WaitHandle
		{
			private const int DUPLICATE_SAME_ACCESS = 2;

			[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
			private static extern bool DuplicateHandle(
				HandleRef hSourceProcessHandle,
				IntPtr hSourceHandle,
				HandleRef hTargetProcess,
				out SafeWaitHandle targetHandle,
				int dwDesiredAccess,
				bool bInheritHandle,
				int dwOptions
				);

			internal ProcessWaitHandle(Process proc)
			{
				if (!Braretro.Common.Utility.Util.IsWindows)
				{
					// Without kernel32 (Mono elsewhere) a thread waits for the exit and sets an
					// event whose handle this one shares.
					var exited = new ManualResetEvent(false);
					new Thread(() => { try { proc.WaitForExit(); } catch (Exception) { } exited.Set(); }) { IsBackground = true }.Start();
					this.SafeWaitHandle = exited.SafeWaitHandle;
					return;
				}
				SafeWaitHandle procHandleCopy = null;
				IntPtr cur = Process.GetCurrentProcess().Handle;
				// DUPLICATE_SAME_ACCESS copies the source handle's access rights, so the
				// desired-access argument of 0 is ignored.
				if (!DuplicateHandle(new HandleRef(this, cur), proc.Handle, new HandleRef(this, cur), out procHandleCopy, 0, false, DUPLICATE_SAME_ACCESS))
				{
					// A failed duplication throws instead of leaving the handle unset.
					Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
				}
				this.SafeWaitHandle = procHandleCopy;
			}
		}
	}
}
