/*
 * Draws a track with an accent fill and a shadowed circular thumb, holding a value clamped to
 * 0..1. The thumb is placed by a left margin, and the fill extends to the thumb's centre. Pressing
 * the mouse captures it, so dragging beyond the control keeps updating. Each press and captured
 * move maps the pointer X to a value through Jump, which notifies handlers. SetValue alone updates
 * the visuals without notifying.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

using System.Windows.Shapes;
using System.Windows.Input;

namespace App.NativeInterop {
    // Pointer-friendly slider: full-width track, circular thumb, click anywhere to jump.
    internal sealed class ValueSlider : Grid {
        private const double Thumb = 16;
        private readonly Border fill;
        private readonly Ellipse thumb;
        /// <summary>
        /// Position math uses this constructor width rather than the rendered width, so the control
        /// must be shown at exactly this width.
        /// </summary>
        private readonly double trackWidth;
        private double current;
        private Action<double> Changed;
        public ValueSlider(double width, double initial, ThemePalette palette) {
            trackWidth = width;
            Width = width;
            Height = 22;
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            HorizontalAlignment = HorizontalAlignment.Left;
            Children.Add(new Border{Height = 4, CornerRadius = new CornerRadius(2), Background = palette.Soft, VerticalAlignment = VerticalAlignment.Center});
            fill = new Border{Height = 4, CornerRadius = new CornerRadius(2), Background = palette.Accent, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left};
            thumb = new Ellipse{Width = Thumb, Height = Thumb, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect{Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.3}};
            Children.Add(fill); Children.Add(thumb);
            SetValue(initial);
            // Marking the press handled keeps it from bubbling to ancestors.
            MouseLeftButtonDown += (sender, e) => { CaptureMouse(); Jump(e.GetPosition(this).X); e.Handled = true; };
            MouseMove += (sender, e) => { if (IsMouseCaptured) Jump(e.GetPosition(this).X); };
            // Releasing ends the drag because MouseMove only acts while the mouse is captured.
            MouseLeftButtonUp += (sender, e) => ReleaseMouseCapture();
        }
        public double GetValue() { return current; }
        public void SetValue(double value) {
            current = Math.Max(0, Math.Min(1, value));
            // The thumb travels over the width minus its own diameter. For width 200 and value
            // 0.5, x = 0.5 × 184 = 92, and the fill is 100 wide, ending at the thumb centre.
            double x = current * (trackWidth - Thumb);
            thumb.Margin = new Thickness(x, 0, 0, 0);
            fill.Width = x + Thumb / 2;
        }
        /// <summary>
        /// This inverts SetValue so the thumb centres under the pointer. At x = 100 on a 200-wide
        /// track, (100 − 8) / 184 = 0.5. Points within 8 pixels of either end clamp to 0 or 1.
        /// Handlers fire on every call, even if the value is unchanged.
        /// </summary>
        private void Jump(double x) { SetValue((x - Thumb / 2) / (trackWidth - Thumb)); if (Changed != null) Changed(current); }
        public void AddValueChangedHandler(Action<double> handler) { Changed = (Action<double>)Delegate.Combine(Changed, handler); }
        public void RemoveValueChangedHandler(Action<double> handler) { Changed = (Action<double>)Delegate.Remove(Changed, handler); }
    }
}
