/*
 * Builds a row of clickable labelled pills inside a rounded track and highlights the pill at the
 * selected index by swapping theme brushes. A click calls SetSelected with notification, which
 * repaints every pill and then invokes the subscribed handlers. The constructor selects the
 * initial index without notifying. Handlers are merged into one delegate through the add and
 * remove methods.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.NativeInterop {
    // Segmented control: shared track, highlighted selection pill.
    internal sealed class SegmentedSelector : Border {
        /// <summary>
        /// This is written only by SetSelected and is not range-checked, so an index outside the
        /// labels highlights no pill but is still stored and reported.
        /// </summary>
        public int Selected;
        private readonly Border[] items;
        private readonly TextBlock[] texts;
        private readonly ThemePalette palette;
        private Action<int> Changed;
        public SegmentedSelector(string[] labels, int selected, ThemePalette theme) {
            palette = theme;
            Background = palette.Soft;
            CornerRadius = new CornerRadius(18);
            Padding = new Thickness(3);
            Height = 36;
            HorizontalAlignment = HorizontalAlignment.Left;
            var p = new StackPanel{Orientation = Orientation.Horizontal};
            items = new Border[labels.Length];
            texts = new BaselineTextBlock[labels.Length];
            for (int i = 0; i < labels.Length; i++) {
                // Copying the loop variable gives each click handler its own index.
                int j = i;
                texts[i] = new BaselineTextBlock{Text = labels[i], FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center};
                items[i] = new Border{Height = 30, CornerRadius = new CornerRadius(15),
                    Padding = new Thickness(12,0,12,0), Child = texts[i], Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent};
                items[i].MouseLeftButtonDown += (sender, e) => SetSelected(j, true);
                p.Children.Add(items[i]);
            }
            Child = p;
            // Passing false means the initial selection raises no change notification.
            SetSelected(selected, false);
        }
        public void SetSelected(int index, bool notify) {
            Selected = index;
            for (int i = 0; i < items.Length; i++) {
                // The selected pill inverts the palette, using the text brush as its background
                // and the surface brush as its foreground.
                items[i].Background = i == index ? palette.Text : Brushes.Transparent;
                texts[i].Foreground = i == index ? palette.Surface : palette.Text;
            }
            if (notify && Changed != null) Changed(index);
        }
        /// <summary>
        /// Delegate.Combine accepts a null Changed. Adding the same handler twice makes it run
        /// twice per change.
        /// </summary>
        public void AddChangedHandler(Action<int> handler) { Changed = (Action<int>)Delegate.Combine(Changed, handler); }
        public void RemoveChangedHandler(Action<int> handler) { Changed = (Action<int>)Delegate.Remove(Changed, handler); }
    }
}
