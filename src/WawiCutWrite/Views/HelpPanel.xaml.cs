/*
 * Shows a tab's help text by looking up its key in a dictionary read from an embedded resource
 * whose name ends with "help.json". All panels share this dictionary, and it is loaded once, on
 * first use. The close button only raises CloseRequested; hiding the panel is left to the host.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite.Views
{
    /// <summary>
    /// Side panel with the help text of the current tab (texts from the embedded help.json, by key).
    /// </summary>
    public partial class HelpPanel : UserControl
    {
        private static readonly Lazy<Dictionary<string, string>> Texts = new(() =>
        {
            var assembly = Assembly.GetExecutingAssembly();
            // First throws when no resource name matches. That exception appears on the first
            // access to Texts.Value.
            var name = assembly.GetManifestResourceNames().First(n => n.EndsWith("help.json"));
            using var stream = assembly.GetManifestResourceStream(name);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        });

        public event EventHandler CloseRequested;

        public HelpPanel()
        {
            InitializeComponent();
        }

        public void ShowHelpFor(string header, string key)
        {
            HelpTitle.Text = header;
            HelpText.Text = Texts.Value.TryGetValue(key, out var text) ? text : "Für diesen Bereich gibt es noch keine Hilfe.";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
