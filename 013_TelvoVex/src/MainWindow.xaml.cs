using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelvaZa.Config;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Plugins;
using TelvoVex.UI;
using TelvoVex.UI.Controls;
using TelvoVex.UI.EditorPanel;
using TelvoVex.UI.EditorPanel.Desktop;
using TelvoVex.UI.EditorPanel.Network;
using TelvoVex.UI.EditorPanel.Settings;
using TelvoVex.UI.Interop;
using TelvoVex.UI.Snapshot;
using TelvoVex.UI.Wizard;
using TelvoVex.UI.Wizard.Import;
using TelvoVex.UI.Wizard.PublishToLocalRepository;
using TelvoVex.UI.Wizard.PushToHub;

namespace TelvoVex
{
	/// <summary>
	/// The studio's main window: the configuration being edited, 008's editor panels and the loaded
	/// editor plugins as tabs, and one command for each job that only the main window starts.
	/// </summary>
	public partial class MainWindow : Window, IConfigApp
	{
		readonly List<Action> _refreshers = new List<Action>();
		readonly List<Action> _resetters = new List<Action>();
		Common.Snapshot.Snapshot _snapBefore;

		public MainWindow()
		{
			InitializeComponent();
			Config = new Configuration();

			var output = new OutputSettingsControl(this);
			_AddPanel("Output", output, output.RefreshSettings);
			var layers = new LayersPanelControl(this);
			_AddPanel("Layers", layers, layers.RefreshSettings);
			var filesystem = new FilesystemPanelControl(this);
			_AddPanel("Filesystem", filesystem, filesystem.RefreshSelectedItem, filesystem.Regenerate);
			var settings = new SettingsPanelControl(this);
			_AddPanel("Settings", settings, settings.RefreshSettings, settings.Reset);
			var network = new NetworkPanelControl(this);
			_AddPanel("Network", network, network.RefreshSettings, network.Reset);
			var desktop = new DesktopPanelControl(this);
			_AddPanel("Desktop", desktop, desktop.RefreshSettings);
			var security = new SecurityPanelControl(this);
			_AddPanel("Security", security, security.RefreshSettings);
			var licensing = new LicensingPanelControl(this);
			_AddPanel("Licensing", licensing, licensing.RefreshSettings);
			foreach (var plugin in Plugins.All.OfType<IEditorPlugin>())
			{
				plugin.Init(this);
				var header = new StackPanel { Orientation = Orientation.Horizontal };
				header.Children.Add(new Image { Source = plugin.ButtonImage, Height = 16 });
				header.Children.Add(new TextBlock { Text = plugin.ButtonText });
				_AddPanel(header, plugin.UserControl, plugin.RefreshGui, plugin.Reset);
			}

			Reset();
			// Asked once the window is shown, so the dialog has an owner.
			ContentRendered += (s, e) =>
			{
				if (FeatureFlags.ShouldPromptForLicense())
					LicenseDialog.Show(this, this);
			};
		}

		public Configuration Config { get; set; }

		public Layer ActiveLayer => Config.Layers.ActiveLayer;

		/// <summary>
		/// This window as the owner of the WinForms dialogs.
		/// </summary>
		public WindowOrForm NativeWindow => new WindowOrForm(WindowUtil.GetWin32Window(this));

		public void RefreshTitle() =>
			Title = (string.IsNullOrEmpty(Config.Filename) ? "Untitled" : Config.Filename)
				+ UI.Resources.DialogTitleSeparator + CommonSettings.ProductNameFlavored;

		public void RefreshGuiState()
		{
			foreach (var refresh in _refreshers)
				refresh();
			RefreshTitle();
		}

		/// <summary>
		/// Reloads every panel from the configuration, after it was replaced or changed as a whole.
		/// </summary>
		public void Reset()
		{
			foreach (var reset in _resetters)
				reset();
			RefreshGuiState();
		}

		/// <summary>
		/// Draws the process's windows in software (no hardware acceleration).
		/// </summary>
		public static void SetSoftwareRendering() =>
			RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

		/// <summary>
		/// Shows the branding's splash image (Branding/Splash.png) for the given time; without the
		/// image, nothing is shown.
		/// </summary>
		public static void ShowSplash(int milliseconds, Window owner)
		{
			var path = StudioSettings.BrandingImages.GetImagePath("Splash");
			if (!LongFile.FileExists(path))
				return;
			var splash = new Window
			{
				Owner = owner,
				WindowStyle = WindowStyle.None,
				ResizeMode = ResizeMode.NoResize,
				SizeToContent = SizeToContent.WidthAndHeight,
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				ShowInTaskbar = false,
				Topmost = true,
				Content = new Image { Source = new BitmapImage(new Uri(path)), Stretch = Stretch.None },
			};
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
			timer.Tick += (s, e) => { timer.Stop(); splash.Close(); };
			splash.Show();
			timer.Start();
		}

