// Stand-in for FontAwesome.WPF (not served): ImageAwesome drawn as a plain spinner, an open ring
// that turns while Spin is true.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    /// <summary>
    /// The icons the UI shows.
    /// </summary>
    public enum FontAwesomeIcon
    {
        /// <summary>
        /// Spinner is the only icon and Icon is never read, so every ImageAwesome draws the same
        /// gray ring; FontAwesome.WPF's enum lists its whole icon set, and its ImageAwesome renders
        /// the glyph that Icon selects.
        /// </summary>
        Spinner
    }

    public class ImageAwesome : Viewbox
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome), new PropertyMetadata(FontAwesomeIcon.Spinner));

        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(
            nameof(Spin), typeof(bool), typeof(ImageAwesome), new PropertyMetadata(false, (d, e) => ((ImageAwesome)d).UpdateSpin()));

        private readonly RotateTransform _rotation = new RotateTransform();

        public ImageAwesome()
        {
            // A three-quarter ring in a 48x48 box, turning about its centre.
            Child = new Path
            {
                Data = Geometry.Parse("M 24,4 A 20,20 0 1 1 4,24"),
                Stroke = Brushes.Gray,
                StrokeThickness = 5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 48,
                Height = 48,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _rotation
            };
        }

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool Spin
        {
            get => (bool)GetValue(SpinProperty);
            set => SetValue(SpinProperty, value);
        }

        private void UpdateSpin()
        {
            DoubleAnimation turn = Spin ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null;
            _rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
        }
    }
}
