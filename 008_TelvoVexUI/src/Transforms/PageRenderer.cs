namespace TelvoVex.UI.Transforms {
	using System;
	using System.ComponentModel;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using TelvoVex.CaptureSuccess.Controls;
	using Page = TelvoVex.CaptureSuccess.Controls.Page;
	using Wpf = System.Windows.Controls;

	/// <summary>
	/// Renders a transform page: its header, description and controls (labels, text boxes, file
	/// boxes with a browse button, radio buttons), and the page's validation error. What the user
	/// types or picks is written back to the page's controls.
	/// </summary>
	public class PageRenderer : UserControl, IRenderer {
		private Page _page;
		private readonly StackPanel _panel = new StackPanel { Margin = new Thickness(4) };
		private readonly TextBlock _error = new TextBlock { Foreground = System.Windows.Media.Brushes.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

		public event PropertyChangedEventHandler PropertyChanged;

		public PageRenderer() {
			MinWidth = 480;
			Content = _panel;
		}

		public Page Page {
			get { return _page; }
			set {
				_page = value;
				_panel.Children.Clear();
				_panel.Children.Add(new TextBlock { Text = value.Header, FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
				_panel.Children.Add(new TextBlock { Text = value.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) });
				foreach (var control in value.Children) {
					_panel.Children.Add(RenderControl(control));
				}
				_panel.Children.Add(_error);
				ShowValidationError();
				NotifyPropertyChanged(nameof(Page));
			}
		}

		/// <summary>
		/// Shows the page's validation error, or hides the line when there is none.
		/// </summary>
		public void ShowValidationError() {
			_error.Text = _page?.ValidationError;
			_error.Visibility = string.IsNullOrEmpty(_error.Text) ? Visibility.Collapsed : Visibility.Visible;
		}

		public virtual bool TryCancel() {
			return true;
		}

		public void NotifyPropertyChanged(string propName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
		}

		protected void AddElement(UIElement element) {
			_panel.Children.Insert(_panel.Children.Count - 1, element);
		}

		private static UIElement RenderControl(TelvoVex.CaptureSuccess.Controls.Control control) {
			switch (control) {
				case FileOpenTextBox file: {
					var box = new Wpf.TextBox { Text = file.Text };
					box.TextChanged += (s, e) => { file.Text = box.Text; file.OnPropertyChanged(); };
					var browse = new Button { Content = "Browse...", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
					browse.Click += (s, e) => {
						string path = Interop.FileDialogs.OpenFile(Window.GetWindow(browse), null, TelvoVex.UI.Resources.AllFilesFilter, box.Text);
						if (path != null) box.Text = path;
					};
					var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
					DockPanel.SetDock(browse, Dock.Right);
					row.Children.Add(browse);
					row.Children.Add(box);
					return row;
				}
				case TelvoVex.CaptureSuccess.Controls.TextBox text: {
					var box = new Wpf.TextBox { Text = text.Text, Margin = new Thickness(0, 2, 0, 2) };
					box.TextChanged += (s, e) => { text.Text = box.Text; text.OnPropertyChanged(); };
					return box;
				}
				case TelvoVex.CaptureSuccess.Controls.RadioButton radio: {
					var button = new Wpf.RadioButton { Content = radio.Text, IsChecked = radio.IsSelected, Margin = new Thickness(0, 2, 0, 2) };
					button.Checked += (s, e) => { radio.IsSelected = true; radio.OnPropertyChanged(); };
					button.Unchecked += (s, e) => { radio.IsSelected = false; radio.OnPropertyChanged(); };
					return button;
				}
				case TelvoVex.CaptureSuccess.Controls.Container container: {
					var panel = new StackPanel();
					foreach (var child in container.Children) panel.Children.Add(RenderControl(child));
					return panel;
				}
				default:
					return new TextBlock { Text = control.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
			}
		}
	}

	/// <summary>
	/// Renders a task page: starts its task if nobody has, shows a running bar, and tells the wizard
	/// (Completed) once the task has ended. Cancelling asks the task's token source to stop.
	/// </summary>
	public class TaskPageRenderer : PageRenderer {
		private readonly ProgressBar _bar = new ProgressBar { IsIndeterminate = true, Height = 16, Margin = new Thickness(0, 10, 0, 0) };

		public event Action<TaskPageRenderer> Completed;

		public TaskPageRenderer(TaskPage page) {
			Page = page;
			AddElement(_bar);
			Loaded += (s, e) => Start();
		}

		public TaskPage TaskPage => (TaskPage)Page;

		public override bool TryCancel() {
			if (TaskPage.Task.IsCompleted) return true;
			if (TaskPage.CancelSource == null) return false;
			TaskPage.CancelSource.Cancel();
			return true;
		}

		private void Start() {
			Task task = TaskPage.Task;
			if (task.Status == TaskStatus.Created) {
				task.Start();
			}
			task.ContinueWith(t => {
				_bar.IsIndeterminate = false;
				_bar.Value = _bar.Maximum;
				Completed?.Invoke(this);
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
	}

	/// <summary>
	/// Renders an error page: the message and the exception's text.
	/// </summary>
	public class ErrorPageRenderer : PageRenderer {
		public ErrorPageRenderer(ErrorPage page) {
			Page = page;
			AddElement(new Wpf.TextBox {
				Text = page.Exception, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 200,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0),
			});
		}
	}
}
