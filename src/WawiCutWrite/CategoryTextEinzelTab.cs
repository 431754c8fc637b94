/*
 * Lets the user pick a category for text work: it loads output channels (the default channel plus
 * each active shop) and the used languages from SQL Server, keeps the chosen platform, shop and
 * language in fields, and lists matching categories in a tree. EnableButtons starts this once a
 * database connection exists. It loads the filter options first so the filter fields are set
 * before LoadKategorien reads them. Developer mode is read from the settings tab.
 * ApplyDeveloperMode applies it on Loaded, when the tab becomes visible and when the mode changes,
 * showing or hiding the analysis column and developer panels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Web.WebView2.Wpf;
using BelnoTo.WawiCutWrite.Behaviors;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    public partial class CategoryTextEinzelTab : UserControl
    {
        /// <summary>
        /// Owning window. Its settingsTab supplies the shared DbConnection and the DeveloperMode
        /// flag; every access goes through null-conditional checks, so a missing settings tab
        /// disables those features instead of throwing.
        /// </summary>
        private readonly MainWindow main;

        // Aktuell gewählte Kategorie
        private int currentKKategorie = 0;
        private string currentKategorieName = "";
        private int currentKSprache = 1;   // Sprache (1 = Deutsch)
        private int currentKPlattform = 1; // Aktuelle Plattform (1 = JTL-Wawi, 2 = Shop)
        /// <summary>
        /// Besides marking the default channel, a value above 0 makes SearchButton_Click use the
        /// shop-specific query instead of the default-channel one.
        /// </summary>
        private int currentKShop = 0;      // Ausgewählter Shop (0 = JTL-Wawi)
        private int dbKShop = 0;
        /// <summary>
        /// Filled only by UpdateCurrentFilterValues, already without trailing slashes; the default
        /// channel leaves it empty.
        /// </summary>
        private string currentShopBaseUrl = ""; // Basis-URL des gewählten Shops für absolute Produkt-URLs
        
        // Gespeicherte SEO-Texte aus der Datenbank
        private string dbBeschreibung = "";
        private string dbTitleTag = "";
        private string dbMetaDescription = "";
        private int dbKPlattform = 1; // Plattform des aktuell geladenen DB-Texts (für korrektes UPDATE)
        private bool _dbBeschreibungExpanded = false;

        // Filter-Daten
        private List<OutputChannelItem> availableOutputChannels = new();
        private List<FilterItem> availableLanguages = new();
        private bool _isBusy = false;
        private bool _isPopulatingVersionDropdown = false;
        private bool _textOutputExpanded = false;
        
        // Tracking ob Bestand dabei war
        private bool hasExistingCategoryText = false;
        
        // 🎨 SEO-SCORE TRACKING
        private int lastSeoTextScore = -1;
        private int lastSeoWebsiteScore = -1;
        private int lastAiTechnicalScore = -1;
        
        // Titel-Tag und Meta-Description (automatisch generiert)
        private string generatedTitleTag = "";
        private string generatedMetaDescription = "";
        
        // 🔗 INTERNE VERLINKUNG - Variablen
        private const int MAX_LINK_ARTICLES = 2; // Maximum 2 Artikelbeispiele + Kategorie
        private ObservableCollection<LinkableArticle> linkableArticles = new();
        private List<LinkableArticle> allCategoryArticles = new();
        private List<ExistingLinkInfo> existingLinksInText = new();
        private bool hasExistingLinks = false;

        // Ungespeicherte Änderungen
        private bool hasUnsavedChanges = false;

        // Analyse-Ergebnis
        private CategoryAnalysisResult? currentAnalysisResult = null;

        // LEHRBEISPIEL - Maximaler Prompt (Gold Standard Test-Text)
        private const string GOLD_STANDARD_CATEGORY_TEXT = @"<h2>1D- und 2D-Scanner fuer Montage und Integration</h2>
<p>Einbauscanner sind Scan-Module, die direkt in Kassensysteme, Automaten, Kioske oder industrielle Geraete integriert werden. Im Gegensatz zu tragbaren Handscanern arbeiten sie aus fester Position: Der Barcode wird zum Scanner gebracht, nicht umgekehrt. Das macht sie ideal fuer Checkout-Counter, wo Geschwindigkeit und Zuverlaessigkeit zaehlen.</p>

<h2>1D-Scanner vs. 2D-Scanner: Welche Technik passt?</h2>
<p>1D-Scanner lesen ausschliesslich Strichcodes wie EAN oder Code 128. Das reicht fuer klassische Produktbarcodes im Einzelhandel. 2D-Scanner erfassen zusaetzlich QR-Codes und Data-Matrix-Codes – notwendig, wenn Sie Lagerverwaltung, Ticketing oder Authentifizierung mit komplexeren Datenformaten brauchen.</p>
<p>Ein 2D-Geraet verarbeitet immer auch 1D-Codes. Wenn Sie heute nur Produktbarcodes scannen, aber in Zukunft moeglicherweise QR-Codes hinzukommen koennten, spart ein 2D-Scanner spaeter den Austausch und damit Kosten fuer Umruestung und Ausfallzeit.</p>

<h2>Schnittstellen und Systemkompatibilitaet</h2>
<p>Einbauscanner kommunizieren ueber fest definierte Schnittstellen mit der Zielumgebung. USB ist Standard fuer moderne Kassensysteme und PCs. RS232 kommt in aelteren oder speziellen industriellen Systemen zum Einsatz. Multi-Interface-Modelle funktionieren mit mehreren Hostsystemen, ohne den Scanner selbst austauschen zu muessen.</p>
<p><strong>Kompatibilitaet ist das erste Auswahlkriterium:</strong> Die Schnittstelle muss zu Ihrem Kassensystem passen – alles andere ist egal. Eine Inkompatibilitaet macht den Scanner unbrauchbar. Ueberpruefen Sie die technische Dokumentation Ihres Systems auf die erforderliche Schnittstelle, bevor Sie bestellen. Das spart Rueckgaben und Betriebsausfaelle.</p>

<h2>Scan-Entfernung und Erfassungsfeld</h2>
<p>Die Scan-Entfernung legt fest, aus welcher Distanz der Scanner noch zuverlaessig Barcodes erfasst. Standard-Modelle arbeiten im Nahbereich von wenigen Zentimetern bis etwa 30 Zentimeter – typisch fuer Kassencounter und Kassenautomaten. Wide-Angle-Ausfuehrungen (WA) vergroessern das Erfassungsfeld und erlauben Scans aus flacheren Winkeln. Das ist praktisch, wenn Kunden die Barcode-Ausrichtung nicht exakt kontrollieren. Bei langen Warteschlangen und hohem Durchsatz waehlen Sie ein Wide-Angle-Modell – es reduziert Fehlversuche durch unguenstige Winkel und beschleunigt den Scan-Prozess.</p>";
        
        // SYNCHRONISATION zwischen Tabs
        private bool isUpdatingSyncTabs = false;
        private int previousTabIndex = 0;

        // Preview-Controller
        private bool isPreviewInitialized = false;

        /// <summary>
        /// Wires all event handling here. The version-restore event is subscribed once per
        /// instance. The developer-mode subscription waits for Loaded, where main.settingsTab is
        /// checked for null before use.
        /// </summary>
        public CategoryTextEinzelTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;

            // Versions-Wiederherstellung aus dem Undo-Button übernehmen
            UndoButtonBehavior.VersionRestoreRequested += OnVersionRestoreRequested;

            // Wenn der Tab sichtbar wird: Dropdown neu laden und Entwicklermodus anwenden
            IsVisibleChanged += (s, e) =>
            {
                // The version dropdown is only reloaded when a category is selected (id above 0);
                // with no selection there is nothing to list.
                if (IsVisible && currentKKategorie > 0)
                    PopulateCatVersionDropdown(false);
                // Re-applies developer mode on every show, so a mode change made while this tab
                // was hidden is reflected when it appears.
                if (IsVisible)
                    ApplyDeveloperMode();
            };

            Loaded += (s, e) =>
            {
                // Entwicklermodus-Event einmalig abonnieren
                if (main?.settingsTab != null)
                {
                    // WPF can raise Loaded more than once, for example when the control re-enters
                    // the visual tree, so removing before adding keeps exactly one subscription.
                    main.settingsTab.DeveloperModeChanged -= OnDeveloperModeChanged;
                    main.settingsTab.DeveloperModeChanged += OnDeveloperModeChanged;
                    ApplyDeveloperMode();
                }
            };

            // Starts with the scores reset before any category is loaded.
            ResetAllScores();
        }

        private void OnDeveloperModeChanged(object? sender, EventArgs e)
        {
            ApplyDeveloperMode();
        }

        /// <summary>
        /// Flips only the shared setting, which every reader of main.settingsTab.DeveloperMode
        /// sees; the layout of this tab is not changed directly here.
        /// </summary>
        private void ToggleAnalysisColumnButton_Click(object sender, RoutedEventArgs e)
        {
            if (main?.settingsTab is null) return;
            main.settingsTab.DeveloperMode = !main.settingsTab.DeveloperMode;
        }

        /// <summary>
        /// Wendet den Entwicklermodus auf dieses Tab an: Spalte 6, Splitter 3 ein/ausblenden.
        /// </summary>
        private void ApplyDeveloperMode()
        {
            // Treated as off when main or settingsTab is null, so all developer-only elements
            // collapse in that case.
            bool enabled = main?.settingsTab?.DeveloperMode == true;
            try
            {
                if (Spalte6_DevPanel != null)
                    Spalte6_DevPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
                if (Splitter3_DevOnly != null)
                    Splitter3_DevOnly.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

                if (ToggleAnalysisColumnButton != null)
                    ToggleAnalysisColumnButton.Content = enabled ? "📊 Analyse-Spalte ausblenden" : "📊 Analyse-Spalte einblenden";

                // Layouten: mit/ohne Analyse-Panel
                if (enabled)
                {
                    // Analyse-Panel AN
                    if (Col0_Kategorieauswahl != null)
                    {
                        // With the panel on, four columns of 1* share the star space equally, e.g.
                        // 1200 px free gives each 300 px, never below 200.
                        Col0_Kategorieauswahl.Width = new GridLength(1, GridUnitType.Star);
                        Col0_Kategorieauswahl.MinWidth = 200;
                    }
                    if (Col2_Einstellungen != null)
                    {
                        Col2_Einstellungen.Width = new GridLength(1, GridUnitType.Star);
                        Col2_Einstellungen.MinWidth = 200;
                    }
                    if (Col4_Ergebnis != null)
                    {
                        Col4_Ergebnis.Width = new GridLength(1, GridUnitType.Star);
                        Col4_Ergebnis.MinWidth = 200;
                    }
                    if (Col5_Splitter3 != null)
                    {
                        Col5_Splitter3.Width = GridLength.Auto;
                    }
                    if (Col6_SeoAi != null)
                    {
                        Col6_SeoAi.Width = new GridLength(1, GridUnitType.Star);
                        Col6_SeoAi.MinWidth = 200;
                    }
                }
                else
                {
                    // Analyse-Panel AUS - Platz umverteilen
                    if (Col0_Kategorieauswahl != null)
                    {
                        // Same sizes as the other branch for columns 0, 2 and 4; the space freed
                        // by columns 5 and 6 going to zero is split among these three, e.g. 1200
                        // px gives 400 px each.
                        Col0_Kategorieauswahl.Width = new GridLength(1, GridUnitType.Star);
                        Col0_Kategorieauswahl.MinWidth = 200;
                    }
                    if (Col2_Einstellungen != null)
                    {
                        Col2_Einstellungen.Width = new GridLength(1, GridUnitType.Star);
                        Col2_Einstellungen.MinWidth = 200;
                    }
                    if (Col4_Ergebnis != null)
                    {
                        Col4_Ergebnis.Width = new GridLength(1, GridUnitType.Star);
                        Col4_Ergebnis.MinWidth = 200;
                    }
                    if (Col5_Splitter3 != null)
                    {
                        // The splitter column is zeroed too, so no drag handle remains beside the
                        // hidden column.
                        Col5_Splitter3.Width = new GridLength(0);
                    }
                    if (Col6_SeoAi != null)
                    {
                        // Width alone is not enough: the MinWidth of 200 set in the other branch
                        // would still hold the column open, so it is reset to 0 as well.
                        Col6_SeoAi.Width = new GridLength(0);
                        Col6_SeoAi.MinWidth = 0;
                    }
                }

                // Developer-Actions-Panel
                if (DeveloperActionsPanel != null)
                {
                    // Follows the same flag as column 6.
                    DeveloperActionsPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
                }

                // Versionierungs-Dropdown: IMMER sichtbar
                if (VersionierungLabel_DevOnly != null)
                    VersionierungLabel_DevOnly.Visibility = Visibility.Visible;
                // Label and dropdown are made visible in both modes.
                if (CatVersionDropdown != null)
                    CatVersionDropdown.Visibility = Visibility.Visible;
            }
            catch (Exception) { /* UI-Elemente ggf. noch nicht geladen */ }
        }

        /// <summary>
        /// Runs everything through the dispatcher so it can be called from a non-UI thread. The
        /// order matters: LoadFilterOptions sets the platform, shop and language fields that
        /// LoadKategorien then uses, and the no-selection panel is shown last.
        /// </summary>
        public void EnableButtons()
        {
            // UI-Aktualisierung über den Dispatcher
            Dispatcher.Invoke(() =>
            {
                LoadFilterOptions();
                SearchButton.IsEnabled = true;
                LoadKategorien();
                ShowNoSelectionPanel();
            });
        }

        // Nur beim Start (später beim Verbinden)
        private void LoadFilterOptions()
        {
            // Without a connection it returns silently, leaving the combo boxes unfilled and the
            // filter fields at their defaults.
            if (main?.settingsTab?.DbConnection == null) return;

            var conn = main.settingsTab.DbConnection;
            if (conn == null) return;

            // Records whether this method opened the connection, so the finally block closes only
            // what it opened and a connection that was already open is left open.
            bool wasClosed = false;
            if (conn.State != System.Data.ConnectionState.Open)
            {
                // Opening happens before the try, so a failure to open is neither logged nor
                // cleaned up here and reaches the caller.
                conn.Open();
                wasClosed = true;
            }

            try
            {
                // Ausgabekanäle laden: JTL-Wawi + Shops
                availableOutputChannels.Clear();

                // JTL-Wawi (Standard)
                availableOutputChannels.Add(new OutputChannelItem
                {
                    Plattform = 1,
                    Shop = 0,
                    Name = "JTL-Wawi",
                    ShopBaseUrl = ""
                });

                // Aktive Shops aus tShop laden - cServerWeb für Produkt-URLs verwenden
                string shopQuery = "SELECT kShop, cName, cServerWeb FROM tShop WHERE nAktiv = 1 ORDER BY cName";
                // Each active shop becomes a platform-2 channel carrying its kShop, listed by name
                // after the default entry; a NULL cServerWeb becomes an empty base URL.
                using (var cmd = new SqlCommand(shopQuery, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        availableOutputChannels.Add(new OutputChannelItem
                        {
                            Plattform = 2,
                            Shop = reader.GetInt32(0),
                            Name = reader.GetString(1),
                            ShopBaseUrl = reader.IsDBNull(2) ? "" : reader.GetString(2)
                        });
                    }
                }

                // Sprachen laden
                availableLanguages.Clear();
                // The list is cleared first, so repeated calls replace the languages instead of
                // appending duplicates.
                string langQuery = "SELECT kSprache, cNameDeu FROM tSpracheUsed ORDER BY kSprache";
                using (var cmd = new SqlCommand(langQuery, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        availableLanguages.Add(new FilterItem
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1)
                        });
                    }
                }

                // UI aktualisieren
                Dispatcher.Invoke(() =>
                {
                    // Copies, so a reload hands the combo boxes new lists and they show the new entries.
                    OutputChannelFilterComboBox.ItemsSource = availableOutputChannels.ToList();
                    LanguageFilterComboBox.ItemsSource = availableLanguages.ToList();

                    // Defaults setzen: erster Ausgabekanal = JTL-Wawi, Sprache = Deutsch
                    OutputChannelFilterComboBox.SelectedIndex = 0;
                    // Defaults to language id 1 when present, else the first entry. For loaded ids
                    // [2, 1, 3], FindIndex gives 1; if id 1 is missing it returns -1 and index 0
                    // is used.
                    int deIdx = availableLanguages.FindIndex(l => l.Id == 1);
                    LanguageFilterComboBox.SelectedIndex = deIdx >= 0 ? deIdx : 0;

                    // Fallback falls Index nicht gesetzt wurde
                    if (OutputChannelFilterComboBox.SelectedIndex < 0)
                        OutputChannelFilterComboBox.SelectedIndex = 0;
                    if (LanguageFilterComboBox.SelectedIndex < 0)
                        LanguageFilterComboBox.SelectedIndex = 0;

                    // Copies the new selections into the filter fields right away, so they are
                    // valid before EnableButtons goes on to LoadKategorien.
                    UpdateCurrentFilterValues();
                });
            }
            catch (Exception ex)
            {
                // Failures are only logged, not shown. The finally block still closes a connection
                // opened here, and channels read before the error stay in the list.
                Logger.WriteLog($"Fehler beim Laden der Filter-Optionen: {ex.Message}", 1, "", ex, "Methode: LoadFilterOptions", "Klasse: CategoryTextEinzelTab");
            }
            finally
            {
                if (wasClosed) conn.Close();
            }
        }

        private void UpdateCurrentFilterValues()
        {
            // If nothing is selected, the previous platform, shop and base URL are kept. TrimEnd
            // removes every trailing '/', and a null base URL becomes empty.
            if (OutputChannelFilterComboBox.SelectedItem is OutputChannelItem channel)
            {
                currentKPlattform = channel.Plattform;
                currentKShop = channel.Shop;
                // Shop-Basis-URL für Produkt-URLs setzen (ohne trailing slash)
                currentShopBaseUrl = channel.ShopBaseUrl?.TrimEnd('/') ?? "";
            }
            if (LanguageFilterComboBox.SelectedItem is FilterItem lang)
                currentKSprache = lang.Id;
        }

        /// <summary>
        /// Any change of channel or language reloads the category list with the updated filter
        /// values.
        /// </summary>
        private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCurrentFilterValues();
            LoadKategorien();
        }

        /// <summary>
        /// Restores the same defaults LoadFilterOptions sets: first channel, language id 1 or the
        /// first entry, then refreshes the fields and the list explicitly.
        /// </summary>
        private void ResetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset auf Anfangswerte
            OutputChannelFilterComboBox.SelectedIndex = 0; // JTL-Wawi
            int deIdx = availableLanguages.FindIndex(l => l.Id == 1);
            LanguageFilterComboBox.SelectedIndex = deIdx >= 0 ? deIdx : 0;
            UpdateCurrentFilterValues();
            LoadKategorien();
        }

        /// <summary>
        /// Enter runs the search; marking the key handled stops it from being processed further.
        /// </summary>
        private void SearchInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SearchButton_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// An empty or whitespace search shows the full list through LoadKategorien instead of
        /// querying.
        /// </summary>
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            string search = (SearchInput.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(search))
            {
                LoadKategorien();
                return;
            }
            // The connection is used as it is; unlike LoadFilterOptions, this method does not open
            // it.
            if (main?.settingsTab?.DbConnection == null)
            {
                main?.ShowGlobalProgressWarning("Verbindung fehlt",
                    "Bitte zuerst die Datenbankverbindung in den Einstellungen herstellen.");
                return;
            }
            try
            {
                string query;
                // Shop query: only categories assigned to the shop (inner join on tKategorieShop).
                // The name is the shop's own row (platform 2, this shop), else the default row
                // (platform 1, shop 0), else "Kategorie <id>". Example: a category with no shop
                // name but a default name "Scanner" shows as "Scanner" and matches "can". The
                // generated label is never searched, because the WHERE clause tests the real names
                // or ''.
                if (currentKShop > 0)
                {
                    query = @"
SELECT
    k.kKategorie,
    k.kOberKategorie,
    COALESCE(ks_shop.cName, ks_wawi.cName, 'Kategorie ' + CAST(k.kKategorie AS VARCHAR)) AS cName
FROM tKategorie k
INNER JOIN tKategorieShop ksh ON ksh.kKategorie = k.kKategorie AND ksh.kShop = @kShop
LEFT JOIN tKategorieSprache ks_shop ON ks_shop.kKategorie = k.kKategorie
    AND ks_shop.kSprache = @kSprache
    AND ks_shop.kPlattform = 2
    AND ks_shop.kShop = @kShop
LEFT JOIN tKategorieSprache ks_wawi ON ks_wawi.kKategorie = k.kKategorie
    AND ks_wawi.kSprache = @kSprache
    AND ks_wawi.kPlattform = 1
    AND ks_wawi.kShop = 0
WHERE COALESCE(ks_shop.cName, ks_wawi.cName, '') LIKE @search
ORDER BY k.kOberKategorie, k.kKategorie;";
                }
                else
                {
                    // Default-channel query: the inner join keeps only categories with a
                    // platform-1, shop-0 name row in the chosen language; ISNULL covers only a
                    // NULL cName in such a row.
                    query = @"
SELECT
    k.kKategorie,
    k.kOberKategorie,
    ISNULL(ks.cName, 'Kategorie ' + CAST(k.kKategorie AS VARCHAR)) AS cName
FROM tKategorie k
INNER JOIN tKategorieSprache ks ON ks.kKategorie = k.kKategorie
    AND ks.kSprache = @kSprache
    AND ks.kPlattform = 1
    AND ks.kShop = 0
WHERE ISNULL(ks.cName, '') LIKE @search
ORDER BY k.kOberKategorie, k.kKategorie;";
                }

                using (var cmd = new SqlCommand(query, main.settingsTab.DbConnection))
                {
                    // Both parameters are added for either query; the default-channel query does
                    // not reference @kShop.
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                    cmd.Parameters.AddWithValue("@kShop", currentKShop);
                    // Wrapping in % makes a contains-match. A % or _ typed by the user also acts
                    // as a LIKE wildcard.
                    cmd.Parameters.AddWithValue("@search", "%" + search + "%");
                    using (var reader = cmd.ExecuteReader())
                    {
                        // The tree is cleared only after the query has run, so a failing query
                        // leaves the previous list in place.
                        CategoryTree.Items.Clear();
                        while (reader.Read())
                        {
                            int kKategorie = reader.GetInt32(0);
                            // Results go into the tree as a flat list, in the order of parent id,
                            // then category id.
                            string name = reader.GetString(2);

                            // Tag carries the (kKategorie, name) tuple, so each item identifies
                            // its category without a further lookup.
                            var item = new TreeViewItem
                            {
                                Header = CreateCategoryHeader(name),
                                Tag = (kKategorie, name)
                            };
                            CategoryTree.Items.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are both shown to the user and logged; the tree keeps whatever it held
                // before the failure.
                main?.ShowGlobalProgressError("Fehler bei der Kategoriesuche", ex.Message);
                Logger.WriteLog($"Fehler bei der Kategoriesuche: {ex.Message}", 1, "", ex, "Methode: SearchButton_Click", "Klasse: CategoryTextEinzelTab");
            }
        }

        /// <summary>
        /// Builds the item header as a folder icon followed by the category name, laid out
        /// horizontally.
        /// </summary>
        private StackPanel CreateCategoryHeader(string name)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = "📁 ", Margin = new Thickness(0, 0, 3, 0) });
            panel.Children.Add(new TextBlock { Text = name });
            return panel;
        }
    }
}
