/*
 * Finds an executable by name and starts the service with it. FindLatestBin looks next to the
 * running program, then one folder up when that folder is named bin, and then scans both client
 * install roots for version-named subfolders that hold the file. It returns an empty string when
 * nothing matches, and StartService uses that to skip starting anything.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Braretro.Common.Logging;

namespace Braretro.Cmd
{

	public static class BraretroClient
	{


		public static string FindLatestBin(string fileName)
		{
			// Under Mono the process's file is mono's; the program's own file is the entry assembly (in a host
			// without one, such as a test runner, the application's base folder).
			string currentExeFile = Type.GetType("Mono.Runtime") != null ? (System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName)) : Process.GetCurrentProcess().MainModule.FileName;
			string path = Path.GetDirectoryName(currentExeFile);
			string exePath = Path.Combine(path, fileName);
			if (File.Exists(exePath))
				return exePath;
			// Only a folder named bin, in any case, sends the search one level up: a missing
			// ...\App\bin\x.exe falls back to ...\App\x.exe.
			if (Path.GetFileName(path).Equals("bin", StringComparison.OrdinalIgnoreCase)) 
			{
				//check parent directory too
				path = Path.GetDirectoryName(path); //get parent dir
				exePath = Path.Combine(path, fileName);
				if (File.Exists(exePath))
					return exePath;
			}

			//try to find the latest version installed
			Regex regexVer = new Regex(@"\d+\.\d+\.\d+\.\d+", RegexOptions.Compiled);
			string latestPath = string.Empty;
			// Both folder scans share this value and compare with a strict greater-than, so an
			// equal version found under ProgramFiles does not replace the one found under AppData.
			Version verLatest = new Version();
			_SetLatestVersionPathInFolder(regexVer, Paths.ClientInstallPathAppData, fileName, ref verLatest, ref latestPath);
			_SetLatestVersionPathInFolder(regexVer, Paths.ClientInstallPathProgramFiles, fileName, ref verLatest, ref latestPath);
			return latestPath;
		}


		static void _SetLatestVersionPathInFolder(Regex regexVer, string dir, string fileName, ref Version verLatest, ref string sLatestPath)
		{
			if (Directory.Exists(dir))
				foreach (string directory in Directory.GetDirectories(dir))
				{
					string filePath = Path.Combine(directory, fileName);
					if (File.Exists(filePath))
					{
						string sVer = Path.GetFileName(directory);
						if (regexVer.IsMatch(sVer))
						{
							try
							{
								Version ver = new Version(sVer);
								if (ver > verLatest)
								{
									verLatest = ver;
									sLatestPath = filePath;
								}
							}
							catch
							{
							}
						}
					}
				}
		}





		/// <summary>
		/// Returns false and leaves proc null when no binary is found or when Process.Start throws;
		/// the exception is only traced.
		/// </summary>
		public static bool StartService(out Process proc)
		{
			proc = null;
			string exePath = FindLatestBin("BraretroService.exe");
			bool b = false;
			if (!string.IsNullOrEmpty(exePath))
				try
				{
					proc = Process.Start(exePath);
					b = true;
				}
				catch (Exception e)
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Minimal, "Could not start service: {0}", e);
					b = false;
				}
			return b;
		}

	}
}
