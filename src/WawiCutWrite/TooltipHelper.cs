/*
 * Builds a round blue WPF info badge that shows a white "ℹ", takes the given text as its tooltip
 * and uses the help cursor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelnoTo.WawiCutWrite
{
    public static class TooltipHelper
    {
        public static Border CreateInfoIcon(string tooltipText, double size = 24)
        {
            // A corner radius of half the size makes the square a circle; at the default 24 the
            // radius is 12 and the glyph font size is 14.4.
            var border = new Border
            {
                Width = size,
                Height = size,
                Background = new SolidColorBrush(Color.FromRgb(33, 150, 243)), // Standard-Blau der Infoboxen
                CornerRadius = new CornerRadius(size / 2),
                Margin = new Thickness(5, 0, 0, 0),
                ToolTip = tooltipText,
                Cursor = System.Windows.Input.Cursors.Help
            };

            var textBlock = new TextBlock
            {
                Text = "ℹ",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White,
                FontSize = size * 0.6,
                FontWeight = FontWeights.Bold
            };

            border.Child = textBlock;
            return border;
        }
    }
}
