// Stand-in for MahApps.Metro's ProgressRing (outside library, not served here): a ring of dots that
// turns while the control is loaded.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MahApps.Metro.Controls
{
    public class ProgressRing : Control
    {
        readonly RotateTransform _turn = new RotateTransform();

        public ProgressRing()
        {
            MinWidth = MinHeight = 40;
            Foreground = Brushes.Gray;
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = _turn;
            Loaded += (s, e) => _turn.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.5)) { RepeatBehavior = RepeatBehavior.Forever });
            Unloaded += (s, e) => _turn.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double size = Math.Min(ActualWidth, ActualHeight);
            double dot = size / 10, radius = size / 2 - dot;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            for (int i = 0; i < 8; i++)
            {
                // Dots fade along the ring, so the turn reads as a direction.
                dc.PushOpacity((i + 1) / 8.0);
                double a = i * Math.PI / 4;
                dc.DrawEllipse(Foreground, null, new Point(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a)), dot, dot);
                dc.Pop();
            }
        }
    }
}
