using System;
using System.Windows;
using System.Windows.Media;

namespace Braretro.Launcher.UI.Controls
{
    /// <summary>
    /// Draws a bitmap at its own pixel size, placed on whole device pixels so it is never blurred
    /// by scaling between pixels.
    /// </summary>
    public class SnappedBitmap : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            "Source", typeof(ImageSource), typeof(SnappedBitmap),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public SnappedBitmap()
        {
            // The snap depends on where the element lands, so draw again when the layout moves it.
            LayoutUpdated += (s, e) => InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return Source == null ? new Size() : new Size(Source.Width, Source.Height);
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (Source == null)
                return;
            var offset = new Point();
            var source = PresentationSource.FromVisual(this);
            if (source != null)
            {
                // Round this element's origin in device pixels and draw shifted by the difference.
                var toDevice = source.CompositionTarget.TransformToDevice;
                var origin = TransformToAncestor(source.RootVisual).Transform(new Point());
                var device = toDevice.Transform(origin);
                var fromDevice = source.CompositionTarget.TransformFromDevice;
                var snapped = fromDevice.Transform(new Point(Math.Round(device.X), Math.Round(device.Y)));
                offset = new Point(snapped.X - origin.X, snapped.Y - origin.Y);
            }
            dc.DrawImage(Source, new Rect(offset, new Size(Source.Width, Source.Height)));
        }
    }
}
