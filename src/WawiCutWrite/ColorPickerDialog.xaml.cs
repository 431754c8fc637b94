/*
 * Keeps three RGB sliders, a hex text box and a preview swatch in step. Each change handler writes
 * to the other side while the updating flag is set, so the change event that the write raises
 * returns at once instead of writing back. The constructor seeds the box and runs the text handler
 * itself, so the sliders and the preview start at the initial colour. OK builds the result from
 * the slider values, not from the typed text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>Lets the user pick a colour with three sliders or a hex value; SelectedHex is #rrggbb.</summary>
    public partial class ColorPickerDialog : Window
    {
        /// <summary>
        /// Re-entrancy guard: true only while one handler sets the other control's value.
        /// </summary>
        private bool updating;

        public string SelectedHex { get; private set; }

        public ColorPickerDialog(string initialHex)
        {
            InitializeComponent();
            HexBox.Text = initialHex;
            // Calling the handler directly pushes the initial value to the sliders and the
            // preview; if it does not parse, the sliders keep the values they already have.
            HexBox_TextChanged(null, null);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // HexBox can still be null when a slider reports a value while InitializeComponent is
            // running.
            if (updating || HexBox == null) return;
            var color = Color.FromRgb((byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
            updating = true;
            // x2 gives two lowercase hex digits per channel, e.g. 255, 128, 0 → #ff8000.
            HexBox.Text = $"#{color.R:x2}{color.G:x2}{color.B:x2}";
            updating = false;
            Preview.Background = new SolidColorBrush(color);
        }

        private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (updating) return;
            try
            {
                // ColorConverter also accepts colour names and forms with alpha; only R, G and B
                // are copied to the sliders, so any alpha is dropped.
                var color = (Color)ColorConverter.ConvertFromString(HexBox.Text.Trim());
                updating = true;
                (RedSlider.Value, GreenSlider.Value, BlueSlider.Value) = (color.R, color.G, color.B);
                updating = false;
                Preview.Background = new SolidColorBrush(color);
            }
            catch (FormatException)
            {
                // Half-typed values keep the last colour.
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Taken from the sliders, so the result is always #rrggbb; the byte cast truncates,
            // e.g. 127.9 → 7f.
            SelectedHex = $"#{(byte)RedSlider.Value:x2}{(byte)GreenSlider.Value:x2}{(byte)BlueSlider.Value:x2}";
            DialogResult = true;
        }
    }
}
