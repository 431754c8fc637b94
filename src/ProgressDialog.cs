/*
 * Builds a fixed-size, screen-centred WPF window in code with a bold wait message above an
 * indeterminate progress bar; no member is exposed to change the text or the bar.
 */
using System.Windows;
using System.Windows.Controls;

public class ProgressDialog : Window
{
    public ProgressDialog()
    {
        Title = "Verarbeitung läuft...";
        Width = 400;
        Height = 150;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;

        var stackPanel = new StackPanel
        {
            Margin = new Thickness(20),
            VerticalAlignment = VerticalAlignment.Center
        };

        var textBlock = new TextBlock
        {
            Text = "Bitte warten...",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 20)
        };

        // Indeterminate mode animates without a value, since the dialog receives no progress
        // figures.
        var progressBar = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 20
        };

        stackPanel.Children.Add(textBlock);
        stackPanel.Children.Add(progressBar);
        Content = stackPanel;
    }
}
