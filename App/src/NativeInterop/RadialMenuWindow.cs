/*
 * Shows a topmost, non-activating transparent window with a ring of choices centred under the
 * pointer while files are dragged, and reports which one the files were dropped on. ShowAt places
 * the window, captures a blurred backdrop and arms a 700 ms timer that hides the window unless a
 * drag enters. OnDragEnter asks ConversionPlanner for a plan and then either builds the ring or
 * shows a notice. OnDragOver and OnDrop route the pointer through Move and SetHover, which share
 * hover, items and the hub flags. A drop on a segment raises Picked. OpenPlan and RenderPreview
 * drive the same build path without a drag, for previews and still images.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.NativeInterop {
    // Ring of glass segments over a blurred backdrop, shown under the pointer while files are dragged.

    sealed class RadialMenuWindow : Window {
        /// <summary>
        /// Only RenderPreview reads this; when set, it is drawn full size over the plain background
        /// and under the ring.
        /// </summary>
        public static System.Windows.Media.ImageSource PreviewBack;
        /// <summary>
        /// Only RenderPreview reads this; when set, it is drawn at (24, 22) in 17 px semibold type.
        /// </summary>
        public static string PreviewLabel;

        /// <summary>
        /// BuildRing reads these each time it runs. FormatSize sizes target labels. ToolSize sizes
        /// tool labels, one point smaller when there are 7 or more. IconSize sizes tool glyphs.
        /// IconBold is extra stroke width added to icon outlines.
        /// </summary>
        public static double FormatSize = 14, ToolSize = 11, IconSize = 16, IconBold = 0.35;

        // Preview hook: drives the mode and geometry directly, no hover plumbing.
        public void OpenPlan(ScanResult plan, int x, int y, bool tools, int hot) {
            ShowAt(x, y); armTimer.Stop();
            // toolsMode is assigned after ShowAt because ShowAt resets it to false. BuildRing then
            // sets hover to -1.
            toolsMode = tools; BuildRing(plan, ThemePalette.CurrentTheme());
            state = MenuState.Open;
            // quiet stops SetHover from playing the tick sound for this preset hover.
            quiet = true; SetHover(hot, false); quiet = false;
            // The opacity is set directly, with no fade, so the ring is visible at once.
            stage.Opacity = 1;
        }
        /// <summary>
        /// All values are WPF units in window coordinates. The ring is centred at (CX, CY) = (240,
        /// 276) in a 480 by 520 window, with glass between R_IN and R_OUT. HUB is the centre disc's
        /// radius. BP is the extra margin captured around the window for the blurred backdrop.
        /// </summary>
        const double R_OUT = 132, R_IN = 52, HUB = 34, GAP = 12, P = 8, W = 480, H = 520, CX = 240, CY = 276, BP = 40;

        /// <summary>
        /// Each StartHideTimer call gets its own timer and holder. The tick stops that timer first,
        /// so it fires once, and then calls HideMenu.
        /// </summary>
        sealed class HideTimerState { public System.Windows.Threading.DispatcherTimer timer; public RadialMenuWindow owner;
            public void OnTick(object sender, System.EventArgs e) { timer.Stop(); owner.HideMenu(); }
        }
        /// <summary>
        /// Hidden moves to Armed in ShowAt. Armed moves to Open when a supported file drag enters,
        /// or to Notice when it does not. HideMenu returns any state to Hidden.
        /// </summary>
        enum MenuState { Hidden, Armed, Open, Notice }
        MenuState state = MenuState.Hidden;
        ThemePalette theme; ScanResult plan;
        readonly Grid root;
        readonly Canvas stage, content;
        readonly Canvas segLayer, labelLayer, hubLayer;
        readonly System.Windows.Controls.Image blur;
        readonly Border readout, hint;
        readonly Grid readoutHost, hintHost;
        readonly TextBlock readoutText, hintText;
        readonly System.Windows.Shapes.Path hintLogo;
        readonly System.Windows.Controls.Border hintSep;
        /// <summary>
        /// The scale pivots on the ring centre, so the spring animation in OnDragEnter grows the
        /// ring out from the hub.
        /// </summary>
        readonly ScaleTransform scale = new ScaleTransform(1, 1, CX, CY);
        /// <summary>
        /// Started by ShowAt. If no file drag has entered within 700 ms, OnArmTimerTick hides the
        /// window.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer armTimer;

        /// <summary>
        /// segs, labels, icons and items are parallel arrays indexed by segment number and rebuilt
        /// by BuildRing. icons entries stay null in formats mode.
        /// </summary>
        System.Windows.Shapes.Path[] segs;
        TextBlock[] labels;
        System.Windows.FrameworkElement[] icons;
        string[] items;
        bool toolsMode, quiet;
        /// <summary>
        /// -1 means no segment is lit. Otherwise this is the index into items that a drop will
        /// pick.
        /// </summary>
        int hover = -1;
        /// <summary>
        /// Device pixels per WPF unit, measured in ShowAt and used to convert between the two.
        /// </summary>
        double dpi = 1;
        /// <summary>
        /// hub, doc and cross are recreated by each BuildRing. SetHover toggles them when the
        /// pointer returns to the centre.
        /// </summary>
        System.Windows.Shapes.Ellipse hub;
        System.Windows.FrameworkElement doc;
        Canvas cross;

        public RadialMenuWindow() {
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
            // ShowActivated and Focusable are false so showing the ring does not take focus away
            // from the drag source.
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false; Topmost = true; Focusable = false;
            Width = W; Height = H; WindowStartupLocation = WindowStartupLocation.Manual;
            // AllowDrop is needed for this window to receive the DragEnter, DragOver, DragLeave
            // and Drop events wired below.
            AllowDrop = true; UseLayoutRounding = false;
            FontFamily = ThemePalette.Font;

            // An alpha of 1 is nearly invisible but keeps every pixel of this layered window
            // hit-testable, so drag events arrive across the whole area instead of passing through
            // transparent pixels.
            root = new Grid { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) };
            // stage holds all visuals and is not hit-tested, so drag positions are read against
            // root. It starts at opacity 0 and is faded in on open.
            stage = new Canvas { Width = W, Height = H, IsHitTestVisible = false, RenderTransform = scale, Opacity = 0 };
            segLayer = new Canvas(); labelLayer = new Canvas(); hubLayer = new Canvas();

            readoutText = new BaselineTextBlock { FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            readout = new Border { Height = 36, CornerRadius = new System.Windows.CornerRadius(18),
                Padding = new Thickness(14, 0, 14, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Child = readoutText };
            readoutHost = new Grid { Width = W };
            readoutHost.Children.Add(readout);
            // Top 92 places the readout above the ring, whose top edge is at 276 - 132 = 144.
            Canvas.SetTop(readoutHost, 92);

            hintText = new BaselineTextBlock { FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            hintLogo = WidgetFactory.CreateLogo(System.Windows.Media.Brushes.White, 11);
            hintSep = new System.Windows.Controls.Border { Width = 1, Height = 12, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            var hintContent = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            hintContent.Children.Add(hintLogo);
            hintContent.Children.Add(hintSep);
            hintContent.Children.Add(hintText);
            hint = new System.Windows.Controls.Border { Height = 28, CornerRadius = new System.Windows.CornerRadius(14),
                Padding = new System.Windows.Thickness(12, 0, 12, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Child = hintContent };
            hintHost = new System.Windows.Controls.Grid { Width = W };
            hintHost.Children.Add(hint);
            // Top 422 places the hint below the ring, whose bottom edge is at 276 + 132 = 408.
            Canvas.SetTop(hintHost, 422);

            // Children are drawn in the order they are added, so later layers sit on top.
            content = new Canvas { Width = W, Height = H };
            content.Children.Add(segLayer);   // ring at the bottom, labels and readout above it
            content.Children.Add(hubLayer);
            content.Children.Add(labelLayer);
            content.Children.Add(readoutHost);
            content.Children.Add(hintHost);

            // The image is BP larger on every side, 560 by 600, to match the padded capture taken
            // in ShowAt.
            blur = new System.Windows.Controls.Image { Width = W + BP * 2, Height = H + BP * 2, Stretch = Stretch.Fill };
            // -BP matches the capture rectangle.
            Canvas.SetLeft(blur, -BP); Canvas.SetTop(blur, -BP);

            stage.Children.Add(blur);
            stage.Children.Add(content);
            root.Children.Add(stage);
            Content = root;

            armTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(700) };
            armTimer.Tick += OnArmTimerTick;

            DragEnter += OnDragEnter; DragOver += OnDragOver; DragLeave += OnDragLeave; Drop += OnDrop;
        }

        /// <summary>
        /// Runs once the native handle exists, which SetWindowLong needs.
        /// </summary>
        protected override void OnSourceInitialized(System.EventArgs e) {
            base.OnSourceInitialized(e);
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // WS_EX_NOACTIVATE keeps clicks and showing from activating the window.
            // WS_EX_TOOLWINDOW keeps it out of the taskbar and the Alt+Tab list.
            NativeMethods.SetWindowLong(h, NativeMethods.GWL_EXSTYLE, NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE) | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
        }

        /// <summary>
        /// True in the Armed, Open and Notice states.
        /// </summary>
        public bool IsShown { get { return state != MenuState.Hidden; } }
        public bool IsOpen { get { return state == MenuState.Open; } }

        /// <summary>
        /// Arguments are the plan, the chosen target string or raw tool entry, whether tools mode
        /// was active, and the cursor position in screen pixels.
        /// </summary>
        public event System.Action<ScanResult, string, bool, int, int> Picked;

        /// <summary>
        /// Works only while the ring is Open and the plan has at least one tool. BuildRing clears
        /// leftHub, so the saved value is put back; otherwise the hub cross could not light until
        /// the pointer left the centre again. BuildRing also resets hover and inHub, so the quiet
        /// Move at lastPt recomputes the lit segment against the new item count.
        /// </summary>
        public void ToggleToolsMode() {
            if (state != MenuState.Open || plan == null || plan.Tools.Length == 0) return;
            toolsMode = !toolsMode;
            var was = leftHub;
            BuildRing(plan, theme);
            leftHub = was;
            // The labels fade from 0.15 to full opacity over 160 ms to mark the mode switch.
            labelLayer.BeginAnimation(Canvas.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.15, 1, System.TimeSpan.FromMilliseconds(160)));
            SoundPlayer.PlayFlip();
            quiet = true; Move(lastPt); quiet = false;
        }
        Point lastPt;

        /// <summary>
        /// x and y are screen pixels. This does nothing unless the window is Hidden.
        /// </summary>
        public void ShowAt(int x, int y) {
            if (state != MenuState.Hidden) return;
            SoundPlayer.EnsureRunning();
            var scr = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(x, y));
            // The DPI comes from the desktop device context. It converts pixel inputs to WPF units
            // and back again for the capture.
            using (var g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero)) dpi = g.DpiX / 96.0;
            var wa = scr.WorkingArea;
            // Keeps the ring centre R_OUT plus a margin inside the working area. The extra 68 at
            // the top and 56 at the bottom leave room for the readout and the hint. For example,
            // at DPI 1 with the working area top at 0, y = 50 clamps to 200. Top becomes -76, so
            // the readout at window y 92 lands at screen y 16.
            var cx = Clamp(x / dpi, wa.Left / dpi + R_OUT + 16, wa.Right / dpi - R_OUT - 16);
            var cy = Clamp(y / dpi, wa.Top / dpi + R_OUT + 68, wa.Bottom / dpi - R_OUT - 56);

            Left = cx - CX; Top = cy - CY;
            // Any running opacity animation is cleared first, because an active animation
            // overrides the local value set after it.
            stage.BeginAnimation(Canvas.OpacityProperty, null); stage.Opacity = 0;
            // Captures the screen area under the window plus BP on each side, in device pixels,
            // with the blur radius scaled by DPI.
            blur.Source = BackdropCapture.CaptureBlurred((int)((Left - BP) * dpi), (int)((Top - BP) * dpi), (int)((W + BP * 2) * dpi), (int)((H + BP * 2) * dpi), 8.5 * dpi);
            state = MenuState.Armed;
            toolsMode = false;
            Show();
            // Stop followed by Start restarts the full 700 ms countdown even if the timer was
            // already running.
            armTimer.Stop(); armTimer.Start();
        }

        void OnArmTimerTick(object s, System.EventArgs e) {
            armTimer.Stop();
            // Only the Armed state is hidden. A ring that has already opened or shown a notice
            // stays up.
            if (state == MenuState.Armed) { Logger.WriteLog("ring: no file drag arrived, hiding"); HideMenu(); }
        }

        /// <summary>
        /// Repeated calls are harmless because a Hidden window returns early. The visuals vanish at
        /// once, while the native Hide is deferred to ContextIdle priority.
        /// </summary>
        public void HideMenu() {
            armTimer.Stop();
            if (state == MenuState.Hidden) return;
            state = MenuState.Hidden;
            stage.BeginAnimation(Canvas.OpacityProperty, null); stage.Opacity = 0;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new System.Action(this.HideIfHidden));
        }

        /// <summary>
        /// If ShowAt re-armed the window before this deferred call ran, the state is no longer
        /// Hidden and the window stays shown.
        /// </summary>
        void HideIfHidden() { if (state == MenuState.Hidden) Hide(); }

        // Hides the ring a moment later on a one-shot timer.
        public void StartHideTimer() {
            // Each call starts a separate 250 ms timer. Extra timers just call HideMenu again,
            // which returns early once Hidden.
            if (state == MenuState.Hidden) return;
            var t = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(250) };
            var h = new HideTimerState { timer = t, owner = this };
            t.Tick += h.OnTick;
            t.Start();
        }

        void OnDragEnter(object s, DragEventArgs e) {
            // Reporting no effect by default makes the drag source show a no-drop cursor until
            // OnDragOver lights a segment.
            e.Handled = true; e.Effects = DragDropEffects.None;
            // Only the first entry after ShowAt builds the ring. Re-entering while Open or in
            // Notice changes nothing here.
            if (state != MenuState.Armed) return;

            string[] paths = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
            var plan = ConversionPlanner.PlanConversion(paths);
            if (plan == null) {
                Logger.WriteLog("ring: nothing to offer (" + (paths == null ? "not files" : paths.Length + " unsupported/mixed") + ")");
                // A drag that carries no file list closes the window. File lists that cannot be
                // converted get a notice instead.
                if (paths == null) { HideMenu(); return; }
                armTimer.Stop();
                // More than one path gets the mixed-or-unknown message; a single path gets the
                // unsupported-format message.
                ShowNotice(paths.Length > 1 ? Localization.Translate("Разные или незнакомые форматы", "Mixed or unknown formats") : Localization.Translate("Этот формат пока не умею", "This format isn't supported yet"));
                return;
            }
            armTimer.Stop();
            BuildRing(plan, ThemePalette.CurrentTheme());
            state = MenuState.Open;

            var ease = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.5 };
            // Scales from 0.82 to 1 in 170 ms, and the BackEase amplitude of 0.5 makes it
            // overshoot slightly before settling.
            var spring = new System.Windows.Media.Animation.DoubleAnimation(0.82, 1, System.TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, spring);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, spring);
            stage.BeginAnimation(Canvas.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(110)));

            // Sets the lit segment for the entry point straight away instead of waiting for the
            // first DragOver.
            Move(e.GetPosition(root));
        }

        void OnDragOver(object s, DragEventArgs e) {
            e.Handled = true;
            if (state != MenuState.Open) { e.Effects = DragDropEffects.None; return; }
            Move(e.GetPosition(root));
            // Copy is reported only while a segment is lit, so the hub and the area outside the
            // ring show as no-drop.
            e.Effects = hover >= 0 ? DragDropEffects.Copy : DragDropEffects.None;
        }

        void OnDragLeave(object s, DragEventArgs e) { e.Handled = true; HideMenu(); }

        /// <summary>
        /// A drop outside the Open state, such as on a notice, just closes the window.
        /// </summary>
        void OnDrop(object s, DragEventArgs e) {
            e.Handled = true; e.Effects = DragDropEffects.None;
            if (state != MenuState.Open) { HideMenu(); return; }
            Move(e.GetPosition(root));
            // Hover, plan and mode are read before HideMenu so the pick uses the values under the
            // pointer at drop time.
            int h = hover; ScanResult p = plan; bool tm = toolsMode;
            HideMenu();
            // A drop on the hub or outside the ring closes the window without raising Picked.
            if (h < 0) return;
            e.Effects = DragDropEffects.Copy;
            NativePoint pt;
            NativeMethods.GetCursorPos(out pt);
            if (Picked != null)
                Picked(p, tm ? p.Tools[h] : p.Targets[h], tm, pt.X, pt.Y);
        }

        /// <summary>
        /// When min is greater than max, min wins, because Max is applied last. For example,
        /// Clamp(5, 10, 8) returns 10.
        /// </summary>
        static double Clamp(double value, double min, double max) { return System.Math.Max(min, System.Math.Min(max, value)); }

        /// <summary>
        /// Angles are in degrees, clockwise from +X because screen Y points down, so -90 is
        /// straight up. For example, PointAt(94, -90) is (240, 182).
        /// </summary>
        static System.Windows.Point PointAt(double radius, double degrees) {
            var r = degrees * System.Math.PI / 180;
            return new System.Windows.Point(CX + radius * System.Math.Cos(r), CY + radius * System.Math.Sin(r));
        }

        /// <summary>
        /// Angle whose chord puts a point 14 px from the boundary ray at that radius. Each side is
        /// inset 14, giving a 28 px channel; widening by P on both sides leaves 28 - 16 = 12 = GAP
        /// visible. At oRad 124 this is about 6.5°, at iRad 60 about 13.5°. radius must exceed 14.
        /// </summary>
        static double GapAngle(double radius) { return System.Math.Asin(14 / radius) * 180 / System.Math.PI; }

        /// <summary>
        /// Rebuilds every ring element from scratch for the plan and palette, and resets hover,
        /// leftHub and inHub. UpdateReadout and SetHover depend on plan, theme, items and the
        /// arrays set here.
        /// </summary>
        public void BuildRing(ScanResult plan, ThemePalette palette) {
            this.plan = plan; theme = palette; hover = -1; leftHub = false; inHub = false;
            segLayer.Children.Clear(); labelLayer.Children.Clear(); hubLayer.Children.Clear();

            segLayer.Effect = new System.Windows.Media.Effects.DropShadowEffect {
                Color = palette.Shadow, BlurRadius = 30, ShadowDepth = 10, Direction = 270, Opacity = palette.ShadowOpacity };

            // A plan with no tools always falls back to the formats ring.
            if (toolsMode && plan.Tools.Length == 0) toolsMode = false;

            if (toolsMode) {
                items = new string[plan.Tools.Length];
                for (int i = 0; i < items.Length; i++) items[i] = ToolCatalog.GetToolLabel(plan.Tools[i]);
            } else
                items = plan.Targets;

            int n = items.Length;
            double step = 360.0 / n;
            segs = new System.Windows.Shapes.Path[n];
            labels = new BaselineTextBlock[n];
            icons = new System.Windows.FrameworkElement[n];
            var hole = new GeometryGroup { FillRule = FillRule.Nonzero, Transform = new System.Windows.Media.TranslateTransform(BP, BP) };

            for (int i = 0; i < n; i++) {
                // Segment 0 is centred straight up, and segments continue clockwise. For example,
                // with n = 4 and step = 90, segment 0 spans -135 to -45 and segment 1 spans -45 to
                // 45.
                double a = -90 - step / 2 + i * step, b = a + step;
                // Each segment is an annular sector inset by P and widened back out with a
                // round pen, which rounds its corners; a lone target gets the whole ring.
                const double oRad = R_OUT - P, iRad = R_IN + P;
                var sector = new StreamGeometry();
                using (var sc = sector.Open()) {
                    sc.BeginFigure(PointAt(oRad, a + GapAngle(oRad)), true, true);
                    // The large-arc flag is set when the trimmed sweep exceeds 180°. The outer arc
                    // runs clockwise and the inner arc runs back counterclockwise to close the
                    // figure.
                    sc.ArcTo(PointAt(oRad, b - GapAngle(oRad)), new Size(oRad, oRad), 0, step - 2 * GapAngle(oRad) > 180, SweepDirection.Clockwise, true, true);
                    sc.LineTo(PointAt(iRad, b - GapAngle(iRad)), true, true);
                    sc.ArcTo(PointAt(iRad, a + GapAngle(iRad)), new Size(iRad, iRad), 0, step - 2 * GapAngle(iRad) > 180, SweepDirection.Counterclockwise, true, true);
                }
                sector.Freeze();
                Geometry g = n != 1
                    ? (Geometry)Geometry.Combine(sector, sector.GetWidenedPathGeometry(new Pen(Brushes.Black, P * 2) { LineJoin = PenLineJoin.Round }), GeometryCombineMode.Union, null)
                    : new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(new Point(CX, CY), R_OUT, R_OUT), new EllipseGeometry(new Point(CX, CY), R_IN, R_IN));
                g.Freeze();
                var path = new System.Windows.Shapes.Path {
                    Data = g,
                    Fill = palette.Surface, Opacity = palette.GlassOpacity };
                segLayer.Children.Add(path);
                // A second path draws the 1 px outline over the same geometry. Only the filled
                // path goes into segs, so hover recolours just the fill.
                segLayer.Children.Add(new System.Windows.Shapes.Path { Data = g,
                    Stroke = palette.Stroke, StrokeThickness = 1 });
                // hole collects every segment and the hub disc, shifted by BP into the blur
                // image's coordinates. The ring centre (240, 276) becomes (280, 316), so the
                // blurred backdrop shows only behind the glass.
                hole.Children.Add(g);
                segs[i] = path;

                var lbl = new BaselineTextBlock {
                    Text = toolsMode ? items[i].ToUpperInvariant() : items[i],
                    FontSize = toolsMode ? (n >= 7 ? ToolSize - 1 : ToolSize) : FormatSize,
                    FontWeight = toolsMode ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold,
                    Foreground = palette.Text, Width = 90, TextAlignment = System.Windows.TextAlignment.Center };
                // Measured at unbounded size so DesiredSize gives the text height used for
                // vertical centring.
                lbl.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                // Labels sit on each segment's bisector at radius 94. Being 90 wide, each is
                // shifted left by 45 to centre on that point.
                var c = PointAt(94, a + step / 2);
                var th = lbl.DesiredSize.Height;

                if (toolsMode) {
                    var icon = ToolCatalog.GetIconGlyph(plan.Tools[i]);
                    double iconSize = IconSize, box = iconSize + 4;
                    // Tools with a text glyph get a filled and stroked text geometry. The others
                    // get an outline path parsed from ToolCatalog's path data, with no fill.
                    var glyph = icon != null
                        ? (System.Windows.FrameworkElement) new System.Windows.Shapes.Path {
                              Data = WidgetFactory.CreateTextGeometry(icon, iconSize, box),
                              Fill = palette.Text, Stroke = palette.Text, StrokeThickness = IconBold, StrokeLineJoin = PenLineJoin.Round,
                              Width = box, Height = box }
                        : new System.Windows.Shapes.Path {
                              Data = System.Windows.Media.Geometry.Parse(ToolCatalog.GetIconPath(plan.Tools[i])),
                              Stroke = palette.Text, StrokeThickness = 1.2 + IconBold, Stretch = Stretch.Uniform,
                              Width = iconSize * 0.9, Height = iconSize * 0.9, Margin = new Thickness(iconSize * 0.05 + 2),
                              StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                              StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                              StrokeLineJoin = PenLineJoin.Round };
                    // The icon sits above the label with a 7 unit gap, and the pair is centred on
                    // c. For example, with box 20 and text height 14, totalH is 41, the glyph top
                    // is c.Y - 20.5 and the label top is c.Y + 6.5.
                    double gap = 7, totalH = box + gap + th;
                    Canvas.SetLeft(glyph, c.X - box / 2);
                    Canvas.SetTop(glyph, c.Y - totalH / 2);
                    Canvas.SetLeft(lbl, c.X - 45);
                    Canvas.SetTop(lbl, c.Y - totalH / 2 + box + gap);
                    icons[i] = glyph;
                    labelLayer.Children.Add(glyph);
                } else {
                    Canvas.SetLeft(lbl, c.X - 45);
                    Canvas.SetTop(lbl, c.Y - th / 2);
                }

                labels[i] = lbl;
                labelLayer.Children.Add(lbl);
            }
            // Hub: total size of the dragged files, swapped for a cross while the pointer
            // is back over it.
            hub = new System.Windows.Shapes.Ellipse { Width = 68, Height = 68, Fill = palette.Glass, Stroke = palette.Stroke, StrokeThickness = 1 };
            Canvas.SetLeft(hub, CX - 34); Canvas.SetTop(hub, CY - 34);
            hubLayer.Effect = new System.Windows.Media.Effects.DropShadowEffect {
                Color = palette.Shadow, BlurRadius = 16, ShadowDepth = 4, Direction = 270, Opacity = palette.ShadowOpacity * 0.7 };
            hubLayer.Children.Add(hub);
            hole.Children.Add(new System.Windows.Media.EllipseGeometry(new Point(CX, CY), HUB, HUB));
            blur.Clip = hole;

            // size number over its unit
            var bigParts = ConversionPlanner.FormatFileSize(plan.TotalBytes).Split(' ');
            var docNumber = new StackPanel { Width = 68 };
            docNumber.Children.Add(new BaselineTextBlock { Text = bigParts[0], FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = palette.Text, TextAlignment = System.Windows.TextAlignment.Center,
                LineHeight = 18, LineStackingStrategy = LineStackingStrategy.BlockLineHeight });
            docNumber.Children.Add(new BaselineTextBlock { Text = bigParts[1], FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = palette.Muted, TextAlignment = System.Windows.TextAlignment.Center,
                LineHeight = 13, LineStackingStrategy = LineStackingStrategy.BlockLineHeight });
            // The two line heights, 18 and 13, total 31, so starting at CY - 15.5 centres the pair
            // on the hub.
            Canvas.SetLeft(docNumber, CX - 34); Canvas.SetTop(docNumber, CY - 15.5);
            doc = docNumber;
            labelLayer.Children.Add(doc);

            // The cross starts hidden. Its ink is black on the dark palette and white otherwise,
            // to stand out on the hub once SetHover fills it with the text colour.
            cross = new Canvas { Opacity = 0 };
            var crossInk = palette.Dark ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
            cross.Children.Add(new System.Windows.Shapes.Line { X1 = CX - 6, Y1 = CY - 6, X2 = CX + 6, Y2 = CY + 6,
                Stroke = crossInk, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            cross.Children.Add(new System.Windows.Shapes.Line { X1 = CX + 6, Y1 = CY - 6, X2 = CX - 6, Y2 = CY + 6,
                Stroke = crossInk, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            labelLayer.Children.Add(cross);

            // Undoes ShowNotice's changes: the readout goes back above the ring and the hint is
            // shown again.
            readoutHost.Visibility = Visibility.Visible;
            Canvas.SetTop(readoutHost, 92);
            readout.Background = palette.Glass; readout.BorderBrush = palette.Stroke; readout.BorderThickness = new Thickness(1);
            readout.Effect = new System.Windows.Media.Effects.DropShadowEffect {
                Color = palette.Shadow, BlurRadius = 12, ShadowDepth = 3, Direction = 270, Opacity = palette.ShadowOpacity * 0.6 };
            UpdateReadout(null);

            hintHost.Visibility = Visibility.Visible;
            // The separator and text appear only when the plan has tools to switch to. The logo
            // always shows.
            hintSep.Visibility = hintText.Visibility = plan.Tools.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            hintLogo.Fill = palette.Text;
            hintSep.Background = palette.Stroke;
            hint.Background = palette.Glass; hint.BorderBrush = palette.Stroke; hint.BorderThickness = new Thickness(1);
            hint.Effect = new System.Windows.Media.Effects.DropShadowEffect {
                Color = palette.Shadow, BlurRadius = 10, ShadowDepth = 2, Direction = 270, Opacity = palette.ShadowOpacity * 0.5 };
            hintText.Inlines.Clear();
            hintText.Inlines.Add(new System.Windows.Documents.Run("Shift") { Foreground = palette.Text });
            // The hint names the mode that a switch would lead to, the opposite of the current
            // one.
            hintText.Inlines.Add(new System.Windows.Documents.Run("  " + (toolsMode ? Localization.Translate("форматы", "formats") : Localization.Translate("инструменты", "tools"))) { Foreground = palette.Muted, FontWeight = System.Windows.FontWeights.Medium });
        }

        // Unsupported drag: the ring stays empty and one sentence in the readout says why.
        // No hovered format, so a drop never converts.
        void ShowNotice(string message) {
            // The plan and the segment arrays are left as they were. No segment can be lit in this
            // state, because OnDragOver and OnDrop act only when the state is Open.
            theme = ThemePalette.CurrentTheme();
            segLayer.Children.Clear(); labelLayer.Children.Clear(); hubLayer.Children.Clear();
            hintHost.Visibility = Visibility.Collapsed;
            readoutHost.Visibility = Visibility.Visible;
            // Top 258 centres the 36 unit readout on the ring centre: 276 - 18 = 258.
            Canvas.SetTop(readoutHost, 258);
            readout.Background = theme.Glass; readout.BorderBrush = theme.Stroke; readout.BorderThickness = new Thickness(1);
            readout.Effect = new System.Windows.Media.Effects.DropShadowEffect {
                Color = theme.Shadow, BlurRadius = 18, ShadowDepth = 5, Direction = 270, Opacity = theme.ShadowOpacity };
            readoutText.Inlines.Clear();
            readoutText.Inlines.Add(new System.Windows.Documents.Run(message) { Foreground = theme.Text });
            state = MenuState.Notice;

            // Clearing the scale animations returns the transform to its base scale of 1, so the
            // notice appears without the spring.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            stage.BeginAnimation(Canvas.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(110)));
        }

        /// <summary>
        /// Relies on the plan and theme set by BuildRing. The source extension is always shown; a
        /// choice follows in the accent colour after an arrow in formats mode or a dot in tools
        /// mode, and a null choice shows a muted prompt.
        /// </summary>
        void UpdateReadout(string choice) {
            readoutText.Inlines.Clear();
            readoutText.Inlines.Add(new System.Windows.Documents.Run(plan.SourceExt.ToUpperInvariant()) { Foreground = theme.Text });
            if (choice != null) {
                readoutText.Inlines.Add(new System.Windows.Documents.Run(toolsMode ? "  ·  " : "  →  ") { Foreground = theme.Text });
                readoutText.Inlines.Add(new System.Windows.Documents.Run(toolsMode ? choice.ToUpperInvariant() : choice) { Foreground = theme.Accent });
            } else
                readoutText.Inlines.Add(new System.Windows.Documents.Run("  " + (toolsMode ? Localization.Translate("выбери действие", "pick an action") : Localization.Translate("выбери формат", "pick a format"))) { Foreground = theme.Muted, FontWeight = System.Windows.FontWeights.Medium });
        }

        /// <summary>
        /// leftHub latches true once the pointer passes HUB + GAP. Until then the centre cannot
        /// light, so a ring that opens with the pointer on the hub does not show the cross.
        /// </summary>
        bool leftHub = false, inHub = false; // the hub only lights up once the pointer has left it
        /// <summary>
        /// Records the point for ToggleToolsMode. A segment is lit when the distance from the
        /// centre is between HUB + GAP = 46 and 176, which reaches beyond R_OUT so a slight
        /// overshoot still selects.
        /// </summary>
        void Move(System.Windows.Point p) {
            lastPt = p;
            var dx = p.X - CX; var dy = p.Y - CY;
            var r = System.Math.Sqrt(dx * dx + dy * dy);
            var n = items.Length; var step = 360.0 / n;
            var h = -1;
            if (r > HUB + GAP && r < 176) {
                // Adding 90 puts 0 at the top, and adding step / 2 aligns the boundaries with
                // BuildRing. For example, with n = 4 and the pointer straight right: 0 + 90 + 45 =
                // 135, 135 / 90 gives 1, which is segment 1.
                var a = System.Math.Atan2(dy, dx) * 180 / System.Math.PI + 90 + step / 2;
                // C# % keeps the sign of the dividend, so adding 360 and taking % again maps
                // negative angles into 0 to 360.
                a = ((a % 360) + 360) % 360;
                // Min guards against floating-point results that would index one past the last
                // segment.
                h = System.Math.Min(n - 1, (int)(a / step));
            }
            if (r > HUB + GAP) leftHub = true;
            SetHover(h, r <= HUB + GAP && leftHub);
        }

        // inHub: the pointer is back over the hub, which turns solid and shows the cross
        // instead of the size.
        public void SetHover(int index, bool inHub) {
            if (index != hover) {
                for (int i = 0; i < segs.Length; i++) {
                    var hot = i == index;
                    segs[i].Fill = hot ? theme.Accent : theme.Surface;
                    segs[i].Opacity = hot ? 1 : theme.GlassOpacity;
                    labels[i].Foreground = hot ? theme.OnAccent : theme.Text;
                    if (icons[i] is TextBlock tb) tb.Foreground = hot ? theme.OnAccent : theme.Text;
                    else if (icons[i] is System.Windows.Shapes.Path p) {
                        p.Stroke = hot ? theme.OnAccent : theme.Text;
                        if (p.Fill != null) p.Fill = p.Stroke;
                    }
                }
                hover = index;
                if (index >= 0 && !quiet && state == MenuState.Open) SoundPlayer.PlayTick();
                UpdateReadout(index >= 0 ? items[index] : null);
            }
            if (inHub != this.inHub) {
                this.inHub = inHub;
                // The hub turns solid in the text colour, and the cross replaces the size readout.
                hub.Fill = inHub ? theme.Text : theme.Glass;
                doc.Opacity = inHub ? 0 : 1;
                cross.Opacity = inHub ? 1 : 0;
            }
        }

        // ---------- Still renders ----------
        // Renders one ring state into a 2x bitmap. hot names the lit slot (-1 for none),
        // inHub shows the cross, tools picks the mode, dark picks the palette.
        // PreviewBack and PreviewLabel, when set, are drawn under the ring.
        public System.Windows.Media.Imaging.BitmapSource RenderPreview(ScanResult plan, bool dark, int hot, bool inHub, bool tools) {
            toolsMode = tools;
            BuildRing(plan, ThemePalette.Create(dark));
            // No tick sound plays here unless the window happens to be Open.
            SetHover(hot, inHub);
            stage.Opacity = 1;

            // Explicit layout at W by H gives the stage valid sizes even when the window has never
            // been shown.
            root.Measure(new System.Windows.Size(W, H)); root.Arrange(new System.Windows.Rect(0, 0, W, H));
            root.UpdateLayout();
            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen()) {
                dc.DrawRectangle(new SolidColorBrush(dark ? Colors.Black : Color.FromRgb(243, 244, 246)), null, new System.Windows.Rect(0, 0, W, H));
                if (PreviewBack != null) dc.DrawImage(PreviewBack, new System.Windows.Rect(0, 0, W, H));
                if (PreviewLabel != null)
                    dc.DrawText(new FormattedText(PreviewLabel, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new System.Windows.Media.Typeface(ThemePalette.Font, System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal), 17,
                        new SolidColorBrush(dark ? Colors.White : Color.FromRgb(22, 24, 29))), new Point(24, 22));
                // The brush maps the stage one to one from the top-left, so it lines up with the
                // background drawn underneath.
                dc.DrawRectangle(new VisualBrush(stage) { Stretch = Stretch.None, AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top,
                    ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new System.Windows.Rect(0, 0, W, H) }, null, new System.Windows.Rect(0, 0, W, H));
            }
            // 192 DPI is twice the 96 baseline, giving a 960 by 1040 pixel bitmap.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(W * 2), (int)(H * 2), 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            return rtb;
        }
    }
}
