using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.UI;
using TelvoVex.UI.Debugger;

namespace TelvoVex.Debugger
{
    /// <summary>
    /// Starts the debugger: sets up what the studio's App sets up for its windows (developer and
    /// studio settings, the rolling log, no inherited compatibility layer, the UI culture, WinForms
    /// styles, the saved skin), then
    /// runs DebugWindow, whose Closed handler ends the application.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            DevSettings.LoadDevSettings();
            StudioSettings.MainVersion.Init();

            using (var logger = new LogManager(LogManager.LogMode.Rolling, null, null, 10485760, null, 10))
            {
                LogManager.Set(logger);
                Braretro.Common.Logging.LogManager.Current.OnWriteTrace += _ClientTrace;
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "{0} v{1}", CommonSettings.DebuggerProductName, CommonSettings.TrueVersionStringWithBuild);

                // The editor and diff tool it starts don't inherit the compatibility layer.
                Environment.SetEnvironmentVariable("__COMPAT_LAYER", null, EnvironmentVariableTarget.Process);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(CommonSettings.Culture);

                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                var app = new Application();
                SkinManager.ActivateSavedSkin(app);
                app.Run(new DebugWindow());
            }
        }

        /// <summary>
        /// Traces of the common logger go into this log as the studio's do: "client: " and the
        /// trace without its own "text - level - 0xHEX: " header.
        /// </summary>
        private static void _ClientTrace(Braretro.Common.Logging.LogManager.TraceLevel level, string trace)
        {
            LogManager.Current.Trace((LogManager.TraceLevel)level, "client: {0}", s_clientTracePrefix.Replace(trace, "", 1));
        }

        private static readonly Regex s_clientTracePrefix = new Regex(@"^.*? - \w+\s*- 0x[0-9A-Fa-f]+: ");
    }
}
