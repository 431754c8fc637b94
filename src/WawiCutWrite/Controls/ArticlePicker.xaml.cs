/*
 * A shared article picker. Load stores the main window and fills the output-channel and language
 * combos from the database, with fillingFilters set so the selection handler stays quiet, and then
 * runs one search. After that, a filter change, the Search button or Enter reruns Search with the
 * chosen channel's platform and shop and the chosen language. In single-select mode a chosen row
 * raises ArticleChosen; in multi-select mode callers read SelectedArticles instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite.Controls
{
    /// <summary>
    /// Output channel and language filters, article search and the article list that the article
    /// tabs share.
    /// </summary>
    public partial class ArticlePicker : UserControl
    {
        /// <summary>
        /// Null until Load; Search and ShopBaseUrl check for that.
        /// </summary>
        private MainWindow main;
        /// <summary>
        /// True only while FillFilters sets the combos' sources and indexes, so that filling them
        /// does not start a search per combo.
        /// </summary>
        private bool fillingFilters;

        public event EventHandler<ProductScanResult> ArticleChosen;

        public ArticlePicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Also decides whether ArticleChosen fires, since the selection handler raises it only in
        /// Single mode.
        /// </summary>
        public bool MultiSelect
        {
            get => ArticleTable.SelectionMode == DataGridSelectionMode.Extended;
            set => ArticleTable.SelectionMode = value ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;
        }

        /// <summary>
        /// With nothing selected the picker acts as the JTL-Wawi channel with platform 1.
        /// </summary>
        public OutputChannelItem Channel => OutputChannelFilterComboBox.SelectedItem as OutputChannelItem
                                            ?? new OutputChannelItem { Name = "JTL-Wawi", Plattform = 1 };
        public int KPlattform => Channel.Plattform;
        public int KShop => Channel.Shop;
        /// <summary>
        /// Language id 1 is used when no language is selected.
        /// </summary>
        public int KSprache => (LanguageFilterComboBox.SelectedItem as FilterItem)?.Id ?? 1;

        /// <summary>The shop address for article links: the channel's, else the one in the settings.</summary>
        public string ShopBaseUrl => !string.IsNullOrWhiteSpace(Channel.ShopBaseUrl) ? Channel.ShopBaseUrl : main?.settingsTab?.GetShopUrl() ?? "";

        public List<ProductScanResult> SelectedArticles => ArticleTable.SelectedItems.OfType<ProductScanResult>().ToList();

        /// <summary>Fills the filters from the database (German and JTL-Wawi first) and lists the articles.</summary>
        public void Load(MainWindow mainWindow)
        {
            main = mainWindow;
            var conn = main?.settingsTab?.DbConnection;
            // Without a connection nothing is filled and the Search button is left as it was.
            if (conn == null) return;
            try
            {
                fillingFilters = true;
                FillFilters(OutputChannelFilterComboBox, LanguageFilterComboBox, conn);
                // Reset before Search so that later user changes trigger searches; the catch
                // resets it too in case FillFilters threw.
                fillingFilters = false;
                SearchButton.IsEnabled = true;
                Search();
            }
            catch (Exception ex)
            {
                fillingFilters = false;
                Logger.WriteLog($"Fehler beim Laden der Filter-Optionen: {ex.Message}", 1, "", ex, "Methode: Load", "Klasse: ArticlePicker");
            }
        }

        /// <summary>Fills an output-channel and a language ComboBox from the database, JTL-Wawi and German selected.</summary>
        public static void FillFilters(ComboBox channels, ComboBox languages, Microsoft.Data.SqlClient.SqlConnection conn)
        {
            // The language list is kept in a local so FindIndex can look for id 1 after
            // assignment.
            var languageItems = ErpData.LoadLanguages(conn);
            channels.ItemsSource = ErpData.LoadOutputChannels(conn);
            languages.ItemsSource = languageItems;
            // Index 0 is the JTL-Wawi entry that LoadOutputChannels puts first.
            channels.SelectedIndex = 0;
            // FindIndex gives -1 when no language has id 1; Math.Max turns that into the first
            // entry.
            languages.SelectedIndex = Math.Max(0, languageItems.FindIndex(l => l.Id == 1));
        }

        public void Search()
        {
            var conn = main?.settingsTab?.DbConnection;
            if (conn == null)
            {
                main?.ShowGlobalProgressWarning("Verbindung fehlt", "Bitte zuerst die Datenbankverbindung in den Einstellungen herstellen.");
                return;
            }
            try
            {
                // The two settings flags become SearchArticles' allChannels and onlyActive; the
                // default cap of 200 rows applies.
                ArticleTable.ItemsSource = ErpData.SearchArticles(conn, SearchInput.Text, KSprache, KPlattform, KShop,
                    main.settingsTab.ShowAllChannels, main.settingsTab.ShowOnlyActiveArticles);
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler bei der Artikelsuche", ex.Message);
                Logger.WriteLog("Fehler bei der Artikelsuche: " + ex.Message, 1, "", ex, "Methode: Search", "Klasse: ArticlePicker");
            }
        }

        private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes before Load, while filling, and while either combo has no selection.
            if (main == null || fillingFilters || OutputChannelFilterComboBox.SelectedItem == null || LanguageFilterComboBox.SelectedItem == null) return;
            Search();
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e) => Search();

        private void SearchInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            Search();
            // Marked handled so Enter goes no further once the search has run.
            e.Handled = true;
        }

        private void ArticleTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection or a non-article row raises nothing.
            if (!MultiSelect && ArticleTable.SelectedItem is ProductScanResult article)
                ArticleChosen?.Invoke(this, article);
        }
    }
}
