/*
 * Builds the app's small WPF visuals in code: icon glyph text and outlines from the Segoe icon
 * fonts, the logo, a footer credit, pill buttons, muted labels and a page-shaped file icon. Most
 * colours come from a ThemePalette or a brush that the caller passes in, so the same factories
 * work for dark and light themes. Geometries built here are frozen. The logo geometry is built
 * once at type initialisation and shared by every Path that CreateLogo returns. Each call returns
 * a new, unparented element for the caller to place in its own tree.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace App.NativeInterop
{
internal static class WidgetFactory
{
    // Segoe MDL2 / Fluent private-use codepoints.
    public const string GClose = "\uE8BB";
    public const string GChevronDown = "\uE70D";
    public const string GChevronRight = "\uE76C";
    public const string GCheck = "\uE73E";
    public const string GAdd = "\uE710";
    public const string GVolume = "\uE767"; // speaker, the sound settings
    public const string GMoon = "\uE708";   // theme: dark
    public const string GSun = "\uE706";    // theme: light
    public const string GContrast = "\uE793"; // theme: follow the system
    public const string GGlobe = "\uE774";  // app language
    public const string GPicture = "\uEB9F"; // pictures
    public const string GError = "\uE711";  // the "no" X
    public const string GSettings = "\uE713"; // the gear
    /// <summary>
    /// WPF reads the comma-separated names as a fallback list, so glyphs come from Segoe Fluent
    /// Icons where it has them and from Segoe MDL2 Assets otherwise.
    /// </summary>
    public static readonly FontFamily IconFont = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
    // An icon glyph as text, centred in its box.
    public static TextBlock CreateIconText(string glyph, double size, Brush foreground)
    {
        // The centre alignments centre the glyph inside whatever layout slot the parent gives it,
        // and SnapsToDevicePixels keeps its edges on whole device pixels.
        return new BaselineTextBlock()
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = size,
            Foreground = foreground,
            FontWeight = FontWeights.Normal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
    }
    // The glyph's outline, with its ink centred in a box of the given size.
    public static Geometry CreateTextGeometry(string glyph, double size, double box)
    {
        // The invariant culture and left-to-right flow keep the outline independent of the user's
        // UI language; the black brush only satisfies the constructor, since only the geometry is
        // used.
        FormattedText formatted = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(IconFont, System.Windows.FontStyles.Normal, FontWeights.Normal, System.Windows.FontStretches.Normal), size, Brushes.Black);
        // Built at the origin, the outline's Bounds give the ink's actual offset and size rather
        // than the font's line box.
        Geometry geometry = formatted.BuildGeometry(new Point(0, 0));
        Rect bounds = geometry.Bounds;
        // Shifts the ink so its centre lands at box/2, rounded to 0.1; with box 16 and ink 10 wide
        // starting at X 2, the x shift is (16 − 10) / 2 − 2 = 1. An empty glyph has empty bounds
        // and stays untransformed.
        if (!bounds.IsEmpty) geometry.Transform = new TranslateTransform(Math.Round((box - bounds.Width) / 2 - bounds.X, 1), Math.Round((box - bounds.Height) / 2 - bounds.Y, 1));
        // The transform must be set before Freeze, because a frozen geometry can't be changed;
        // once frozen it can be shared between elements and threads.
        geometry.Freeze();
        return geometry;
    }
    // The app logo: two outlines joined by a union into one filled silhouette.
    static readonly Geometry LogoGeometry = BuildLogoGeometry();
    static Geometry BuildLogoGeometry()
    {
        Geometry left = Geometry.Parse("M13.2217,7.99196 L9.20953,4.35156 L2.05825,13.5671 L2.05883,13.5676 L0.613431,15.4303 C0.274845,15.8666 0.331939,16.5211 0.740955,16.8923 L3.88892,19.7485 L4.13678,19.9707 L7.95851,19.9849 L9.20375,20.0029 L6.08358,17.1906 L13.2217,7.99196 Z");
        Geometry right = Geometry.Parse("M12.5816,0.010394 L12.5805,0.007503 L9.16602,4.40761 L12.5827,8.82578 L12.5914,8.81857 L19.0949,17.1993 L16.0332,19.9773 L18.8099,19.9773 L20.1663,19.9805 L20.6185,19.9805 L21.0177,19.9769 L21.0774,19.9256 L21.1879,19.8253 L21.6299,19.4243 L24.4254,16.8878 C24.8344,16.5167 24.8915,15.8622 24.5529,15.4259 L23.1078,13.5636 L23.1095,13.562 L16.5962,5.16869 L16.5941,5.17067 L12.5816,0 L12.5816,0.010394 Z");
        // Union with a null transform merges the overlapping middle of the two shapes into a
        // single outline, so one fill covers the whole mark.
        Geometry logo = Geometry.Combine(left, right, GeometryCombineMode.Union, null);
        logo.Freeze();
        return logo;
    }
    /// <summary>
    /// The width keeps the logo's 25.17 by 20 aspect, so height 12 gives width 15.102;
    /// Stretch.Uniform then scales the shared geometry into that box.
    /// </summary>
    public static System.Windows.Shapes.Path CreateLogo(Brush fill, double height) { return new System.Windows.Shapes.Path() { Data = LogoGeometry, Fill = fill, Stretch = Stretch.Uniform, Height = height, Width = height * 25.17 / 20, VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true }; }

    // A small credit line: the logo next to a muted caption.
    public static FrameworkElement CreateFooter(ThemePalette theme)
    {
        // Opacity on the panel dims the logo and the caption together, on top of the Muted brush.
        StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(CreateLogo(theme.Muted, 12));
        panel.Children.Add(new BaselineTextBlock() { Text = "Made by Solvolor", FontSize = 12, Foreground = theme.Muted, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    // Pill buttons: plain text on a rounded background.
    public static Border CreateButton(string text, bool primary, ThemePalette theme, Action click)
    {
        // Primary buttons pair OnAccent text with an Accent fill; other buttons use Text on Soft.
        BaselineTextBlock label = new BaselineTextBlock() { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = primary ? theme.OnAccent : theme.Text, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        Border pill = new Border()
        {
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(20, 0, 20, 0),
            Background = primary ? theme.Accent : theme.Soft,
            Child = label,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Hover feedback only changes opacity. The action runs when the left button is released
        // over the pill, and a null click throws at that moment.
        pill.MouseEnter += (o, e) => pill.Opacity = 0.85;
        pill.MouseLeave += (o, e) => pill.Opacity = 1;
        pill.MouseLeftButtonUp += (o, e) => click();
        return pill;
    }
    public static TextBlock CreateLabel(string text, ThemePalette theme)
    {
        return new BaselineTextBlock() { Text = text, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = theme.Muted };
    }
}

// A file icon: a page with a folded corner and a coloured label.
internal static class FileIconFactory
{
    /// <summary>
    /// The icon is a fixed 52 by 64 canvas whose children draw in the order they are added, so the
    /// fold overlays the page and the badge sits over both.
    /// </summary>
    public static System.Windows.Controls.Canvas CreateFileIcon(string label, Brush color, ThemePalette theme)
    {
        System.Windows.Controls.Canvas icon = new System.Windows.Controls.Canvas() { Width = 52, Height = 64 };
        // The page has 6-unit rounded corners, and its top-right corner is cut off by a diagonal
        // from (34,0) to (52,18).
        icon.Children.Add(new System.Windows.Shapes.Path() { Fill = theme.Paper, Data = System.Windows.Media.Geometry.Parse("M6,0 h28 l18,18 v40 a6,6 0 0 1 -6,6 H6 a6,6 0 0 1 -6,-6 V6 a6,6 0 0 1 6,-6 z") });
        // Fills the area just inside that diagonal, back to a rounded corner near (34,18), in the
        // Fold brush.
        icon.Children.Add(new System.Windows.Shapes.Path() { Fill = theme.Fold, Data = System.Windows.Media.Geometry.Parse("M34,0 l18,18 H40 a6,6 0 0 1 -6,-6 z") });
        Border badge = new Border() { Width = 42, Height = 18, CornerRadius = new CornerRadius(5), Background = color };
        // A label longer than three characters gets size 10 instead of 11; a null label throws
        // here.
        badge.Child = new BaselineTextBlock() { Text = label, FontSize = label.Length > 3 ? 10 : 11, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Left 5 with width 42 centres the badge across the 52-unit width (5 + 42 + 5).
        System.Windows.Controls.Canvas.SetLeft(badge, 5);
        System.Windows.Controls.Canvas.SetTop(badge, 37);
        icon.Children.Add(badge);
        // Direction 270 casts the shadow straight down; the dark theme uses a stronger shadow,
        // 0.45 against 0.16.
        icon.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = System.Windows.Media.Colors.Black, BlurRadius = 8, ShadowDepth = 2, Direction = 270, Opacity = theme.Dark ? 0.45 : 0.16 };
        return icon;
    }
}
}
