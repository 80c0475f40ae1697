/*
 * Shows a borderless, topmost toast near the mouse that never takes focus. It holds a file icon, a
 * title, a thin progress bar and a line of detail text. A caller builds it and calls ShowLoading,
 * then feeds SetProgress and SetRightText. It finishes with ShowSuccess or ShowError, each of
 * which pops a badge, fades the window out after a delay and closes it. On Loaded the window
 * captures and blurs the screen behind itself, clips that image to the card's rounded shape and
 * fades in. Clicking the card opens the successful output in Explorer; RenderToBitmap draws the
 * same layout offscreen at double resolution.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace App.NativeInterop {
    sealed class ToastWindow : Window {
        /// <summary>
        /// The window is CardW + 2·Pad = 376 wide, and Pad leaves room around the card for the drop
        /// shadow. TextW follows from the card: 320 − 28 horizontal padding − 2 border − 39 icon −
        /// 12 icon margin = 239.
        /// </summary>
        const double CardW = 320, Pad = 28, IconW = 39, IconH = 48, TextW = 239;
        const double ShimmerW = 90;
        /// <summary>
        /// Margin of extra screen captured around the window on every side, so the blur near the
        /// edges has real pixels to sample.
        /// </summary>
        const double BP = 60;
        readonly ThemePalette theme;
        readonly Border card;
        readonly Border fill;
        readonly Border badge;
        readonly TextBlock title, detail, right, badgeMark;
        readonly Image blur;
        readonly Grid root;
        /// <summary>
        /// Stays null until ShowSuccess, so clicking a loading or failed toast only closes it.
        /// </summary>
        string resultPath;
        Border shimmer;
        TranslateTransform shimmerMove;
        DispatcherTimer shimmerDelay;
        /// <summary>
        /// Tracks whether the shimmer is running, so SetShimmer can ignore repeated requests for
        /// the same state.
        /// </summary>
        bool shimmering;

        public ToastWindow(int mouseX, int mouseY, string icon, Brush brush) {
            theme = ThemePalette.CurrentTheme();
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            SizeToContent = SizeToContent.Height;
            Width = CardW + Pad * 2;
            WindowStartupLocation = WindowStartupLocation.Manual;
            FontFamily = ThemePalette.Font;
            // The badge is added to the same Grid after the icon, so it draws on top of it.
            Viewbox iconBox = new Viewbox { Width = IconW, Height = IconH, Child = FileIconFactory.CreateFileIcon(icon, brush, theme) };
            badgeMark = WidgetFactory.CreateIconText("", 9, Brushes.White); badgeMark.FontWeight = FontWeights.SemiBold;
            // The negative right and bottom margins push the badge past the icon's bottom-right
            // corner. It stays collapsed until ShowBadge.
            badge = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Child = badgeMark, Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -6, -4),
                BorderBrush = theme.Surface, BorderThickness = new Thickness(0) };
            Grid iconSlot = new Grid { Width = IconW, Height = IconH, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            iconSlot.Children.Add(iconBox);
            iconSlot.Children.Add(badge);
            title = new BaselineTextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = theme.Text, TextTrimming = TextTrimming.CharacterEllipsis };
            // Starts at zero width and grows to at most TextW through SetProgress.
            fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = theme.Accent, Width = 0, HorizontalAlignment = HorizontalAlignment.Left };
            Border trough = new Border { Height = 4, Width = TextW, CornerRadius = new CornerRadius(2), Background = theme.Soft, Margin = new Thickness(0, 9, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true };

            LinearGradientBrush band = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // theme.Accent must be a SolidColorBrush here, or this cast throws.
            Color c = ((SolidColorBrush)theme.Accent).Color;
            // The band is transparent at both ends and alpha 210 in the middle, so it reads as a
            // soft highlight sliding along the trough.
            band.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 0));
            band.GradientStops.Add(new GradientStop(Color.FromArgb(210, c.R, c.G, c.B), .5));
            band.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
            // Starts one band-width left of the trough, fully out of view.
            shimmerMove = new TranslateTransform(-ShimmerW, 0);
            shimmer = new Border { Height = 4, Width = ShimmerW, Background = band, HorizontalAlignment = HorizontalAlignment.Left, RenderTransform = shimmerMove, Opacity = 0 };
            // The shimmer is added before the fill, so real progress is drawn over it.
            Grid host = new Grid(); host.Children.Add(shimmer); host.Children.Add(fill);
            trough.Child = host;
            // Rounds the trough's ends and hides the band while it slides in from −90 and out past
            // 239.
            trough.Clip = new RectangleGeometry(new Rect(0, 0, TextW, 4), 2, 2);

            // The shimmer only appears if progress has not passed 2% within 450 ms of ShowLoading,
            // since SetProgress stops this timer.
            shimmerDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            shimmerDelay.Tick += delegate {
                shimmerDelay.Stop();
                SetShimmer(true);
            };

            detail = new BaselineTextBlock { FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = theme.Muted, TextTrimming = TextTrimming.CharacterEllipsis };
            right = new BaselineTextBlock { FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = theme.Muted, Margin = new Thickness(10, 0, 0, 0) };
            DockPanel meta = new DockPanel { Margin = new Thickness(0, 7, 0, 0), Width = TextW, HorizontalAlignment = HorizontalAlignment.Left };
            DockPanel.SetDock(right, Dock.Right);
            meta.Children.Add(right);
            meta.Children.Add(detail);

            StackPanel textStack = new StackPanel { Width = TextW, VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(title);
            textStack.Children.Add(trough);
            textStack.Children.Add(meta);

            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(iconSlot);
            row.Children.Add(textStack);

            card = new Border {
                Width = CardW, CornerRadius = new CornerRadius(20),
                Background = theme.Glass, BorderBrush = theme.Stroke, BorderThickness = new Thickness(1),
                Padding = new Thickness(13, 13, 15, 13), Margin = new Thickness(Pad), Child = row,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top,
                Effect = new DropShadowEffect { Color = theme.Shadow, BlurRadius = Pad, ShadowDepth = 8, Direction = 270, Opacity = theme.ShadowOpacity }
            };

            blur = new Image { Stretch = Stretch.Fill };
            Canvas plate = new Canvas(); plate.Children.Add(blur);
            root = new Grid();
            root.Children.Add(plate);
            root.Children.Add(card);
            Content = root;
            card.MouseLeftButtonUp += delegate { OpenResult(); };

            // One scale factor, taken from the desktop device context, converts all device-pixel
            // values below, for every monitor.
            System.Drawing.Graphics probe = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            double dpi; try { dpi = probe.DpiX / 96.0; } finally { probe.Dispose(); }
            // every WPF coordinate is in 96-dpi-per-unit logical pixels — unlike WinForms — so device-pixel work (WorkingArea) divides back down
            System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(mouseX, mouseY)).WorkingArea;
            // Centers the window on the cursor, clamped inside the working area. Example at scale
            // 1 with mouseX 1000: 1000 − 188 = 812, kept between area.Left and area.Right − 376.
            Left = Math.Max(area.Left / dpi, Math.Min(area.Right / dpi - Width, mouseX / dpi - Width / 2));
            // Puts the card's top a little above the cursor. The bottom clamp assumes a height of
            // 150 before the real height is known.
            Top = Math.Max(area.Top / dpi, Math.Min(area.Bottom / dpi - 150, mouseY / dpi - Pad - 36));
            // Kept invisible until Loaded has the blurred backdrop ready, then faded in over 140
            // ms.
            Opacity = 0;

            Loaded += delegate {
                // The blur image extends BP past the window on each side and is offset by −BP, so
                // its pixels line up with the screen behind.
                blur.Width = ActualWidth + BP * 2;
                blur.Height = ActualHeight + BP * 2;
                Canvas.SetLeft(blur, -BP);
                Canvas.SetTop(blur, -BP);
                // The capture rectangle and blur radius are converted back to device pixels with
                // the same scale factor.
                blur.Source = BackdropCapture.CaptureBlurred((int)((Left - BP) * dpi), (int)((Top - BP) * dpi), (int)((ActualWidth + BP * 2) * dpi), (int)((ActualHeight + BP * 2) * dpi), 7 * dpi);
                Action fit = delegate {
                    // Skips the clip until layout has given the card a real size. SizeChanged
                    // calls it again later.
                    if (card.ActualWidth < 2 || card.ActualHeight < 2) return;
                    // The card sits BP + Pad into the blur image. The half-pixel inset and radius
                    // 19.5, just inside the card's 20, keep the blur from showing past the card's
                    // border.
                    blur.Clip = new RectangleGeometry(new Rect(BP + Pad + .5, BP + Pad + .5, card.ActualWidth - 1, card.ActualHeight - 1), 19.5, 19.5);
                };
                fit();
                card.SizeChanged += delegate { fit(); };
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            };
        }

        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Adds the no-activate and tool-window extended styles to the existing ones: clicks
            // don't steal focus and the window stays out of Alt-Tab. This needs the handle, so it
            // runs here and not in the constructor.
            NativeMethods.SetWindowLong(h, NativeMethods.GWL_EXSTYLE, NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE) | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
        }

        /// <summary>
        /// Can be called again to reuse the toast. The bar resets to empty, and the shimmer delay
        /// restarts so the 450 ms counts from this call.
        /// </summary>
        public void ShowLoading(string title, string detail) {
            this.title.Text = title;
            this.detail.Text = detail;
            right.Text = "";
            SetProgress(0, false);
            shimmerDelay.Stop();
            shimmerDelay.Start();
        }

        public void SetRightText(string text) { right.Text = text; }

        public void SetProgress(double fraction, bool animate) {
            // The fraction is clamped to 0–1 and scaled to the trough, so 0.5 gives 119.5 and 1.7
            // gives 239.
            double w = TextW * Math.Max(0, Math.Min(1, fraction));
            // Once real progress passes 2%, it replaces the indeterminate shimmer.
            if (fraction > .02) {
                shimmerDelay.Stop();
                SetShimmer(false);
            }
            // Animates from the current width over 200 ms. Otherwise the running animation is
            // cleared first, because an animated value would hide the local Width.
            if (animate) fill.BeginAnimation(WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(200)));
            else { fill.BeginAnimation(WidthProperty, null); fill.Width = w; }
        }

        /// <summary>
        /// Turns the bar and badge green, fills the bar and schedules the fade 3.4 s later. Filling
        /// the bar also stops the shimmer.
        /// </summary>
        public void ShowSuccess(string title, string detail, string submeta, string outputPath) {
            resultPath = outputPath;
            this.title.Text = title;
            this.detail.Text = detail;
            right.Text = submeta;
            fill.Background = theme.Green;
            ShowBadge(theme.Green, WidgetFactory.GCheck);
            SetProgress(1, true);
            FadeOutAfter(3400);
        }

        public void ShowError(string title, string reason) {
            this.title.Text = title;
            detail.Text = reason;
            right.Text = "";
            // Lets the reason wrap instead of being cut off with an ellipsis.
            detail.TextWrapping = TextWrapping.Wrap;
            detail.MaxHeight = 50; // two lines of the 12.5px text above — long enough to name what actually happened, short of filling the screen
            shimmerDelay.Stop();
            SetShimmer(false);
            fill.Background = theme.Red;
            ShowBadge(theme.Red, WidgetFactory.GClose);
            // Fills the bar at once in red, so a failure at any point reads as finished.
            SetProgress(1, false);
            FadeOutAfter(7000); // a failure line wants more reading time than "Сжато"
        }

        void SetShimmer(bool on) {
            if (on == shimmering) return;
            shimmering = on;
            if (on) {
                shimmer.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
                // Sweeps the band from fully left (−90) to just past the trough's end (239) every
                // 1.1 s, repeating until turned off.
                shimmerMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-ShimmerW, TextW, TimeSpan.FromMilliseconds(1100)) { RepeatBehavior = RepeatBehavior.Forever });
            } else {
                shimmer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)));
                // Removing the animation returns X to its base value of −90, off the left edge.
                shimmerMove.BeginAnimation(TranslateTransform.XProperty, null);
            }
        }

        void ShowBadge(Brush brush, string mark) {
            badge.Background = brush;
            badgeMark.Text = mark;
            badge.Visibility = Visibility.Visible;
            DoubleAnimation pop = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = .6 } };
            // Scales about (9, 9), the center of the 18×18 badge, so it pops out from its middle.
            // The BackEase overshoots slightly before settling at 1.
            ScaleTransform scale = new ScaleTransform(0, 0, 9, 9);
            badge.RenderTransform = scale;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }

        void FadeOutAfter(int ms) {
            // Each call makes its own timer: a 220 ms fade to zero, then Close on completion.
            DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += delegate { t.Stop(); DoubleAnimation fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220)); fade.Completed += delegate { Close(); }; BeginAnimation(OpacityProperty, fade); };
            t.Start();
        }

        /// <summary>
        /// Lays out the whole tree offscreen at the window width and natural height, then paints it
        /// over an opaque theme-dependent background. It does not need the window to be shown.
        /// </summary>
        public BitmapSource RenderToBitmap() {
            root.Measure(new Size(Width, double.PositiveInfinity));
            Size size = new Size(Width, root.DesiredSize.Height);
            root.Arrange(new Rect(size));
            root.UpdateLayout();
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen()) {
                ctx.DrawRectangle(new SolidColorBrush(theme.Dark ? Color.FromRgb(0x30, 0x34, 0x3A) : Color.FromRgb(0xF3, 0xF4, 0xF6)), null, new Rect(size));
                ctx.DrawRectangle(new VisualBrush(root) { Stretch = Stretch.None }, null, new Rect(size));
            }
            // 192 dpi is twice the 96 logical dpi, so a 376 × 120 layout becomes a 752 × 240
            // bitmap.
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)(size.Width * 2), (int)(size.Height * 2), 192, 192, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return bitmap;
        }

        void OpenResult() {
            // Explorer's /select opens the containing folder with the file highlighted. Launch
            // failures are swallowed, and the toast closes either way.
            if (resultPath != null) {
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + resultPath + "\""); } catch { }
            }
            Close();
        }
    }
}
