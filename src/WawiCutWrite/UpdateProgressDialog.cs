/*
 * Small fixed-size window, built entirely in code, that shows a title, a 0–100 progress bar and a
 * status line while an update downloads. The constructor sets the window properties and then
 * builds the layout. After that, UpdateProgress and SetStatus may be called from any thread,
 * because both marshal their changes onto the window's dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelnoTo.WawiCutWrite
{
    public class UpdateProgressDialog : Window
    {
        private ProgressBar progressBar;
        private TextBlock statusText;

        public UpdateProgressDialog()
        {
            InitializeWindow();
            CreateContent();
        }

        private void InitializeWindow()
        {
            Title = "WawiCutWrite Update";
            Width = 400;
            Height = 150;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            Topmost = true;
        }

        private void CreateContent()
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(20);

            // Five rows: title, 10-pixel gap, progress bar, 10-pixel gap, status; the Grid.SetRow
            // calls below depend on the indexes 0, 2 and 4.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock titleText = new TextBlock
            {
                Text = "🚀 WawiCutWrite wird aktualisiert...",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 100, 200))
            };
            Grid.SetRow(titleText, 0);
            grid.Children.Add(titleText);

            progressBar = new ProgressBar
            {
                Height = 20,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                Foreground = new SolidColorBrush(Color.FromRgb(0, 150, 50))
            };
            Grid.SetRow(progressBar, 2);
            grid.Children.Add(progressBar);

            statusText = new TextBlock
            {
                Text = "Vorbereitung...",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100))
            };
            Grid.SetRow(statusText, 4);
            grid.Children.Add(statusText);

            Content = grid;
        }

        public void UpdateProgress(double percentage)
        {
            // Invoke blocks the caller until the UI thread has applied the value. WPF coerces
            // values outside 0–100 into the bar's range, while the text shows the raw number, e.g.
            // 42.36 gives "Herunterladen: 42.4%" with the current culture's decimal separator.
            Dispatcher.Invoke(() =>
            {
                progressBar.Value = percentage;
                statusText.Text = $"Herunterladen: {percentage:F1}%";
            });
        }

        public void SetStatus(string status)
        {
            // Replaces the download text until the next UpdateProgress call overwrites it again.
            Dispatcher.Invoke(() =>
            {
                statusText.Text = status;
            });
        }
    }
}
