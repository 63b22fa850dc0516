namespace TelvoVex.UI.Transforms {
	using System.Collections.Generic;
	using System.Windows;
	using TelvoVex.CaptureSuccess.Controls;
	using TelvoVex.Common;
	using TelvoVex.UI.Controls;

	/// <summary>
	/// Walks the user through the pages that capture transforms hand back. Each page is shown
	/// through its renderer; Next completes the page (its PageComplete handlers may refuse, with a
	/// validation error) and moves to the page's NextPage, else to the next queued page. A task
	/// page moves on by itself once its task has ended. The wizard ends after the last page.
	/// </summary>
	public class TransformWizard : WindowBase {
		private readonly Queue<Page> _pages;
		private PageRenderer _renderer;

		private TransformWizard(string title, Queue<Page> pages)
			: base(CommonSettings.ProductNameFlavored, title, false, false, false) {
			_pages = pages;
			SetActionButtonText("Next");
			ActionClick += (s, e) => {
				e.Handled = true;
				_Next();
			};
			CancelClick += (s, e) => {
				// A running task without a token source can't be stopped: the wizard waits for it.
				if (_renderer != null && !_renderer.TryCancel())
					e.Handled = true;
			};
		}

		/// <summary>
		/// Shows the pages modally over the owner; true when the user went through them all.
		/// </summary>
		public static bool ShowWizard(Window owner, string title, Queue<Page> pages) {
			var wizard = new TransformWizard(title, pages) { Owner = owner };
			if (!wizard._ShowPage(pages.Count > 0 ? pages.Dequeue() : null))
				return true;
			return wizard.ShowDialog() == true;
		}

		/// <summary>
		/// Shows a page; false when there is none left.
		/// </summary>
		private bool _ShowPage(Page page) {
			if (page == null)
				return false;
			if (page is TaskPage taskPage) {
				var renderer = new TaskPageRenderer(taskPage);
				renderer.Completed += r => { if (ReferenceEquals(_renderer, r)) _Next(); };
				_renderer = renderer;
				SetActionButtonEnabled(false);
			} else {
				_renderer = page is ErrorPage error ? new ErrorPageRenderer(error) : new PageRenderer { Page = page };
				SetActionButtonEnabled(true);
			}
			bool last = page.NextPage == null && _pages.Count == 0 && !(page is TaskPage);
			SetActionButtonText(last ? "Finish" : "Next");
			Child = _renderer;
			return true;
		}

		private void _Next() {
			Page page = _renderer.Page;
			var args = new PageCompleteEventArgs();
			page.ValidationError = null;
			page.OnPageComplete(args);
			if (args.Cancel) {
				_renderer.ShowValidationError();
				return;
			}
			// PageComplete handlers may set NextPage (e.g. to an error page), so it is read after them.
			if (!_ShowPage(page.NextPage ?? (_pages.Count > 0 ? _pages.Dequeue() : null))) {
				DialogResult = true;
			}
		}
	}
}
