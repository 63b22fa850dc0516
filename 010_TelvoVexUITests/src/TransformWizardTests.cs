using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using PelvaZa.Config;
using TelvoVex.CaptureSuccess.Controls;
using TelvoVex.CaptureSuccess.Transforms;
using TelvoVex.Common;
using TelvoVex.UI.Transforms;
using System.Windows;

namespace TelvoVex.UI.Tests
{
	[TestClass]
	public class TransformWizardTests
	{
		/// <summary>
		/// Held statically so one Application object serves the whole assembly run; WPF allows only
		/// one Application per AppDomain.
		/// </summary>
		static System.Windows.Application _app;

		[AssemblyInitialize]
		public static void AssemblyInitialize(TestContext testContext)
		{
			// create a wpf application for testing
			_app = new System.Windows.Application();
			DevSettings.LoadDevSettings();
			StudioSettings.MainVersion.Init();
			SkinManager.ActivateSavedSkin(_app);

			// include our window style for consistency
			ResourceDictionary windowStyle = new ResourceDictionary { Source = new Uri("/TelvoVex.UI;component/Styles/Window.xaml", UriKind.RelativeOrAbsolute) };
			_app.Resources.MergedDictionaries.Add(windowStyle);

			// create a main window class for testing
			Application.Current.MainWindow = new System.Windows.Window
			{
				Title = "Capture Wizard Unit Test Main Window",
				Height = 200,
				Width = 400,
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
			};
			Application.Current.MainWindow.Show();
		}

		[TestMethod]
		public void WizardMultiPageTest()
		{
			using (Configuration config = new Configuration())
			{
				// make sure we have a startup file setup with Word
				config.StartupFiles.Add(new StartupFile(config, @"c:\program files\microsoft office\root\office16\winword.exe", null, null, true, TargetArchitecture.AnyCpu));

				// create the transform
				ExampleO365Transform transform = new ExampleO365Transform();
				Assert.IsTrue(transform.IsNeededForConfig(config), "why is this transform not applicable?");

				Page page;
				transform.DoTransform(config, out page);

				Assert.IsNotNull(page, "why did we not get ux for the transform?");

				// mock it up with a page
				TransformWizard.ShowWizard(Application.Current.MainWindow, "Test Wizard O365 Import", new Queue<Page>(new Page[] { page }));
			}
		}

		[TestMethod]
		public void WizardSinglePageTest()
		{
			using (Configuration config = new Configuration())
			{
				// make sure we have a startup file setup with Word
				config.StartupFiles.Add(new StartupFile(config, @"c:\program files\microsoft office\office12\winword.exe", null, null, true, TargetArchitecture.AnyCpu));

				// create the transform
				OfficeIsolationTransform transform = new OfficeIsolationTransform();
				Assert.IsTrue(transform.IsNeededForConfig(config), "why is this transform not applicable?");

				Page page;
				transform.DoTransform(config, out page);

				Assert.IsNotNull(page, "why did we not get ux for the transform?");

				// mock it up with a page
				TransformWizard.ShowWizard(Application.Current.MainWindow, "Test Wizard Office Isolation", new Queue<Page>(new Page[] { page }));
			}
		}
	}

	public class ExampleO365Transform : ITransform
	{
		/// <summary>
		/// Matched case-insensitively against the full path, so the lower-case "...\microsoft
		/// office\root\office16\winword.exe" still matches.
		/// </summary>
		private static Regex _regexO365Root = new Regex(@"\\Microsoft Office\\root\\Office16\\", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private Configuration _config;
		private FileOpenTextBox _mediaLocation;

		/// <summary>
		/// Returns true at the first startup file under the Office 365 root; an empty startup list
		/// gives false.
		/// </summary>
		public bool IsNeededForConfig(Configuration config)
		{
			foreach (StartupFile file in config.StartupFiles)
			{
				if (_regexO365Root.IsMatch(file.FullPath) == true)
				{
					return true;
				}
			}

			return false;
		}

		public void DoTransform(Configuration config, out Page page)
		{
			_config = config;

			// Pages:  Select installation media with validation -> Async import page with Cancel -> Import success / Error page

			// dialog page for gathering input stuff
			Page currentPage = new Page("Microsoft Office 365 Capture", "This capture contains Microsoft Office 365 and will require the Microsoft Office media to complete the capture.");

			// create our input controls
			currentPage.Children.Add(new Label("What is the path to the installation media?"));
			currentPage.Children.Add(_mediaLocation = new FileOpenTextBox());

			// add validation to the page
			currentPage.PageComplete += _MediaPage_PageComplete;

			// create the task to do the import
			CancellationTokenSource cancelSource = new CancellationTokenSource();
			// Created unstarted. Because the token is also passed to the constructor, cancelling
			// before the task starts leaves it Canceled without running _ImportMedia.
			Task task = new Task(() => _ImportMedia(cancelSource.Token), cancelSource.Token);

			// create the task page to show progress
			TaskPage taskPage = new TaskPage("Importing Microsoft Office 365 Installation Media",
					"The capture must be modified with files and registry keys from the Microsoft Office 365 package.  This will take a few minutes.",
					task, cancelSource);

			// Swaps NextPage only when the task faulted. A successful or cancelled task keeps
			// completePage, because IsFaulted is false for a Canceled task.
			taskPage.PageComplete += _ImportPage_PageComplete;
			currentPage.NextPage = taskPage;

			// final page is complete but can seed the next page if we failed for some reason
			Page completePage = new Page("Microsoft Office 365 Import Complete", "The imported media has been added to a new layer in the xappl.");
			taskPage.NextPage = completePage;

			// return the first page only
			page = currentPage;
		}

		private void _MediaPage_PageComplete(Page page, PageCompleteEventArgs args)
		{
			// need to make sure they selected an existing media location
			if (string.IsNullOrEmpty(_mediaLocation.Text) || !System.IO.File.Exists(_mediaLocation.Text))
			{
				// cancel navigation
				args.Cancel = true;
				// With navigation cancelled, the wizard keeps the user on this page, and this
				// message gives the reason.
				page.ValidationError = "The media location must be specified";
			}
		}

		private void _ImportPage_PageComplete(Page page, PageCompleteEventArgs args)
		{
			// base on exceptions for the task load error page if needed
			Task task = ((TaskPage)page).Task;

			if (task.IsFaulted == true)
			{
				// Flatten collapses nested AggregateExceptions. InnerException is the first of
				// them, and its ToString adds the stack trace to the error details.
				page.NextPage = new ErrorPage("Microsoft Office 365 Import Failed", "An error occurred when importing media.", task.Exception.Flatten().InnerException.ToString());
			}
		}

		private void _ImportMedia(CancellationToken cancelToken)
		{
			// Simulates about five seconds of work. The token is checked only after the sleep, so
			// a cancel takes effect once the delay ends.
			System.Threading.Thread.Sleep(5000);
			cancelToken.ThrowIfCancellationRequested();

			// Always throws, so a run that is not cancelled ends on the error page.
			throw new Exception("testing task exceptions");
		}
	}
}
