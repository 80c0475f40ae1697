/*
 * Builds a draggable settings dialog whose three panels (sound, theme and language) share one grid
 * cell, and a segmented selector collapses all but the chosen panel. Each control helper keeps its
 * current index in a closure, redraws itself, then calls back with the picked index. Volume and
 * sound-style picks go straight to SoundPlayer. Theme and language picks store the choice, then
 * call the changed callback and the reopen callback with that panel's tab index. A press on a
 * hand-cursor or "nodrag" element is left to that element; a press anywhere else drags the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using App.NativeInterop;
using Localization = App.NativeInterop.Localization;

namespace App.Onboarding
{
    /// <summary>Tabbed settings window: sound, appearance, language.</summary>
    internal sealed class SettingsWindow : ThemedDialog
    {
        /// <summary>
        /// Index of the visible panel; SelectTab rewrites it on every switch.
        /// </summary>
        public int Tab;
        /// <summary>
        /// Content width; the slider rail spans it as 9 + 366 + 9 = 384.
        /// </summary>
        private const double BodyW = 384;
        /// <summary>
        /// Indexed like the tab titles (0 sound, 1 theme, 2 language); SelectTab relies on this
        /// order.
        /// </summary>
        private readonly FrameworkElement[] panels = new FrameworkElement[3];
        /// <summary>
        /// Receives the tab index to show, 1 after a theme pick and 2 after a language pick.
        /// </summary>
        private readonly Action<int> reopen;
        private readonly Action changed;

        public SettingsWindow(int tab, Action<int> onReopen, Action onChanged) : base(Localization.Translate("Настройки", "Settings"))
        {
            reopen = onReopen;
            changed = onChanged;
            body.Width = BodyW;
            // The selector is built before the panels are filled, so SelectTab is first called
            // only after all three panels exist.
            body.Children.Add(BuildTabs(new[] { Localization.Translate("Звук", "Sound"), Localization.Translate("Тема", "Theme"), Localization.Translate("Язык", "Language") }, tab));
            panels[0] = BuildSoundPanel();
            panels[1] = BuildAppearancePanel();
            panels[2] = BuildLanguagePanel();
            // All panels sit in the same cell; collapsed ones take no space, so the grid's height
            // follows the visible panel.
            var content = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            foreach (var panel in panels)
            {
                panel.VerticalAlignment = VerticalAlignment.Top;
                content.Children.Add(panel);
            }

            body.Children.Add(content);
            body.Children.Add(new Border { Height = 1, Background = theme.Stroke, Margin = new Thickness(0, 20, 0, 14) });
            body.Children.Add(WidgetFactory.CreateFooter(theme));
            SelectTab(tab);
            // Window-level press handler; it drags unless the press began on an interactive
            // element.
            MouseLeftButtonDown += OnWindowMouseDown;
        }

        /// <summary>Segmented tab selector; switches which panel is visible.</summary>
        private FrameworkElement BuildTabs(string[] titles, int selected)
        {
            var selector = new SegmentedSelector(titles, selected, theme);
            // The selector reports the clicked segment index, which maps directly onto panels.
            selector.AddChangedHandler(SelectTab);
            return new StackPanel { Children = { selector, new Border { Height = 1, Background = theme.Stroke, Margin = new Thickness(0, 16, 0, 0) } } };
        }

        private void SelectTab(int index)
        {
            Tab = index;
            // For index 1, the theme panel is shown and panels 0 and 2 collapse.
            for (var i = 0; i < panels.Length; i++) panels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }

        private TextBlock SectionLabel(string text, double top)
        {
            var label = WidgetFactory.CreateLabel(text, theme);
            // The first section uses top 0 and later sections use 18, which spaces the groups
            // apart.
            label.Margin = new Thickness(0, top, 0, 10);
            return label;
        }

        private FrameworkElement BuildSoundPanel()
        {
            var panel = new StackPanel();
            // Declared before the slider so its callback can dim the style cards; it is assigned
            // before any pick can occur.
            FrameworkElement cards = null;
            panel.Children.Add(SectionLabel(Localization.Translate("Громкость", "Volume"), 0));
            // Maps slider position to SoundPlayer level: Quiet (position 1) sets level 2 and
            // Normal (position 2) sets level 1. A level outside the array gives IndexOf -1, which
            // BuildSlider clamps to the Off stop.
            var levels = new[] { 0, 2, 1, 3 };   // Off · Quiet · Normal · Loud, left to right
            panel.Children.Add(BuildSlider(new[] { Localization.Translate("Выкл", "Off"), Localization.Translate("Тихо", "Quiet"), Localization.Translate("Обычно", "Normal"), Localization.Translate("Громко", "Loud") }, Array.IndexOf(levels, SoundPlayer.Level), index =>
            {
                SoundPlayer.SetLevel(levels[index]);
                // When sound is off, the style cards fade to 40% and stop taking clicks.
                cards.Opacity = SoundPlayer.On ? 1 : 0.4;
                cards.IsHitTestVisible = SoundPlayer.On;
            }));
            panel.Children.Add(SectionLabel(Localization.Translate("Звук", "Sound"), 18));
            // With no preview, clicking the already selected card calls OnSoundStyle again with
            // the same style.
            cards = BuildCards(new[] { "Soft", "Crisp", "Deep", "Pop", "Tap", "Thud" }, SoundPlayer.Style, 44, null, OnSoundStyle);
            cards.Opacity = SoundPlayer.On ? 1 : 0.4;
            cards.IsHitTestVisible = SoundPlayer.On;
            panel.Children.Add(cards);
            panel.Children.Add(SectionLabel(Localization.Translate("Пример — поводи мышкой по кольцу", "Example — move the mouse around the ring"), 18));
            panel.Children.Add(BuildFormatRing());
            return panel;
        }

        /// <summary>Stepped slider, one stop per label; used for the volume level.</summary>
        private FrameworkElement BuildSlider(string[] labels, int selected, Action<int> pick)
        {
            var count = labels.Length;
            var current = Math.Max(0, selected);
            // The 366-unit rail is split into count - 1 gaps; with four labels, step = 122.
            var step = 366d / (count - 1);
            var track = new Canvas { Width = BodyW, Height = 46, Background = Brushes.Transparent, Cursor = Cursors.Hand };
            var rail = new Border { Width = 366, Height = 4, CornerRadius = new CornerRadius(2), Background = theme.Soft };
            Canvas.SetLeft(rail, 9);
            Canvas.SetTop(rail, 7);
            var fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = theme.Accent };
            Canvas.SetLeft(fill, 9);
            Canvas.SetTop(fill, 7);
            track.Children.Add(rail);
            track.Children.Add(fill);
            var dots = new Ellipse[count];
            var texts = new BaselineTextBlock[count];
            for (var i = 0; i < count; i++)
            {
                dots[i] = new Ellipse { Width = 8, Height = 8, Stroke = theme.Surface, StrokeThickness = 2 };
                // Dot centre is at 9 + i * step; subtracting 4 (half the dot width) centres it on
                // the rail.
                Canvas.SetLeft(dots[i], 9 + (i * step) - 4);
                Canvas.SetTop(dots[i], 5);
                track.Children.Add(dots[i]);
                texts[i] = new BaselineTextBlock
                {
                    Text = labels[i],
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Width = 90,
                    TextAlignment = i == 0 ? TextAlignment.Left : i == count - 1 ? TextAlignment.Right : TextAlignment.Center
                };
                // End labels align to the edges (the last one spans 294 to 384); middle labels are
                // centred on their stop, for example i = 1 gives 9 + 122 - 45 = 86.
                Canvas.SetLeft(texts[i], i == 0 ? 0 : i == count - 1 ? 294 : 9 + (i * step) - 45);
                Canvas.SetTop(texts[i], 28);
                track.Children.Add(texts[i]);
            }

            var knob = new Ellipse { Width = 18, Height = 18, Fill = Brushes.White, Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.35 } };
            Canvas.SetTop(knob, 0);
            track.Children.Add(knob);
            Action updateVisuals = () =>
            {
                // With current = 2, the fill is 244 wide and the knob's left is 244, so its
                // 18-unit width centres on the stop at 253.
                fill.Width = current * step;
                Canvas.SetLeft(knob, 9 + (current * step) - 9);
                for (var index = 0; index < count; index++)
                {
                    // Stops up to and including the current one are accent-filled, and only the
                    // current label uses the text colour.
                    dots[index].Fill = index <= current ? theme.Accent : theme.Muted;
                    texts[index].Foreground = index == current ? theme.Text : theme.Muted;
                }
            };
            Action<double> selectFromPosition = x =>
            {
                // Snaps x to the nearest stop: x = 200 gives (200 - 9) / 122 ≈ 1.57, which rounds
                // to 2, and the result is clamped to 0..count-1. Staying on the same stop fires no
                // callback, so dragging within a stop doesn't repeat pick.
                var index = Math.Max(0, Math.Min(count - 1, (int)Math.Round((x - 9) / step)));
                if (index == current) return;
                current = index;
                updateVisuals();
                pick(index);
            };
            updateVisuals();
            track.MouseLeftButtonDown += (sender, args) =>
            {
                // Capturing keeps MouseMove coming while the pointer leaves the track. Handled
                // stops the press from bubbling to the window's drag handler.
                track.CaptureMouse();
                selectFromPosition(args.GetPosition(track).X);
                args.Handled = true;
            };
            // Moves only count between press and release, while the capture is held.
            track.MouseMove += (sender, args) => { if (track.IsMouseCaptured) selectFromPosition(args.GetPosition(track).X); };
            track.MouseLeftButtonUp += (sender, args) => track.ReleaseMouseCapture();
            return track;
        }

        /// <summary>
        /// Segmented choice. <paramref name="height"/> sizes the cells; <paramref name="preview"/> draws an icon above
        /// each label (themes), omit it for plain text (sounds).
        /// </summary>
        private FrameworkElement BuildCards(string[] labels, int selected, double height, Func<int, UIElement> preview, Action<int> pick)
        {
            var count = labels.Length;
            var current = selected;
            // Three cards per row: (392 - 3 × 8) / 3 ≈ 122.67, so three cards and their 8-unit
            // right margins fill 392 exactly.
            var width = 122.66666666666667;
            // The negative right and bottom margins cancel the last card's margins, so the visible
            // width matches BodyW (392 - 8 = 384).
            var panel = new WrapPanel { Width = 392, Margin = new Thickness(0, 0, -8, -8) };
            var cards = new Border[count];
            var marks = new Ellipse[count];
            Action updateCardStyles = () =>
            {
                for (var index = 0; index < count; index++)
                {
                    cards[index].BorderBrush = index == current ? theme.Accent : theme.Stroke;
                    marks[index].Fill = index == current ? theme.Accent : Brushes.Transparent;
                    marks[index].Stroke = index == current ? theme.Accent : theme.Muted;
                }
            };
            for (var i = 0; i < count; i++)
            {
                var index = i;
                marks[i] = new Ellipse { Width = 10, Height = 10, StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Center };
                var caption = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                caption.Children.Add(marks[i]);
                // The label width is capped so that the mark, the 8-unit gap and the padding still
                // fit inside the card.
                caption.Children.Add(new BaselineTextBlock { Text = labels[i], FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = theme.Text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = width - 44 });
                var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                if (preview != null)
                {
                    content.Children.Add(preview(i));
                    caption.Margin = new Thickness(2, 9, 0, 0);
                }

                content.Children.Add(caption);
                // Preview cards pad the top and stack the icon above the caption; plain cards pad
                // left and right and centre the caption vertically.
                cards[i] = new Border { Width = width, Height = height, CornerRadius = new CornerRadius(12), Background = theme.Soft, BorderThickness = new Thickness(1.5), Padding = preview != null ? new Thickness(8.5, 8.5, 8.5, 0) : new Thickness(12, 0, 8, 0), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand, Child = content };
                if (preview != null) content.VerticalAlignment = VerticalAlignment.Top;
                cards[i].MouseLeftButtonDown += (sender, args) =>
                {
                    // Re-clicking the selected card does nothing for preview cards, but repeats
                    // pick for plain ones.
                    if (current == index)
                    {
                        if (preview == null) pick(index);
                        return;
                    }

                    current = index;
                    updateCardStyles();
                    pick(index);
                };
                panel.Children.Add(cards[i]);
            }

            updateCardStyles();
            return panel;
        }

        /// <summary>Sample ring of file formats; a segment lights up and ticks when hovered.</summary>
        private FrameworkElement BuildFormatRing()
        {
            var labels = new[] { "PNG", "JPG", "WEBP", "PDF", "GIF", "ICO" };
            var canvas = new Canvas { Width = BodyW, Height = 204 };
            var idle = theme.Dark ? theme.Paper : theme.Surface;
            var count = labels.Length;
            // Six labels give sectors of π/3 (60°).
            var sector = 2 * Math.PI / count;
            for (var i = 0; i < count; i++)
            {
                // Angles start at -π/2, which is the top because WPF y grows downward; PNG sits at
                // the top and the rest follow clockwise.
                var middle = -Math.PI / 2 + (i * sector);
                var start = middle - (sector / 2);
                var end = middle + (sector / 2);
                // An angle of asin(3/r) on radius r lies exactly 3 units from the sector boundary,
                // so neighbours are separated by an even 6-unit gap on both arcs.
                var outerInset = Math.Asin(3 / 84.0);
                var innerInset = Math.Asin(3 / 34.0);
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    // Traces the outer arc clockwise, a line inward, then the inner arc back
                    // counterclockwise, closing an annular wedge centred at (192, 102), the canvas
                    // centre.
                    context.BeginFigure(PointOnCircle(192, 102, 84, start + outerInset), true, true);
                    context.ArcTo(PointOnCircle(192, 102, 84, end - outerInset), new Size(84, 84), 0, false, SweepDirection.Clockwise, true, true);
                    context.LineTo(PointOnCircle(192, 102, 34, end - innerInset), true, true);
                    context.ArcTo(PointOnCircle(192, 102, 34, start + innerInset), new Size(34, 34), 0, false, SweepDirection.Counterclockwise, true, true);
                }

                // Frozen because the geometry is never changed after it is built.
                geometry.Freeze();
                var seg = new Path { Data = geometry, Fill = idle, Stroke = theme.Stroke, StrokeThickness = 1, StrokeLineJoin = PenLineJoin.Round };
                // Not hit-testable, so hovering the label still counts as hovering its segment.
                var text = new BaselineTextBlock { Text = labels[i], FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = theme.Text, Width = 50, TextAlignment = TextAlignment.Center, IsHitTestVisible = false };
                // Radius 59 is midway between the inner 34 and the outer 84; the offsets centre
                // the 50-wide label on that point.
                var center = PointOnCircle(192, 102, 59, middle);
                Canvas.SetLeft(text, center.X - 25);
                Canvas.SetTop(text, center.Y - 7);
                seg.MouseEnter += (sender, args) =>
                {
                    seg.Fill = theme.Accent;
                    text.Foreground = theme.OnAccent;
                    // Each entry into a segment plays one tick.
                    SoundPlayer.PlayTick();
                };
                seg.MouseLeave += (sender, args) =>
                {
                    seg.Fill = idle;
                    text.Foreground = theme.Text;
                };
                canvas.Children.Add(seg);
                canvas.Children.Add(text);
            }

            // A 42-unit disc at (171, 81) centres on (192, 102), inside the 34-unit inner radius.
            var hub = new Ellipse { Width = 42, Height = 42, Fill = idle, Stroke = theme.Stroke, StrokeThickness = 1, IsHitTestVisible = false };
            Canvas.SetLeft(hub, 171);
            Canvas.SetTop(hub, 81);
            canvas.Children.Add(hub);
            // The "nodrag" tag keeps OnWindowMouseDown from dragging the window while the ring is
            // hovered.
            return new Border { CornerRadius = new CornerRadius(16), Background = theme.Soft, Child = canvas, Tag = "nodrag" };
        }

        private static Point PointOnCircle(double centerX, double centerY, double radius, double angle)
        {
            return new Point(centerX + (radius * Math.Cos(angle)), centerY + (radius * Math.Sin(angle)));
        }

        private FrameworkElement BuildAppearancePanel()
        {
            var panel = new StackPanel();
            panel.Children.Add(SectionLabel(Localization.Translate("Оформление", "Appearance"), 0));
            // The stored value is clamped to 0..2 so IndexOf always finds it; the default 2
            // selects the Dark card.
            var modes = new[] { 2, 1, 0 };  // Dark · Light · Auto, left to right
            var selected = Array.IndexOf(modes, Math.Max(0, Math.Min(2, RegistrySettings.ReadSetting("Theme", 2))));
            panel.Children.Add(BuildCards(new[] { Localization.Translate("Тёмная", "Dark"), Localization.Translate("Светлая", "Light"), Localization.Translate("Авто", "Auto") }, selected, 104, ThemeIcon, index =>
            {
                RegistrySettings.WriteSetting("Theme", modes[index]);
                changed();
                // Stores the mode first, so the changed callback and the reopened window see the
                // new value.
                reopen(1);
            }));
            return panel;
        }

        private UIElement ThemeIcon(int index)
        {
            // Icons follow card positions: 0 gets the moon, 1 the sun and 2 the contrast glyph.
            var icon = WidgetFactory.CreateIconText(index == 1 ? WidgetFactory.GSun : index == 0 ? WidgetFactory.GMoon : WidgetFactory.GContrast, 26, theme.Text);
            return new Border { Height = 52, Child = icon, Margin = new Thickness(0, 4, 0, 0) };
        }

        private FrameworkElement BuildLanguagePanel()
        {
            return new StackPanel { Children = { SectionLabel(Localization.Translate("Язык программы", "App language"), 0), BuildDropdown(Localization.Names, Localization.Lang, OnLanguagePicked) } };
        }

        /// <summary>Drop-down list with a rounded, shadowed popup.</summary>
        private FrameworkElement BuildDropdown(string[] items, int selected, Action<int> pick)
        {
            var arrow = WidgetFactory.CreateIconText(WidgetFactory.GChevronDown, 12, theme.Muted);
            arrow.HorizontalAlignment = HorizontalAlignment.Right;
            var header = new Grid();
            // The header text is fixed at build time; a new language reaches the screen through
            // OnLanguagePicked reopening the window.
            header.Children.Add(new BaselineTextBlock { Text = items[selected], FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = theme.Text, VerticalAlignment = VerticalAlignment.Center });
            header.Children.Add(arrow);
            var box = new Border { Width = BodyW, Height = 44, CornerRadius = new CornerRadius(12), Background = theme.Soft, Padding = new Thickness(14, 0, 14, 0), Cursor = Cursors.Hand, Child = header };
            var list = new StackPanel();
            // StaysOpen = false closes the list on any press outside it.
            var popup = new Popup { PlacementTarget = box, Placement = PlacementMode.Bottom, VerticalOffset = 8, HorizontalOffset = 0, AllowsTransparency = true, StaysOpen = false, PopupAnimation = PopupAnimation.Fade };
            for (var i = 0; i < items.Length; i++)
            {
                var index = i;
                var row = new Grid();
                row.Children.Add(new BaselineTextBlock { Text = items[i], FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = theme.Text, VerticalAlignment = VerticalAlignment.Center });
                if (i == selected)
                {
                    var check = WidgetFactory.CreateIconText(WidgetFactory.GCheck, 13, theme.Accent);
                    check.HorizontalAlignment = HorizontalAlignment.Right;
                    row.Children.Add(check);
                }

                var item = new Border { Height = 36, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 0, 10, 0), Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = row };
                item.MouseEnter += (sender, args) => item.Background = theme.Soft;
                item.MouseLeave += (sender, args) => item.Background = Brushes.Transparent;
                item.MouseLeftButtonUp += (sender, args) =>
                {
                    popup.IsOpen = false;
                    // Choosing the already selected item only closes the list.
                    if (index != selected) pick(index);
                };
                list.Children.Add(item);
            }

            // Sets the font explicitly on the list, which is shown inside the popup rather than in
            // the dialog body.
            TextElement.SetFontFamily(list, ThemePalette.Font);
            // The margin leaves transparent room around the border, more below where the downward
            // shadow falls.
            popup.Child = new Border { Width = 200, Margin = new Thickness(12, 12, 12, 20), Padding = new Thickness(4), CornerRadius = new CornerRadius(12), Background = theme.Dark ? theme.Paper : theme.Surface, BorderBrush = theme.Stroke, BorderThickness = new Thickness(1), Child = list, Effect = new DropShadowEffect { Color = theme.Shadow, BlurRadius = 16, ShadowDepth = 5, Direction = 270, Opacity = theme.ShadowOpacity * 0.8 } };
            // A press on the box while the list is open closes it there, so the release that
            // follows leaves it closed.
            var closedByHeader = false;
            // Registered with handledEventsToo so it also runs for already-handled presses; a
            // non-null hit test means the press landed on the box.
            popup.AddHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, new MouseButtonEventHandler((sender, args) => closedByHeader = box.InputHitTest(args.GetPosition(box)) != null), true);
            box.MouseLeftButtonUp += (sender, args) =>
            {
                // Otherwise the release toggles the list open or closed.
                if (!closedByHeader) popup.IsOpen = !popup.IsOpen;
                closedByHeader = false;
            };
            return box;
        }

        private void OnWindowMouseDown(object sender, MouseButtonEventArgs args)
        {
            // Climbs the visual tree, and the logical tree for non-visual nodes such as text
            // elements, checking every ancestor of the pressed element.
            if (args.OriginalSource is DependencyObject node)
                for (; node != null; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
                {
                    // A hand cursor or a "nodrag" tag anywhere up the chain marks an interactive
                    // control, so the window does not move.
                    if (node is FrameworkElement element && (element.Cursor == Cursors.Hand || "nodrag".Equals(element.Tag))) return;
                }

            // Any exception from DragMove, such as one raised when the left button is no longer
            // down, is ignored.
            try { DragMove(); } catch { }
        }

        private static void OnSoundStyle(int style)
        {
            SoundPlayer.SetStyle(style);
        }

        private void OnLanguagePicked(int language)
        {
            // Persists the language before notifying, so the changed callback and the reopened
            // window read the new index.
            Localization.SetLanguage(language);
            changed();
            reopen(2);
        }
    }
}
