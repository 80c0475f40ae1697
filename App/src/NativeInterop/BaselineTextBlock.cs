/*
 * Lifts text so the centre of the theme font's capital letters sits at the middle of the line box,
 * by translating the element upward. The shift is a font-relative fraction scaled by the element's
 * font size and snapped to half pixels. Overridden font size and family metadata re-run the shift
 * on every change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.NativeInterop {
    internal class BaselineTextBlock : TextBlock {
        /// <summary>
        /// Measured once per process from the theme font, not the element's own family: the
        /// distance from the line top to the cap-height centre, minus half the line spacing, in
        /// ems. It falls back to 0 if no glyph typeface is found or measuring throws.
        /// </summary>
        private static readonly double Lift = MeasureLift();
        /// <summary>
        /// NaN never equals any computed value, so the first Apply always assigns a transform.
        /// </summary>
        private double applied = double.NaN;
        static BaselineTextBlock() {
            var o = FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits;
            // The default value stays as in TextBlock, and the added callback reapplies the shift
            // whenever the font size changes.
            TextBlock.FontSizeProperty.OverrideMetadata(typeof(BaselineTextBlock), new FrameworkPropertyMetadata(TextBlock.FontSizeProperty.GetMetadata(typeof(TextBlock)).DefaultValue, o, (d, e) => ((BaselineTextBlock)d).Apply()));
            TextBlock.FontFamilyProperty.OverrideMetadata(typeof(BaselineTextBlock), new FrameworkPropertyMetadata(TextBlock.FontFamilyProperty.GetMetadata(typeof(TextBlock)).DefaultValue, o, (d, e) => ((BaselineTextBlock)d).Apply()));
        }
        private static double MeasureLift() {
            try {
                FontFamily f = ThemePalette.Font; GlyphTypeface g;
                if (!new Typeface(f, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out g)) return 0;
                return f.Baseline - g.CapsHeight / 2 - f.LineSpacing / 2;
            } catch { return 0; }
        }
        public BaselineTextBlock() { Apply(); }
        private void Apply() {
            string f = FontFamily == null ? "" : FontFamily.Source;
            // Snap to half pixels; icon fonts are left untouched.
            double y = f.Contains("Icons") || f.Contains("MDL2") ? 0 : System.Math.Round(FontSize * Lift * 2, System.MidpointRounding.AwayFromZero) / 2;
            // For FontSize 13 and Lift 0.1: 13 × 0.1 × 2 = 2.6 rounds to 3, giving y = 1.5 pixels.
            // An unchanged y skips reassigning the transform.
            if (y == applied) return;
            applied = y;
            // A negative Y moves the text up. A render transform leaves the measured layout size
            // unchanged.
            RenderTransform = y == 0 ? Transform.Identity : new TranslateTransform(0, -y);
        }
    }
}
