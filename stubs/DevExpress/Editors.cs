// STAND-IN, not DevExpress: the few DevExpress WPF editors that SettingsTab.xaml uses, built on the
// plain WPF controls, with only the properties and events the program uses. A separate assembly,
// because the XAML namespace URI must come from a referenced assembly.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]

namespace DevExpress.Xpf.Editors
{
    public class TextEdit : TextBox
    {
        public event EventHandler EditValueChanged;

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            EditValueChanged?.Invoke(this, e);
        }
    }

    public class PasswordBoxEdit : ContentControl
    {
        private readonly PasswordBox box = new();

        public PasswordBoxEdit() => Content = box;

        public string Password
        {
            get => box.Password;
            set => box.Password = value;
        }
    }

    public class ToggleSwitch : ToggleButton
    {
    }

    public class CheckEdit : CheckBox
    {
        public event EventHandler EditValueChanged;

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            EditValueChanged?.Invoke(this, e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            EditValueChanged?.Invoke(this, e);
        }
    }

    public class ComboBoxEditItem : ComboBoxItem
    {
    }

    /// <summary>Text is the caption of the selected item; setting it selects the item with that caption.</summary>
    public class ComboBoxEdit : ComboBox
    {
        public new string Text
        {
            get => (SelectedItem as ContentControl)?.Content?.ToString() ?? SelectedItem?.ToString();
            set => SelectedItem = Items.OfType<ContentControl>().FirstOrDefault(i => i.Content?.ToString() == value);
        }
    }

    /// <summary>A number field kept between MinValue and MaxValue.</summary>
    public class SpinEdit : TextBox
    {
        public event EventHandler EditValueChanged;

        public decimal MinValue { get; set; } = decimal.MinValue;
        public decimal MaxValue { get; set; } = decimal.MaxValue;

        public decimal Value
        {
            get => Math.Clamp(decimal.TryParse(base.Text, out var v) ? v : MinValue, MinValue, MaxValue);
            set => base.Text = Math.Clamp(value, MinValue, MaxValue).ToString();
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            EditValueChanged?.Invoke(this, e);
        }
    }
}
