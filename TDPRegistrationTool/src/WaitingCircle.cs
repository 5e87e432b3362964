/*
 * The spinner shown in the Waiting window: a three-quarter ring drawn in CircleColor, turned
 * endlessly by a RotateTransform animation while the control is on screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace TDPRegistrationTool
{
    public class WaitingCircle : UserControl
    {
        private const double Size = 48, Thickness = 6;
        private readonly Path _arc = new Path { StrokeThickness = Thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };

        public WaitingCircle()
        {
            Width = Height = Size;
            Margin = new Thickness(10);
            const double r = (Size - Thickness) / 2, c = Size / 2;
            // 12 時の位置から時計回りに 270 度の弧
            _arc.Data = Geometry.Parse(FormattableString.Invariant($"M {c},{c - r} A {r},{r} 0 1 1 {c - r},{c}"));
            var rotate = new RotateTransform(0, c, c);
            _arc.RenderTransform = rotate;
            Content = _arc;
            CircleColor = Colors.SteelBlue;
            rotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        /// <summary>円の色</summary>
        public Color CircleColor
        {
            get => ((SolidColorBrush) _arc.Stroke).Color;
            set => _arc.Stroke = new SolidColorBrush(value);
        }
    }
}