		void _AddPanel(object header, UserControl panel, Action refresh, Action reset = null)
		{
			panels.Items.Add(new TabItem { Header = header, Content = panel });
			_refreshers.Add(refresh);
			if (reset != null)
				_resetters.Add(reset);
		}

		/// <summary>
		/// Makes the given configuration the one edited, and the panels show it.
		/// </summary>
		void _SetConfig(Configuration config)
		{
			var old = Config;
			Config = config;
			if (!ReferenceEquals(old, config))
				old.Dispose();
			Reset();
		}

		/// <summary>
		/// Runs a command; what it throws is shown to the user.
		/// </summary>
		void _Do(Action command)
		{
			try
			{
				command();
			}
			catch (Exception ex)
			{
				Controls.ErrorWindow.ShowPrefix(this, UI.Messages.FormMainErrorPrefix, ex);
			}
		}

		void New_Click(object sender, RoutedEventArgs e) => _SetConfig(new Configuration());

		void Open_Click(object sender, RoutedEventArgs e) => _Do(() =>
		{
			var path = FileDialogs.OpenFile.Invoke(this, null,
				UI.Resources.XapplFilter + "|" + UI.Resources.AllFilesFilter, Config.Filename);
			if (string.IsNullOrEmpty(path))
				return;
			var config = new Configuration();
			config.Load(path);
			_SetConfig(config);
		});

		void Save_Click(object sender, RoutedEventArgs e) =>
			_Do(() => { if (BuildUI.SaveConfig(this, Config, false)) RefreshTitle(); });

		void SaveAs_Click(object sender, RoutedEventArgs e) =>
			_Do(() => { if (BuildUI.SaveConfig(this, Config, true)) RefreshTitle(); });

		void Import_Click(object sender, RoutedEventArgs e)
		{
			using (var form = new WizardForm("ImportWizard"))
			using (var wizard = new ImportWizard(form))
			{
				form.Wizard = wizard;
				// The wizard imports into a configuration of its own, which is edited here once
				// the import succeeded.
				if (form.ShowDialog(NativeWindow.OwnerWin32Window) == System.Windows.Forms.DialogResult.OK
					&& form.CurrentPage is StepFinalSuccess)
					_SetConfig(wizard.App.Config);
			}
		}

		void CaptureBefore_Click(object sender, RoutedEventArgs e)
		{
			_snapBefore = SnapshotControl.CreateBeforeSnapshot(NativeWindow.OwnerWin32Window);
			captureAfter.IsEnabled = _snapBefore != null;
		}

		void CaptureAfter_Click(object sender, RoutedEventArgs e)
		{
			// The changes since the before capture go into the configuration edited here.
			if (SnapshotControl.TakeAfterSnapshot(NativeWindow.OwnerWin32Window, _snapBefore, this))
				Reset();
		}

		void Build_Click(object sender, RoutedEventArgs e) =>
			_Do(() => BuildUI.BuildVirtualMachine(this, this, false, true, UI.Messages.BuildErrorPrefix));

		void Run_Click(object sender, RoutedEventArgs e) => _Do(() => BuildUI.Run(this, this));

		void PushToHub_Click(object sender, RoutedEventArgs e)
		{
			using (var form = new WizardForm("PushToHubWizard"))
			using (var wizard = new PushToHubWizard(form, this))
			{
				form.Wizard = wizard;
				form.ShowDialog(NativeWindow.OwnerWin32Window);
			}
		}

		void PublishLocally_Click(object sender, RoutedEventArgs e) =>
			PublishToLocalRepositoryWizard.RunPublishProcess(NativeWindow.OwnerWin32Window, this);

		void SignIn_Click(object sender, RoutedEventArgs e)
		{
			var window = new TelvoVex.UI.Login.SignInWindow(LicenseManager.GetAccountServer()?.AbsoluteUri) { Owner = this };
			if (window.ShowDialog() == true && window.Credential != null)
			{
				LoginManager.Remember(new StudioCredential(window.Credential));
				RefreshGuiState();
			}
		}

		void Licence_Click(object sender, RoutedEventArgs e) => LicenseDialog.Show(this, this);
	}
}
