/*
 * Code-behind for the start screen: it shows three score gauges read from the shared analysis JSON
 * file and turns quick-action button clicks into tab switches on the parent window. The
 * constructor loads the gauges once, and RefreshDashboardGauges reruns the same load after a new
 * analysis has been saved. Each click handler passes a fixed header string to NavigateToTab, which
 * looks the tab up in the parent's tab control and either selects it or, if it is disabled, shows
 * a license notice.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Interaction logic for StartScreenTab.xaml
    /// </summary>
    public partial class StartScreenTab : UserControl
    {
        /// <summary>
        /// Parent window that holds the tab control; NavigateToTab does nothing while it is null.
        /// </summary>
        private MainWindow main = null;

        public StartScreenTab(MainWindow parent)
        {
            InitializeComponent();
            main = parent;
            // Runs after InitializeComponent because it writes to the gauge and text elements
            // created there.
            LoadDashboardScoresFromJson();
        }

        /// <summary>
        /// Lädt die letzten Scores aus der gemeinsamen JSON-Datei
        /// (<c>%LocalAppData%\WawiCreatorSuite\shop_analyse_result.json</c>).
        /// Wenn keine Datei existiert, werden alle Scores auf 0 gesetzt und der
        /// Hinweistext „Noch keine Analyse" angezeigt.
        /// </summary>
        private void LoadDashboardScoresFromJson()
        {
            // Any read, JSON or gauge error is logged and swallowed, so a damaged file leaves the
            // start screen usable with whatever the gauges showed before.
            try
            {
                string path = ShopAnalyseResultStore.GetResultFilePath();
                if (!File.Exists(path))
                {
                    // No file means no analysis has run yet, so all three gauges drop to 0 without
                    // animation.
                    DashboardGaugeGesamt.SetScore(0, animate: false);
                    DashboardGaugeSeoText.SetScore(0, animate: false);
                    DashboardGaugeDaten.SetScore(0, animate: false);
                    GaugeLastAnalysisText.Text = "Noch keine Analyse durchgeführt";
                    return;
                }

                // Reads the file directly instead of through LoadResult; if the JSON holds null,
                // the gauges and text keep their current values.
                var data = JsonSerializer.Deserialize<ShopAnalyseResultData>(File.ReadAllText(path));
                if (data != null)
                {
                    DashboardGaugeGesamt.SetScore(data.GesamtScore, animate: false);
                    DashboardGaugeSeoText.SetScore(data.SeoTextScore, animate: false);
                    DashboardGaugeDaten.SetScore(data.DatenScore, animate: false);

                    // The channel is added only when set, so a value X becomes " (X)" after "Uhr",
                    // and an empty value leaves the line ending at "Uhr".
                    string channelInfo = string.IsNullOrEmpty(data.Ausgabekanal)
                        ? ""
                        : $" ({data.Ausgabekanal})";
                    // Day.month.year, then hours:minutes on a 24-hour clock.
                    GaugeLastAnalysisText.Text =
                        $"Letzte Analyse: {data.Zeitstempel:dd.MM.yyyy, HH:mm} Uhr{channelInfo}";
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Fehler beim Laden der Dashboard-Scores: {ex.Message}", SeverityLevel: 1, ex: ex, FunctionContext: "Methode: LoadDashboardScoresFromJson", ClassContext: "Klasse: StartScreenTab");
            }
        }

        /// <summary>
        /// Öffentliche Methode, um die Dashboard-Gauges von außen (z. B. nach einer neuen
        /// Analyse) neu zu laden.
        /// </summary>
        public void RefreshDashboardGauges()
        {
            LoadDashboardScoresFromJson();
        }

        // Quick-Action-Buttons im Start-Bereich
        private void WawiWriteArticleButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Produkttexte");
        }

        private void WawiWriteBatchArticleButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Produkttexte – Batch");
        }

        private void WawiWriteCatButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Kategorietexte");
        }

        /// <summary>
        /// Opens the same tab as WawiWriteArticleButton, just as CategoryReadinessButton shares
        /// Kategorietexte with WawiWriteCatButton.
        /// </summary>
        private void SeoAiReadinessButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Produkttexte");
        }

        private void CategoryReadinessButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Kategorietexte");
        }

        private void ShopAnalyseButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Shop-Analyse");
        }

        private void WawiCutButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Bilder freistellen");
        }

        private void WawiPicKatButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Bilder zu Kategorien");
        }

        private void HtmlCleanButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("HTML-Bereinigung");
        }

        private void LayoutDesignButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Layout & Design");
        }

        private void ContentPlanerButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Content-Planer");
        }

        private void AttributeExtractorButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Attribute extrahieren");
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Einstellungen");
        }

        private void SubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Abo");
        }

        private void UpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Updates");
        }

        /// <summary>
        /// Navigiert zum Shop-Analyse-Tab
        /// </summary>
        private void OpenShopAnalyseButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToTab("Shop-Analyse");
        }

        /// <summary>
        /// Wechselt im MainWindow.tabs auf den TabItem mit dem angegebenen Header-Text.
        /// </summary>
        private void NavigateToTab(string tabHeader)
        {
            // The header must match the text exactly, case included; the first match ends the
            // search and an unknown header changes nothing.
            if (main?.tabs != null)
            {
                foreach (TabItem item in main.tabs.Items)
                {
                    if (item.Header.ToString() == tabHeader)
                    {
                        // A disabled tab is not selected; the user is told to activate the license
                        // and connect the database instead.
                        if (item.IsEnabled==false)
                        {
                            main?.ShowGlobalProgressInfo("Lizenz erforderlich", "Dieser Bereich ist nicht verfügbar.", "Bitte aktiviere zuerst deine Lizenz und stelle eine Datenbankverbindung her.");
                            return;
                        }
                        else{
                            // Selects by the matched item's position in Items.
                            main.tabs.SelectedIndex = main.tabs.Items.IndexOf(item);
                            return;
                        }

                    }
                }
            }
        }
    }
}
