using System.Windows;
using System.Windows.Controls.Primitives;

namespace BelnoTo.WawiCutWrite.Behaviors
{
    /// <summary>
    /// Attached behaviour for a restore ("undo") button: a click raises VersionRestoreRequested with
    /// the version label set on the button, and the tab that listens loads that version.
    /// </summary>
    public static class UndoButtonBehavior
    {
        public static event EventHandler<string> VersionRestoreRequested;

        public static readonly DependencyProperty VersionLabelProperty = DependencyProperty.RegisterAttached(
            "VersionLabel", typeof(string), typeof(UndoButtonBehavior), new PropertyMetadata(null, OnVersionLabelChanged));

        public static string GetVersionLabel(DependencyObject d) => (string)d.GetValue(VersionLabelProperty);

        public static void SetVersionLabel(DependencyObject d, string value) => d.SetValue(VersionLabelProperty, value);

        private static void OnVersionLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ButtonBase button && e.OldValue == null)
                button.Click += (s, _) => RequestRestore(GetVersionLabel(button));
        }

        public static void RequestRestore(string versionLabel) => VersionRestoreRequested?.Invoke(null, versionLabel);
    }
}
