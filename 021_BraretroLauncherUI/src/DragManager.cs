using System;
using System.Windows;
using System.Windows.Input;

namespace Braretro.Launcher.UI
{
	/// <remarks>
	/// Implements window dragging, where attaching UIElement's will cause the window to move when the
	/// mouse is pressed and then moved.  Eventing is also provided so we can add features like support
	/// for dropping the window on other app windows.
	/// </remarks>
	public class DragManager
	{
		public bool Enabled { get { return _enabled; } set { _enabled = value; } }
		public event EventHandler StartDrag;
		public event EventHandler Dragged;
		public event EventHandler Dropped;

		bool _enabled = true;
		bool _dragging = false;
		Window _win;
		Point _startPoint;

		public DragManager(Window window)
		{
			_win = window;

			// The window itself uses the bubbling event, so children that handle mouse down won't
			// start a drag.
			Register(_win, false);
		}

		public void Register(UIElement ui)
		{
			Register(ui, false);
		}

		/// <summary>
		/// This is the case when we have a child element that needs to get dragged.  Because the child will consume
		/// the mouse down event, we need to use preview when we're looking at the register event.
		/// </summary>
		public void Register(UIElement ui, bool needsPreviewEvent)
		{
			if (needsPreviewEvent)
				ui.PreviewMouseDown += new MouseButtonEventHandler(ui_MouseDown);
			else
				ui.MouseDown += new MouseButtonEventHandler(ui_MouseDown);
			ui.MouseMove += new MouseEventHandler(ui_MouseMove);
			ui.MouseUp += new MouseButtonEventHandler(ui_MouseUp);
		}

		void ui_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Dropped fires on every mouse up, even if no drag happened.
			_dragging = false;

			if (Dropped != null)
				Dropped(this, new EventArgs());
		}

		void ui_MouseMove(object sender, MouseEventArgs e)
		{
			if (_dragging)
			{
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					// This uses the same reference element as the start point on mouse down, so
					// the two points are comparable.
					Point curPoint = Mouse.GetPosition((Application.Current == null) ? (sender as IInputElement) : Application.Current.MainWindow);
					// The threshold is a squared distance, so the pointer must move more than 3
					// units; a move of (2,2) gives 8 and does not drag, while (3,1) gives 10 and
					// does.
					if (_SquaredDistance(_startPoint, curPoint) > 9)
					{
						if (StartDrag != null)
							StartDrag(this, new EventArgs());

						try
						{
							_win.DragMove(); // not supported unless the user pressed a button, so we wrap with try/catch
						}
						catch{}

						// The flag is cleared so later moves don't start another drag until the
						// next left press.
						_dragging = false;
						if (Dragged != null)
							Dragged(this, new EventArgs());
					}
				}
			}
		}

		public interface IConditionallyDraggable
		{
			bool CanDrag{ get; }
		}

		void ui_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (_enabled)
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					IConditionallyDraggable dv = sender as IConditionallyDraggable;
					// Elements that do not implement IConditionallyDraggable can always start a
					// drag.
					if (dv == null || dv.CanDrag)
					{
						_dragging = true;
						_startPoint = Mouse.GetPosition((Application.Current == null) ? (sender as IInputElement) : Application.Current.MainWindow);
					}
				}
			}
		}

		static private double _SquaredDistance(Point p1, Point p2)
		{
			Point temp = new Point(p2.X - p1.X, p2.Y - p1.Y);
			return (temp.X * temp.X + temp.Y * temp.Y);
		}
	}
}
