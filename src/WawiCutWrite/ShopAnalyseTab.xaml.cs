/*
 * Runs a shop-wide analysis for the output channel and language picked in two combo boxes, then
 * shows, stores and passes on the result. The constructor loads the last stored result, if there
 * is one, so the tab has data before any new run. EnableButtons fills the filter boxes from the
 * main window's database connection. A click loads article facts off the UI thread, scores them,
 * adds the channel and language names, saves the result, shows it and asks the start tab to
 * refresh its gauges. Show puts a result onto three gauges, an info line and a list of labelled
 * counts.
 */
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// "Shop-Analyse": checks the articles of a channel and language for text and data gaps, shows
    /// the scores and counts, saves the result and refreshes the dashboard.
    /// </summary>
    public partial class ShopAnalyseTab : UserControl
    {
        /// <summary>
        /// The main window supplies the database connection, the shop URL, the progress overlay and
        /// the start tab.
        /// </summary>
        private readonly MainWindow main;

        public ShopAnalyseTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
            try
            {
                // A stored result that cannot be read is logged at level 2, and the tab starts
                // empty instead of failing to construct.
                var last = ShopAnalyseResultStore.LoadResult();
                if (last != null) Show(last);
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Letzte Shop-Analyse nicht lesbar: " + ex.Message, 2, "", ex, "Methode: ShopAnalyseTab", "Klasse: ShopAnalyseTab");
            }
        }

        public void EnableButtons()
        {
            // Dispatcher.Invoke lets this be called from a non-UI thread. The start button is
            // enabled only after the filters fill without throwing, so a failed load leaves it
            // disabled.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    Controls.ArticlePicker.FillFilters(OutputChannelFilterComboBox, LanguageFilterComboBox, main.settingsTab.DbConnection);
                    StartAnalyseButton.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    Logger.WriteLog($"Fehler beim Laden der Filter-Optionen: {ex.Message}", 1, "", ex, "Methode: EnableButtons", "Klasse: ShopAnalyseTab");
                }
            });
        }

        private async void StartAnalyseButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, a default channel with Plattform 1 and a default language
            // with Id 1 are used, so a run never needs a choice first.
            var channel = OutputChannelFilterComboBox.SelectedItem as OutputChannelItem ?? new OutputChannelItem { Name = "JTL-Wawi", Plattform = 1 };
            var language = LanguageFilterComboBox.SelectedItem as FilterItem ?? new FilterItem { Id = 1, Name = "Deutsch" };
            var conn = main.settingsTab.DbConnection;
            // The channel's own base URL is used. Only when it is null, empty or whitespace does
            // the URL from the settings tab take its place.
            string shopUrl = string.IsNullOrWhiteSpace(channel.ShopBaseUrl) ? main.settingsTab.GetShopUrl() : channel.ShopBaseUrl;
            // Stays disabled for the whole run so two analyses cannot overlap; the finally block
            // enables it again, even after a failure.
            StartAnalyseButton.IsEnabled = false;
            main.ShowGlobalProgressCustom(true, "Shop wird analysiert", "Alle Artikel des Ausgabekanals werden geprüft.", "Analyse");
            main.SetGlobalProgressStep(1);
            try
            {
                // Only the database load runs on a thread-pool thread. After the await, the
                // calculation, saving and UI updates continue on the UI thread.
                var facts = await Task.Run(() => ErpData.LoadShopArticleFacts(conn, language.Id, channel.Plattform, channel.Shop));
                var result = ShopAnalyseCalculator.Analyse(facts, shopUrl);
                // The names are set after Analyse and before SaveResult, so both the stored result
                // and the info line carry them.
                result.Ausgabekanal = channel.Name;
                result.Sprache = language.Name;
                ShopAnalyseResultStore.SaveResult(result);
                Show(result);
                main.startTab.RefreshDashboardGauges();
                main.SetGlobalProgressDone();
                main.ShowGlobalProgressSuccess("Shop-Analyse abgeschlossen", $"{result.ArtikelGesamt} Artikel geprüft", $"Gesamtscore: {result.GesamtScore}/100");
            }
            catch (Exception ex)
            {
                // An exception in any step skips the steps after it. If the failure comes before
                // Show, the gauges keep the previous result; if it comes before SaveResult,
                // nothing is stored.
                main.ShowGlobalProgressError("Fehler bei der Shop-Analyse", ex.Message);
                Logger.WriteLog("Fehler bei der Shop-Analyse: " + ex.Message, 1, "", ex, "Methode: StartAnalyseButton_Click", "Klasse: ShopAnalyseTab");
            }
            finally
            {
                StartAnalyseButton.IsEnabled = true;
            }
        }

        private void Show(ShopAnalyseResultData r)
        {
            GaugeGesamt.SetScore(r.GesamtScore);
            GaugeSeoText.SetScore(r.SeoTextScore);
            GaugeDaten.SetScore(r.DatenScore);
            AnalyseInfoText.Text = $"{r.ArtikelGesamt} Artikel, {r.Ausgabekanal}, {r.Sprache}, {r.Zeitstempel:dd.MM.yyyy HH:mm}";
            // The labels include the calculator's threshold constants, so they change when the
            // thresholds do. An index initializer overwrites on a repeated key, so two identical
            // labels would silently drop one count.
            CountsList.ItemsSource = new Dictionary<string, int>
            {
                ["Ohne Title Tag"] = r.OhneTitle, [$"Title kürzer als {ShopAnalyseCalculator.TitleMinChars} Zeichen"] = r.TitleZuKurz,
                [$"Title länger als {ShopAnalyseCalculator.TitleMaxChars} Zeichen"] = r.TitleZuLang,
                ["Ohne Meta Description"] = r.OhneMeta, [$"Meta kürzer als {ShopAnalyseCalculator.MetaMinChars} Zeichen"] = r.MetaZuKurz,
                [$"Meta länger als {ShopAnalyseCalculator.MetaMaxChars} Zeichen"] = r.MetaZuLang, ["Title gleich Meta"] = r.DuplicateTitleMeta,
                ["Ohne Kurzbeschreibung"] = r.OhneKurzbeschreibung, [$"Kurzbeschreibung unter {ShopAnalyseCalculator.KurzbeschreibungMinWords} Wörtern"] = r.KurzbeschreibungZuKurz,
                ["Ohne Langbeschreibung"] = r.OhneLangbeschreibung, [$"Langbeschreibung unter {ShopAnalyseCalculator.LangbeschreibungMinWords} Wörtern"] = r.LangbeschreibungZuKurz,
                ["Ohne H2-Überschriften"] = r.OhneH2Tags, ["Ohne interne Links"] = r.OhneInterneLinks, ["Ohne FAQ-Block"] = r.OhneFaq,
                ["Ohne Bilder"] = r.OhneBilder, ["Ohne EAN"] = r.OhneEan, ["Ohne Hersteller"] = r.OhneHersteller,
                ["Ohne Gewicht"] = r.OhneGewicht, ["Ohne Maße"] = r.OhneMasse
            };
        }
    }
}
