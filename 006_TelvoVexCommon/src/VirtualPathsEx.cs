/*
 * Resolves the locations of bundled tools and templates once per process in the static
 * constructor. When VirtualPaths.IsDebugEnvironment is false it uses an installed payload folder;
 * otherwise it uses a %ProjectRoot% tree. The scanner executable is chosen by host architecture,
 * and a registry-backed flag is read at the same time. The properties return these cached values,
 * except BuildAndRunXLayerPath, which is resolved again on every read.
 */
using System;
using System.IO;
using System.Reflection;
using Braretro.Common.Shared;
using Environment = System.Environment;
using System.Runtime.InteropServices;
using PelvaZa.Build;

namespace TelvoVex.Common
{
	public class VirtualPathsEx : VirtualPaths
	{
		/// <summary>
		/// Set only outside the debug environment, so PayloadDir returns null in debug runs.
		/// </summary>
		private static string _payloadDir;
		private static string _sDefaultSnapshotSettings;
		private static string _sShellEx64Path;
		private static string _snapshotScannerSourcePath;
		private static string _sSetupTemplatePath;
		private static bool   _fOfflineTempates;

		const ushort IMAGE_FILE_MACHINE_ARM64 = 0xaa64;

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool IsWow64Process2(IntPtr hProcess,
			out ushort processMachine, out ushort nativeMachine);

		/// <summary>
		/// Reports whether the machine's native architecture is ARM64, even when this process
		/// itself runs emulated as x64 or x86.
		/// </summary>
		static bool _IsArm64Host()
		{
			try
			{
				// IntPtr(-1) is the pseudo-handle for the current process; a failed call falls
				// through to false.
				if (IsWow64Process2(new IntPtr(-1), out ushort proc, out ushort native))
					return native == IMAGE_FILE_MACHINE_ARM64;
			}
			catch (EntryPointNotFoundException)
			{
				// OS too old for IsWow64Process2 - not ARM64 anyway.
			}
			return false;
		}

		/// <summary>
		/// On an ARM64 host whose base folder has arm64\SnapshotScanner.exe, that file is used.
		/// Otherwise any 64-bit OS, ARM64 included, gets x64\SnapshotScanner.exe, and a 32-bit OS
		/// gets x86.
		/// </summary>
		static string _SelectSnapshotScannerPath(string baseDir)
		{
			if (_IsArm64Host())
			{
				string armPath = Path.Combine(baseDir, "arm64", "SnapshotScanner.exe");
				if (File.Exists(armPath)) return armPath;
			}
			return Path.Combine(baseDir, Environment.Is64BitOperatingSystem ? "x64" : "x86", "SnapshotScanner.exe");
		}

		static VirtualPathsEx()
		{
			if (!VirtualPaths.IsDebugEnvironment)
			{
				// The directory is stripped twice, so payload is a sibling of the executable's
				// folder: C:\App\bin\Tool.exe gives C:\App\payload.
				_payloadDir = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)), "payload");
				_sDefaultSnapshotSettings = Path.Combine(_payloadDir, "SnapshotSettingsDefault.xml");
				_sSetupTemplatePath = Path.Combine(_payloadDir, @"SetupTemplate.msi");
				_sShellEx64Path = Path.Combine(_payloadDir, @"x64\ShellEx64.exe");
				_snapshotScannerSourcePath = _SelectSnapshotScannerPath(_payloadDir);
			}
			else
			{
				_sDefaultSnapshotSettings = Environment.ExpandEnvironmentVariables(@"%ProjectRoot%\Common\Snapshot\SnapshotSettingsDefault.xml");
				_sSetupTemplatePath = Environment.ExpandEnvironmentVariables(@"%ProjectRoot%\Common\Msi\SetupTemplate.msi");
				_sShellEx64Path = Environment.ExpandEnvironmentVariables(@"%ProjectRoot%\Build\Output\x64\ShellEx64.exe");
				_snapshotScannerSourcePath = _SelectSnapshotScannerPath(Environment.ExpandEnvironmentVariables(@"%ProjectRoot%\Build\Output"));
			}

			bool fOfflineTemplate;
			// When the registry lookup reports no value, the flag defaults to false.
			if (Util.GetBoolValueFromStartRegistry("Unapproved", out fOfflineTemplate))
			{
				_fOfflineTempates = fOfflineTemplate;
			}
			else
			{
				_fOfflineTempates = false;
			}
		}

		public static string PayloadDir
		{
			get { return _payloadDir; }
		}

		public static string DefaultSnapshotSettings
		{
			get { return _sDefaultSnapshotSettings; }
		}

		public static string ShellEx64Path
		{
			get { return _sShellEx64Path; }
		}

		public static string SnapshotScannerSourcePath
		{
			get { return _snapshotScannerSourcePath; }
		}

		public static string SetupTemplatePath
		{
			get { return _sSetupTemplatePath; }
		}

		public static bool OfflineTempates
		{
			get { return _fOfflineTempates; }
		}

		public const string ShellEx64 = "ShellEx64.exe";

		/// <summary>
		/// Outside debug, each read builds a new runtime-information object, and any exception
		/// there yields an empty string rather than a throw.
		/// </summary>
		public static string BuildAndRunXLayerPath
		{
			get
			{
				string strXVMPath;

				if (!VirtualPaths.IsDebugEnvironment)
				{
					try
					{
						VirtualizationRuntimeLib.RuntimeInformationClass rt = new VirtualizationRuntimeLib.RuntimeInformationClass();
						strXVMPath = rt.GetStringProperty(VirtualizationRuntimeLib.RuntimeStringProperty.XVM_Path);
					}
					catch (Exception)
					{
						strXVMPath = string.Empty;
					}
				}
				else
				{
					strXVMPath = Environment.ExpandEnvironmentVariables(@"%ProjectRoot%\Build\External\Vm\XVm-Braretro.exe");
				}

				return strXVMPath;
			}
		}
	}
}
