/*
 * Starts and stops the desktop application: startup loads settings, installs a rolling log as the
 * current logger, forwards the client library's traces into it, sets the UI culture, branding and
 * skin, and shows the splash window. Exit disposes that logger.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.UI;

using Application = System.Windows.Application;

namespace TelvoVex
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		
		LogManager _logger;

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			DevSettings.LoadDevSettings();
			
			TelvoVex.Common.StudioSettings.MainVersion.Init();

			_logger = new LogManager(LogManager.LogMode.Rolling, null, null, 10485760, null, 10);
			// The logger must be set as current before the trace handler and the first Trace call
			// below, which both write through LogManager.Current.
			LogManager.Set(_logger);
			Braretro.Common.Logging.LogManager.Current.OnWriteTrace += new Braretro.Common.Logging.LogManager.TraceHandler(_ClientTrace);
			LogManager.Current.Trace(LogManager.TraceLevel.Info,
				"{0} v{1}", AppSettings.ProductName, CommonSettings.TrueVersionStringWithBuild);

			StudioCredential.GetBraretroNetTopology();

			TelvoVex.MainWindow.SetSoftwareRendering();

			System.Environment.SetEnvironmentVariable("__COMPAT_LAYER", null, System.EnvironmentVariableTarget.Process);

			// This thread's CurrentUICulture is used to select the resource file to use
			Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(CommonSettings.Culture);

			Braretro.Client.Controls.Branding.SetDefaults( AppSettings.ProductName, AppSettings.ProductName,
				"Example Vendor Inc.", string.Empty, null, null );

			// Web logging runs only when phone-home is enabled and the licence is not DRM-free.
			if( CommonSettings.PhoneHome && !LicenseManager.DrmFree )
			{
				WebLogging.RunLog();
			}

			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

			// Activate skin
			SkinManager.ActivateSavedSkin( this );

			TelvoVex.MainWindow.ShowSplash(4000, null);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);
			// _logger is assigned only in OnStartup.
			_logger.Dispose();
		}

		private static void _ClientTrace(Braretro.Common.Logging.LogManager.TraceLevel level, string trace)
		{
			// The cast carries the client library's level across by numeric value.
			LogManager.Current.Trace
				((LogManager.TraceLevel)level, "client: {0}", s_clientTracePrefix.Replace(trace, "", 1));
		}

		/// <summary>
		/// Strips a leading header ending in " - word - 0xHEX: ", so "t - Net - 0x1F: ok" becomes
		/// "ok"; traces without it pass through unchanged.
		/// </summary>
		private static readonly Regex s_clientTracePrefix = new Regex( @"^.*? - \w+\s*- 0x[0-9A-Fa-f]+: " );
	}
}
