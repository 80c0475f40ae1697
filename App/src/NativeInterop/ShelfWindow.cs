/*
 * Shows a borderless, topmost window that does not take focus when shown, holding a stack of files
 * as a card the user can move, resize and drag out of. Paths enter through the constructor, a drop
 * or AddFiles. Each must exist on disk and not already be held, compared case-insensitively.
 * Refresh then rebuilds the front card, the back cards, the count badge and the list, and closes
 * the window once no file remains. The mouse handlers on the front card share mode, edge, down,
 * w0, left0 and top0. A press picks move or resize, a move applies it, and a release ends it or
 * toggles the list on a plain click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.NativeInterop
{
internal sealed class ShelfWindow : Window
{
    /// <summary>
    /// Start is the first side of the square tile, and Min and Max clamp every size in SetSize.
    /// Edge is both the card corner radius and the width of the resize band in HitEdge.
    /// </summary>
    const double Pad = 40, Start = 180, Min = 140, Max = 720, Edge = 14;
    readonly ThemePalette t;

    /// <summary>
    /// Kept in insertion order, so the last entry is the one drawn on the front card; the list
    /// shows the entries newest first.
    /// </summary>
    readonly List<string> files = new List<string>();
    /// <summary>
    /// Caches 96-pixel row thumbnails by path, null results included, so rows rebuilt by Refresh do
    /// not fetch them again; entries stay after a file is removed.
    /// </summary>
    readonly Dictionary<string, ImageSource> thumbs = new Dictionary<string, ImageSource>();
    readonly Grid tile;
    readonly Border front, back1, back2, close, count, listCard;
    readonly Border pic;
    readonly Canvas clip;
    readonly Viewbox docHost;
    readonly TextBlock countText, header;
    readonly StackPanel rows;

    /// <summary>
    /// ratio is the front thumbnail's width over height, or 1 when there is none. dpi converts
    /// device pixels to WPF units: for example 144 DPI gives 1.5.
    /// </summary>
    double ratio = 1, dpi = 1;
    bool expanded;
    /// <summary>
    /// mode 0 is idle (hover only), 1 is pressed inside the card with a move or click still
    /// undecided, 2 is resizing; edge holds the EL/ER/ET/EB flags found at the press.
    /// </summary>
    int mode, edge;
    Point down;
    double w0, left0, top0;
    /// <summary>
    /// Bit flags, so a corner carries two of them OR-ed together.
    /// </summary>
    const int EL = 1, ER = 2, ET = 4, EB = 8;

    public ShelfWindow(string[] paths, int x, int y)
    {
        t = ThemePalette.CurrentTheme();
        WindowStyle  = WindowStyle.None;
        AllowsTransparency = true;
        Background  = Brushes.Transparent;
        ResizeMode  = ResizeMode.NoResize;
        Topmost      = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily   = ThemePalette.Font;
        AllowDrop    = true;
        // A Graphics for the zero handle reads the desktop DPI; dividing by 96 gives device pixels
        // per WPF unit.
        using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            dpi = g.DpiX / 96.0;

        // the document-back cards (atmosphere)
        back1 = Card();
        back1.RenderTransformOrigin = new Point(.5, .5);
        back1.RenderTransform = new RotateTransform(-7);
        back2 = Card();
        back2.RenderTransformOrigin = new Point(.5, .5);
        back2.RenderTransform = new RotateTransform(5);

        var closeGlyph = WidgetFactory.CreateIconText(WidgetFactory.GClose, 10, Brushes.White);
        close = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
            Child = closeGlyph, Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0), Opacity = 0
        };
        // Handling the press here stops it bubbling to the front card's OnPress, so clicking close
        // never starts a move or resize.
        close.MouseLeftButtonDown += (o, ev) => ev.Handled = true;
        close.MouseLeftButtonUp   += (o, ev) => { ev.Handled = true; Close(); };

        countText = new BaselineTextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold,
                                    Foreground = t.OnAccent, HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center };
        count  = new Border
        {
            MinWidth = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(7, 0, 7, 0), Background = t.Accent,
            Child = countText, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 8, 8)
        };

        docHost = new Viewbox { Margin = new Thickness(0), IsHitTestVisible = false,
                                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var cardContent = new Grid();
        pic = new Border { CornerRadius = new CornerRadius(8), IsHitTestVisible = false,
                             HorizontalAlignment = HorizontalAlignment.Center,
                             VerticalAlignment = VerticalAlignment.Center };
        cardContent.Children.Add(pic);
        cardContent.Children.Add(docHost);
        cardContent.Children.Add(count);
        cardContent.Children.Add(close);

        // the paper clip at the card's top-left corner
        clip = new Canvas { Width = 32, Height = 60, IsHitTestVisible = false,
                              HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                              RenderTransformOrigin = new Point(.5, .5) };
        // The same path is stroked twice: a dark, wider stroke underneath acts as an outline for
        // the lighter, narrower one drawn over it.
        const string clipData = "M8,16 V44 A8,8 0 0 0 24,44 V12 A6,6 0 0 0 12,12 V40 A3.5,3.5 0 0 0 19,40 V18";
        clip.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(clipData),
            Stroke = new SolidColorBrush(Color.FromArgb(150, 40, 48, 58)), StrokeThickness = 4.6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        clip.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(clipData),
            Stroke = new LinearGradientBrush(Color.FromRgb(244, 246, 248), Color.FromRgb(185, 193, 203), 90),
            StrokeThickness = 3.0,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        clip.Effect = new System.Windows.Media.Effects.DropShadowEffect
        { Color = Colors.Black, BlurRadius = 5, ShadowDepth = 2, Direction = 270, Opacity = .3 };

        front = Card();
        front.Child = cardContent;

        // Children paint in order, so the back cards sit under the front card and the clip sits on
        // top of everything.
        tile = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = Colors.Black, BlurRadius = 26, ShadowDepth = 8, Direction = 270, Opacity = .32 }
        };
        tile.Children.Add(back1);
        tile.Children.Add(back2);
        tile.Children.Add(front);
        tile.Children.Add(clip);

        header = new BaselineTextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold,
                                 Foreground = t.Muted, Margin = new Thickness(8, 4, 8, 6), Cursor = Cursors.Hand };
        rows = new StackPanel();
        var listInner = new StackPanel();
        listInner.Children.Add(header);
        listInner.Children.Add(rows);

        listCard = new Border
        {
            CornerRadius = new CornerRadius(16), Background = t.Surface,
            BorderBrush = t.Stroke, BorderThickness = new Thickness(1), Padding = new Thickness(6),
            Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Child = listInner, Visibility = Visibility.Collapsed,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = t.Shadow, BlurRadius = 22, ShadowDepth = 6, Direction = 270,
              Opacity = t.ShadowOpacity }
        };
        // Dragging the header drags every held file; the delegate copies the list at the moment
        // the drag starts.
        AttachDragOut(header, () => files.ToArray());

        var stack = new StackPanel { Margin = new Thickness(Pad) };
        stack.Children.Add(tile);
        stack.Children.Add(listCard);
        Content = stack;

        front.MouseEnter += (o, ev) => close.Opacity = 1;
        // The cursor is only reset when idle, so a resize cursor stays in place while a resize
        // holds capture.
        front.MouseLeave += (o, ev) => { close.Opacity = 0; if (mode == 0) front.Cursor = Cursors.Arrow; };
        front.MouseLeftButtonDown += OnPress;
        front.MouseMove           += OnMove;
        front.MouseLeftButtonUp   += OnRelease;
        front.MouseRightButtonUp  += (o, ev) => Close();
        MouseWheel    += OnWheel;
        KeyDown       += OnKey;
        DragEnter     += OnDragOver;
        DragOver      += OnDragOver;
        DragLeave     += (o, ev) => front.BorderBrush = t.Stroke;
        Drop          += (o, ev) =>
        {
            ev.Handled = true;
            front.BorderBrush = t.Stroke;
            var p = ev.Data.GetDataPresent(DataFormats.FileDrop)
                    ? ev.Data.GetData(DataFormats.FileDrop) as string[] : null;
            if (p != null) AddFiles(p);
        };
        // The side must be set before AddFiles, because Refresh calls SetSize with tile.Width,
        // which is otherwise unset (NaN) and would pass through the clamp.
        tile.Width  = Start;
        tile.Height = Start;
        AddFiles(paths);

        // x and y are screen pixels, and so is the work area, so both are divided by dpi. The
        // window is centred on the point, Math.Min pulls the right or bottom edge back inside, and
        // Math.Max then keeps the left or top edge in. Example with dpi 1, a work area of 0..1920,
        // x=1900 and W=260: 1770 is capped to 1660.
        var area = System.Windows.Forms.Screen
                   .FromPoint(new System.Drawing.Point(x, y)).WorkingArea;
        // The window is the tile plus the margin on both sides: 180 + 2*40 = 260.
        double W = tile.Width + 2 * Pad, H = tile.Height + 2 * Pad;
        Left = Math.Max(area.Left / dpi, Math.Min(area.Right / dpi - W, x / dpi - W / 2));
        Top  = Math.Max(area.Top  / dpi, Math.Min(area.Bottom / dpi - H, y / dpi - H / 2));
    }

    Border Card()
    {
        return new Border
        {
            CornerRadius = new CornerRadius(Edge), Background = t.Surface,
            BorderBrush = t.Stroke, BorderThickness = new Thickness(1)
        };
    }

    // ---------- shelf ----------

    public void AddFiles(string[] paths)
    {
        // Paths that do not exist are skipped. A path already held, in any letter case, is not
        // added again and does not move to the front.
        foreach (var p in paths)
            if ((File.Exists(p) || Directory.Exists(p))
                    && !files.Exists(delegate(string q) { return string.Equals(q, p, StringComparison.OrdinalIgnoreCase); }))
                files.Add(p);
        Refresh();
    }

    void Refresh()
    {
        // Drops files deleted or moved on disk since they were added.
        files.RemoveAll(delegate(string k) { return !File.Exists(k) && !Directory.Exists(k); });
        // Removing the last file this way, or from a row, closes the whole window.
        if (files.Count == 0) { Close(); return; }
        string top = files[files.Count - 1];
        // Only the newest file gets the large thumbnail; when none is available, a document icon
        // is drawn instead.
        BitmapSource img = ThumbnailProvider.GetThumbnail(top, 1400);
        ratio = img != null ? (double)img.PixelWidth / img.PixelHeight : 1;

        pic.Background  = img != null ? new ImageBrush(img) { Stretch = Stretch.Fill } : null;
        pic.Visibility  = img != null ? Visibility.Visible : Visibility.Collapsed;
        docHost.Child   = img != null ? null : CreateDocIcon(top);
        // Re-applies the current side so the picture is resized for the new ratio without moving
        // the window.
        SetSize(tile.Width, false);

        bool multi = files.Count > 1;
        // The first back card shows from two files, the second from three; the badge appears at
        // two.
        back1.Visibility = multi ? Visibility.Visible : Visibility.Hidden;
        back2.Visibility = files.Count > 2 ? Visibility.Visible : Visibility.Hidden;
        count.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        countText.Text = files.Count.ToString();
        // Resetting expanded stops the list from reopening by itself when more files arrive later.
        if (!multi) expanded = false;
        listCard.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;

        header.Text = files.Count + " " + Localization.FileNoun(files.Count);
        // Rows are rebuilt from scratch each time, walking backwards so the newest file is on top.
        rows.Children.Clear();
        for (int i = files.Count - 1; i >= 0; i--)
            rows.Children.Add(CreateRow(files[i]));
    }

    // A simple per-format document page
    Canvas CreateDocIcon(string path)
    {
        // Directories show "DIR"; otherwise the extension, cut to its first four characters, or
        // "FILE" when it is empty.
        string label = Directory.Exists(path) ? "DIR" : ConversionPlanner.GetNormalizedExtension(path);
        if (label.Length > 4) label = label.Substring(0, 4);
        if (label.Length == 0) label = "FILE";
        MediaKind fam;
        // The page takes the colour of its media kind, or a neutral grey when the kind is unknown.
        return FileIconFactory.CreateFileIcon(label
            , ConversionPlanner.TryGetMediaKind(path, out fam) ? ThemePalette.BrushFor(fam)
                                     : new SolidColorBrush(Color.FromRgb(138, 148, 160))
            , t);
    }

    // ---------- shelf rows ----------

    FrameworkElement CreateRow(string path)
    {
        ImageSource img;
        // Looks up the cache first; a miss fetches a 96-pixel thumbnail and stores it even when it
        // is null.
        if (!thumbs.TryGetValue(path, out img))
        {
            img = ThumbnailProvider.GetThumbnail(path, 96);
            thumbs[path] = img;
        }
        FrameworkElement glyph = img != null
            ? (FrameworkElement)new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(8),
                Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill },
                BorderBrush = t.Stroke, BorderThickness = new Thickness(1)
            }
            : new Viewbox { Width = 34, Height = 34, Child = CreateDocIcon(path) };
        glyph.Margin = new Thickness(0, 0, 10, 0);
        var remGlyph = WidgetFactory.CreateIconText(WidgetFactory.GClose, 9, t.Muted);
        var removeBtn = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Brushes.Transparent, Child = remGlyph,
            Cursor = Cursors.Hand, Opacity = 0,
            ToolTip = Localization.Translate("Убрать с полки", "Remove from shelf")
        };
        // Handling the press keeps the row's drag-out from arming. The release removes only this
        // exact path, then Refresh rebuilds the rows and may close the window.
        removeBtn.MouseLeftButtonDown += (o, ev) => ev.Handled = true;
        removeBtn.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs ev)
        {
            ev.Handled = true;
            files.Remove(path);
            Refresh();
        };
        var label = new BaselineTextBlock
        {
            Text = Path.GetFileName(path), FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = t.Text, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Children are added glyph, button, label so that LastChildFill gives the label the
        // remaining width, and its ellipsis trimming applies there.
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(glyph, Dock.Left);
        DockPanel.SetDock(removeBtn, Dock.Right);
        dock.Children.Add(glyph);
        dock.Children.Add(removeBtn);
        dock.Children.Add(label);
        var row = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(6, 5, 4, 5),
            Background = Brushes.Transparent, Child = dock, Cursor = Cursors.Hand
        };
        row.MouseEnter += delegate { row.Background = t.Soft;                       removeBtn.Opacity = 1; };
        row.MouseLeave += delegate { row.Background = Brushes.Transparent;             removeBtn.Opacity = 0; };
        // A row drags only its own file.
        AttachDragOut(row, delegate { return new string[] { path }; });
        return row;
    }

    // ---------- drag out ----------

    // Starts a file drag once the pointer has moved past a small threshold,
    // so a plain click is not taken for a drag.
    void AttachDragOut(FrameworkElement element, Func<string[]> paths)
    {
        // start and armed are captured per call, so each element tracks its own press
        // independently.
        Point start = default(Point);
        bool armed = false;
        element.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs ev)
        {
            start = ev.GetPosition(this);
            armed = true;
        };
        element.MouseLeftButtonUp += delegate { armed = false; };
        element.MouseMove += delegate(object o, MouseEventArgs ev)
        {
            if (!armed || ev.LeftButton != MouseButtonState.Pressed) return;
            Point p = ev.GetPosition(this);
            // Movement under 5 units on both axes, in window coordinates, still counts as a click.
            if (Math.Abs(p.X - start.X) < 5 && Math.Abs(p.Y - start.Y) < 5) return;
            // Disarmed before DoDragDrop, which blocks until the drop ends, so later move events
            // cannot start a second drag.
            armed = false;
            try { DragDrop.DoDragDrop(element, new DataObject(DataFormats.FileDrop, paths()), DragDropEffects.Copy); }
            catch { }
        };
    }


    // ---------- sizing ----------

    void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, as Copy; the accent border lasts until DragLeave or Drop
        // restores the stroke.
        e.Handled = true;
        bool ok = e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        if (ok) front.BorderBrush = t.Accent;
    }

    public void Expand()                        // open the shelf list
    {
        // Same rule as the click toggle: a single file never opens the list.
        if (files.Count > 1)
        {
            expanded = true;
            listCard.Visibility = Visibility.Visible;
        }
    }

    void SetSize(double side, bool keepCentre)
    {
        // Clamped to 140..720. With keepCentre, the window shifts by half the growth; for example
        // 180 to 198 moves Left and Top back by 9.
        side = Math.Max(Min, Math.Min(Max, side));
        if (keepCentre)
        {
            Left -= (side - tile.Width)  / 2;
            Top  -= (side - tile.Height) / 2;
        }
        tile.Width  = side;
        tile.Height = side;
        listCard.Width = side;
        // The picture fits its longer side to 78% of the card. With side 200 and ratio 2, s is 156
        // and the picture is 156 by 78.
        double s = side * 0.78;
        pic.Width   = ratio >= 1 ? s : s * ratio;
        pic.Height  = ratio >= 1 ? s / ratio : s;
        docHost.Width  = side * 0.46;
        docHost.Height = side * 0.56;

        // The clip follows side/Start, held between 0.85 and 1.7; side 360 would give 2 and is
        // capped at 1.7. The margin scales with it so the clip stays on the corner.
        double cs = Math.Max(0.85, Math.Min(1.7, side / Start));
        clip.RenderTransform = new TransformGroup
        {
            Children =
            {
                new ScaleTransform(cs, cs),
                new RotateTransform(-10)
            }
        };
        clip.Margin = new Thickness(18 * cs, -22 * cs, 0, 0);
    }

    int HitEdge(Point point)
    {
        // The point is in the front card's coordinates. The tile is square, so W also serves as
        // the height when testing the bottom band.
        double W = tile.Width;
        // A 44-unit square in the top-right corner never resizes, so the close button stays
        // clickable.
        if (point.X > W - 44 && point.Y < 44) return 0;       // over the close control
        int f = 0;
        if (point.X < Edge)      f |= EL;
        else if (point.X > W - Edge) f |= ER;
        if (point.Y < Edge)      f |= ET;
        else if (point.Y > W - Edge) f |= EB;
        return f;
    }

    static Cursor CursorFor(int edges)
    {
        // Corners are tested first by exact match; a single edge then falls through to a
        // horizontal or vertical cursor.
        if (edges == (ET | EL) || edges == (EB | ER)) return Cursors.SizeNWSE;
        if (edges == (ET | ER) || edges == (EB | EL)) return Cursors.SizeNESW;
        if ((edges & (EL | ER)) != 0) return Cursors.SizeWE;
        if ((edges & (ET | EB)) != 0) return Cursors.SizeNS;
        return Cursors.Arrow;
    }

    Point ScreenPoint(MouseEventArgs e)
    {
        // PointToScreen returns device pixels; dividing by dpi puts the point in the same units as
        // Left and Top.
        var p = PointToScreen(e.GetPosition(this));
        return new Point(p.X / dpi, p.Y / dpi);
    }

    void OnPress(object sender, MouseButtonEventArgs e)
    {
        edge   = HitEdge(e.GetPosition(front));
        down   = ScreenPoint(e);
        w0     = tile.Width;
        left0  = Left;
        top0   = Top;
        // Mouse capture is taken only for a resize, so dragging past the card keeps resizing; a
        // move relies on DragMove instead.
        mode   = edge > 0 ? 2 : 1;
        if (mode == 2) front.CaptureMouse();
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (mode == 0) { front.Cursor = CursorFor(HitEdge(e.GetPosition(front))); return; }

        Point p = ScreenPoint(e);
        double dx = p.X - down.X, dy = p.Y - down.Y;
        if (mode == 1)
        {
            // Within 4 units the gesture may still be a click. Beyond that, mode is cleared before
            // DragMove, which runs until the button is released, so OnRelease sees 0 and does not
            // toggle the list.
            if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return;
            mode = 0;
            try { DragMove(); } catch { }
            return;
        }

        // xx and yy are outward growth: on the left or top edge, moving toward negative
        // coordinates enlarges the card. A corner uses the larger one. Top-left with dx=-30 and
        // dy=-10 gives xx=30, yy=10, so d=30.
        double xx = (edge & (EL | ER)) != 0 ? (((edge & EL) != 0) ? -dx : dx) : 0;
        double yy = (edge & (ET | EB)) != 0 ? (((edge & ET) != 0) ? -dy : dy) : 0;
        double d  = (edge & (EL | ER)) == 0 ? yy : ((edge & (ET | EB)) == 0 ? xx : (Math.Abs(xx) > Math.Abs(yy) ? xx : yy));
        SetSize(w0 + d, false);
        // For left and top edges the window shifts by the actual growth, measured after clamping,
        // so the opposite side stays put. For example w0 200 grown to 230 gives Left = left0 - 30.
        if ((edge & EL) != 0) Left = left0 + (w0 - tile.Width);
        if ((edge & ET) != 0) Top  = top0  + (w0 - tile.Width);
    }

    void OnRelease(object sender, MouseButtonEventArgs e)
    {
        // mode is copied and cleared first, so every release ends the gesture, whatever path
        // follows.
        int f = mode;
        mode = 0;
        if (f == 2) { front.ReleaseMouseCapture(); return; }
        // Only a click that never passed the move threshold toggles the list, and only with more
        // than one file.
        if (f == 1 && files.Count > 1)
        {
            expanded = !expanded;
            listCard.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel event scales by 10%, up to grow and down to shrink, whatever the size of
        // Delta, keeping the centre in place.
        double f = e.Delta > 0 ? 1.1 : 1 / 1.1;
        SetSize(tile.Width * f, true);
    }

    // ---------- misc ----------
    void OnKey(object sender, KeyEventArgs e)        { if (e.Key == Key.Escape) Close(); }
}
}
