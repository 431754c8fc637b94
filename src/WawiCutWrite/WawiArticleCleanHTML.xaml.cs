/*
 * Provides a WPF panel that finds articles in a SQL Server database, shows each article's HTML
 * description for the chosen output channel and language, and writes a regex-cleaned version back.
 * The channel and language combo boxes fill currentKPlattform, currentKShop and currentKSprache.
 * The list, category and single-description queries read those fields, so LoadFilterOptions has to
 * run before the first list or tree is loaded, which EnableButtons arranges. Selecting a row in
 * either article table loads the description into _originalHtmlRaw, which feeds the strike-through
 * highlight, the previews and the single-article backup. A single save writes CleanedHtmlTextBox
 * back after a JSON backup. A batch save reloads and cleans each description itself, and saved
 * keys go into cleanedArticles to tint grid rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Web.WebView2.Wpf;
using BelnoTo.WawiCutWrite.Logging;
using System.Text;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace BelnoTo.WawiCutWrite
{
    public partial class WawiArticleCleanHTML : UserControl
    {
        /// <summary>
        /// These brushes are static, so every instance of the control shares them. CleanedRowBrush
        /// tints grid rows whose key is in cleanedArticles, and the two Removed brushes style the
        /// runs that the highlight document marks as text that cleaning would remove.
        /// </summary>
        private static readonly SolidColorBrush CleanedRowBrush = new SolidColorBrush(Color.FromRgb(220, 252, 231));
        private static readonly SolidColorBrush RemovedForeground = new SolidColorBrush(Color.FromRgb(192, 0, 0));
        private static readonly SolidColorBrush RemovedBackground = new SolidColorBrush(Color.FromRgb(255, 229, 229));
        /// <summary>
        /// Set only by the MainWindow constructor. It supplies the shared database connection
        /// through settingsTab and the global info, warning and error messages. With the
        /// parameterless constructor it stays null, and the methods that check it return early or
        /// show nothing.
        /// </summary>
        private MainWindow? main;
        /// <summary>
        /// 0 selects the fixed platform-1 channel and any value above 0 selects a shop. Every
        /// loader branches on currentKShop &gt; 0 to choose the shop-specific or the platform-1
        /// query. The field is written only by UpdateCurrentFilterValues.
        /// </summary>
        private int currentKShop;
        private int currentKSprache = 1;
        private int currentKPlattform = 1; // 1 = Wawi, 2 = Shop
        /// <summary>
        /// currentKArtikel and currentArtikelnummer are set together by LoadArticleHtml.
        /// SaveSingleButton_Click refuses to save while the number is empty or the key is 0.
        /// </summary>
        private int currentKArtikel;
        /// <summary>
        /// LoadFilterOptions clears and refills this list and availableLanguages in place and then
        /// binds them as the combo boxes' ItemsSource. ResetFilterButton_Click searches
        /// availableLanguages for the language with Id 1.
        /// </summary>
        private List<OutputChannelItem> availableOutputChannels = new List<OutputChannelItem>();
        private List<FilterItem> availableLanguages = new List<FilterItem>();
        private string currentArtikelnummer = "";
        /// <summary>
        /// Set in the constructor to the HtmlBackups folder under the user's application data.
        /// CreateBackup combines it with each file name, and the single-save success message shows
        /// it.
        /// </summary>
        private string backupPath = "";
        /// <summary>
        /// Holds keys built by BuildCleanedKey. Entries are added after successful saves and never
        /// removed, and they live only as long as this control instance, so row tints reset when
        /// the control is recreated.
        /// </summary>
        private HashSet<string> cleanedArticles = new HashSet<string>(); // Tracking für bereinigte Artikel

        /// <summary>
        /// Language entry for LanguageFilterComboBox. Id is the kSprache value passed to the
        /// queries, and ToString returns Name so the combo box shows the readable name.
        /// </summary>
        public class FilterItem
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public override string ToString() => Name;
        }

        /// <summary>
        /// Channel entry for OutputChannelFilterComboBox. The fixed first entry has Plattform 1 and
        /// Shop 0, and each shop row from tShop becomes Plattform 2 with its kShop, which
        /// UpdateCurrentFilterValues copies into the current fields.
        /// </summary>
        public class OutputChannelItem
        {
            public string Name { get; set; } = "";
            public int Plattform { get; set; }
            public int Shop { get; set; }
            public override string ToString() => Name;
        }
        
        /// <summary>
        /// A freshly constructed instance, with every flag true, is the safe-mode set.
        /// PreviewButton_Click in safe mode, GetCurrentOptions in safe mode, the original-side
        /// previews and every batch run all use it. The Keep flags keep their elements when true,
        /// and the Remove flags strip their elements when true.
        /// </summary>
        private class CleaningOptions
        {
            public bool KeepFontTags { get; set; } = true;
            public bool ConvertWordLists { get; set; } = true;
            public bool KeepLinks { get; set; } = true;
            public bool KeepImages { get; set; } = true;
            public bool KeepTables { get; set; } = true;
            public bool RemoveSpanTags { get; set; } = true;
            public bool RemoveDivTags { get; set; } = true;
            public bool RemoveInlineStyles { get; set; } = true;
            public bool RemoveStyleTags { get; set; } = true;
            public bool RemoveWordTags { get; set; } = true;
            public bool RemoveEmptyTags { get; set; } = true;
            public bool RemoveAttributes { get; set; } = true;
            public bool RemoveScriptTags { get; set; } = true;
            public bool RemoveComments { get; set; } = true;
            public bool NormalizeWhitespace { get; set; } = true;
            public bool CleanLineBreaks { get; set; } = true;
            public bool RemoveInvalidAttributes { get; set; } = true;
        }
        /// <summary>
        /// Unmodified description of the selected article, written only through SetOriginalHtml.
        /// When an article has no description row it holds the placeholder text that
        /// LoadArticleHtml shows instead. The highlight, the preview and the backup on a single
        /// save all read this field.
        /// </summary>
        private string _originalHtmlRaw = "";


        /// <summary>
        /// Builds only the XAML content. No selection handlers are attached here and backupPath
        /// stays empty, so this constructor alone does not give a working panel.
        /// </summary>
        public WawiArticleCleanHTML()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the XAML controls exist before their
        /// SelectionChanged and SelectedItemChanged events are attached here.
        /// </summary>
        public WawiArticleCleanHTML(MainWindow parent) : this()
        {
            main = parent;

            ArticleTable.SelectionChanged += ArticleTable_SelectionChanged;
            CategoryArticleTable.SelectionChanged += CategoryArticleTable_SelectionChanged;
            CategoryTree.SelectedItemChanged += CategoryTree_SelectedItemChanged;

            // The backup folder is resolved per Windows user. It is created up front so that
            // CreateBackup can write into it without checking again.
            backupPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WawiCut", "HtmlBackups");

            if (!Directory.Exists(backupPath))
            {
                Directory.CreateDirectory(backupPath);
            }
        }

        /// <summary>
        /// Fills both filter combo boxes from tShop and tSpracheUsed on the shared connection. Any
        /// failure is only logged, and the combo boxes then keep whatever they showed before.
        /// </summary>
        private void LoadFilterOptions()
        {
            if (main?.settingsTab?.DbConnection == null)
                return;

            var conn = main.settingsTab.DbConnection;
            if (conn == null)
                return;

            // Only a connection opened here is closed again in finally. A connection that was
            // already open is left open, because the other query methods in this class run
            // commands on it without opening it themselves.
            bool wasOpen = conn.State == ConnectionState.Open;
            if (!wasOpen)
                conn.Open();

            try
            {
                // The fixed platform-1 entry is added before the shops, so index 0 is always that
                // entry. LoadFilterOptions and ResetFilterButton_Click both rely on this when they
                // select index 0 as the default channel.
                availableOutputChannels.Clear();
                
                // Static Wawi option
                availableOutputChannels.Add(new OutputChannelItem { Plattform = 1, Shop = 0, Name = "JTL-Wawi" });

                // Shops
                using (var shopCmd = new SqlCommand("SELECT kShop, cName FROM tShop ORDER BY cName", conn))
                using (var shopReader = shopCmd.ExecuteReader())
                {
                    // Shops arrive ordered by name. GetString throws when cName is NULL, which
                    // jumps to the catch block with the list only partly filled and not yet bound.
                    while (shopReader.Read())
                    {
                        availableOutputChannels.Add(new OutputChannelItem 
                        { 
                            Plattform = 2, 
                            Shop = shopReader.GetInt32(0), 
                            Name = shopReader.GetString(1) 
                        });
                    }
                }

                availableLanguages.Clear();
                // Languages are ordered by kSprache. GetString(1) throws on a NULL cNameDeu in the
                // same way as the shop loop above.
                using (var langCmd = new SqlCommand("SELECT kSprache, cNameDeu FROM tSpracheUsed ORDER BY kSprache", conn))
                using (var langReader = langCmd.ExecuteReader())
                {
                    while (langReader.Read())
                    {
                        availableLanguages.Add(new FilterItem
                        {
                            Id = langReader.GetInt32(0),
                            Name = langReader.GetString(1)
                        });
                    }
                }

                // The binding and selection steps below touch UI elements, so they run through the
                // control's Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    OutputChannelFilterComboBox.ItemsSource = availableOutputChannels;
                    LanguageFilterComboBox.ItemsSource = availableLanguages;

                    OutputChannelFilterComboBox.SelectedIndex = 0;
                    // FindIndex returns -1 when no language has Id 1. The check below then falls
                    // back to the first language, so a non-empty list always ends with a
                    // selection.
                    LanguageFilterComboBox.SelectedIndex = availableLanguages.FindIndex(l => l.Id == 1);

                    if (OutputChannelFilterComboBox.SelectedIndex < 0)
                        OutputChannelFilterComboBox.SelectedIndex = 0;

                    if (LanguageFilterComboBox.SelectedIndex < 0)
                        LanguageFilterComboBox.SelectedIndex = 0;

                    // Copies the new selections into the current fields before anything else
                    // queries with them.
                    UpdateCurrentFilterValues();
                });
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Fehler beim Laden der Filter-Optionen: {ex.Message}", 
                    1, ex: ex, customTag1: "Methode: LoadFilterOptions", customTag2: "Klasse: WawiArticleCleanHTML");
            }
            finally
            {
                if (!wasOpen)
                    conn.Close();
            }
        }

        /// <summary>
        /// Each field is updated only when its combo box holds an item of the expected type. With
        /// no selection, the previous value, or the initial default 1, stays in effect.
        /// </summary>
        private void UpdateCurrentFilterValues()
        {
            if (OutputChannelFilterComboBox.SelectedItem is OutputChannelItem ocItem)
            {
                currentKPlattform = ocItem.Plattform;
                currentKShop = ocItem.Shop;
            }

            if (LanguageFilterComboBox.SelectedItem is FilterItem language)
            {
                currentKSprache = language.Id;
            }
        }

        /// <summary>
        /// Acts only when both combo boxes have a selection, because the reloads need both the
        /// channel and the language. It then rebuilds the category tree and the initial article
        /// list for the new filter values.
        /// </summary>
        private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OutputChannelFilterComboBox?.SelectedItem != null && LanguageFilterComboBox?.SelectedItem != null)
            {
                UpdateCurrentFilterValues();
                LoadKategorien();
                LoadInitialArticles();
            }
        }

        /// <summary>
        /// Restores the same defaults as LoadFilterOptions: the first channel and the language with
        /// Id 1, or the first language if none has Id 1. When both combo boxes already show these
        /// defaults, no selection changes.
        /// </summary>
        private void ResetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            OutputChannelFilterComboBox.SelectedIndex = 0;
            LanguageFilterComboBox.SelectedIndex = availableLanguages.FindIndex(l => l.Id == 1);
            if (OutputChannelFilterComboBox.SelectedIndex < 0)
                OutputChannelFilterComboBox.SelectedIndex = 0;
            if (LanguageFilterComboBox.SelectedIndex < 0)
                LanguageFilterComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Runs the search for up to 100 articles whose number or name contains the typed text,
        /// restricted to the current channel and language. Results replace the rows in
        /// ArticleTable.
        /// </summary>
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (main == null || main.settingsTab.DbConnection == null)
            {
                main?.ShowGlobalProgressWarning("Verbindung fehlt", new[] { "Bitte zuerst die Datenbankverbindung in den Einstellungen herstellen." });
                return;
            }

            try
            {
                string search = SearchInput.Text.Trim();
                
                // SQL query depends on selected channel
                string query;
                
                // Shop branch: the article must be linked to the shop in tArtikelShop. Its name
                // falls back from the shop description to the platform-1 description and then to
                // the article number. For example, an article with no shop name but a platform-1
                // name "Tisch" is listed as "Tisch". Platform-1 branch: the INNER JOIN lists only
                // articles that have a platform-1, shop-0 description in the chosen language.
                if (currentKShop > 0)
                {
                    // Shop selected: Use tArtikelShop + shop-specific description
                    query = @"
                        SELECT TOP 100 
                            a.cArtNr AS Artikelnummer,
                            a.kArtikel,
                            COALESCE(ab_shop.cName, ab_wawi.cName, a.cArtNr) AS Name,
                            sh.cName AS Ausgabekanal,
                            s.cNameDeu AS Sprache,
                            @kSprache AS kSprache,
                            2 AS kPlattform,
                            @kShop AS kShop
                        FROM tArtikel a
                        INNER JOIN tArtikelShop ash ON ash.kArtikel = a.kArtikel AND ash.kShop = @kShop
                        LEFT JOIN tArtikelBeschreibung ab_shop ON ab_shop.kArtikel = a.kArtikel 
                            AND ab_shop.kSprache = @kSprache 
                            AND ab_shop.kPlattform = 2 
                            AND ab_shop.kShop = @kShop
                        LEFT JOIN tArtikelBeschreibung ab_wawi ON ab_wawi.kArtikel = a.kArtikel 
                            AND ab_wawi.kSprache = @kSprache 
                            AND ab_wawi.kPlattform = 1 
                            AND ab_wawi.kShop = 0
                        LEFT JOIN tShop sh ON sh.kShop = @kShop
                        LEFT JOIN tSpracheUsed s ON s.kSprache = @kSprache
                        WHERE (a.cArtNr LIKE @search 
                            OR COALESCE(ab_shop.cName, ab_wawi.cName, '') LIKE @search)
                        ORDER BY a.cArtNr";
                }
                else
                {
                    // Wawi (all products): Use tArtikelBeschreibung with kShop = 0
                    query = @"
                        SELECT TOP 100 
                            a.cArtNr AS Artikelnummer,
                            a.kArtikel,
                            ISNULL(ab.cName, a.cArtNr) AS Name,
                            'JTL-Wawi' AS Ausgabekanal,
                            s.cNameDeu AS Sprache,
                            @kSprache AS kSprache,
                            1 AS kPlattform,
                            0 AS kShop
                        FROM tArtikel a
                        INNER JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel
                            AND ab.kSprache = @kSprache 
                            AND ab.kPlattform = 1 
                            AND ab.kShop = 0
                        LEFT JOIN tSpracheUsed s ON s.kSprache = @kSprache
                        WHERE (a.cArtNr LIKE @search OR ISNULL(ab.cName, '') LIKE @search)
                        ORDER BY a.cArtNr";
                }
                
                using (var cmd = new SqlCommand(query, main.settingsTab.DbConnection))
                {
                    // The search text is wrapped in % wildcards. An empty box therefore becomes
                    // "%%" and lists the first 100 articles ordered by number, and any % or _
                    // typed by the user also acts as a wildcard.
                    cmd.Parameters.AddWithValue("@search", $"%{search}%");
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                    cmd.Parameters.AddWithValue("@kShop", currentKShop);

                    using var reader = cmd.ExecuteReader();
                    // The old rows are cleared only after ExecuteReader succeeds. When the query
                    // throws, the catch block reports the error and the previous results stay
                    // visible.
                    ArticleTable.Items.Clear();
                    
                    while (reader.Read())
                    {
                        // Rows are anonymous objects. LoadArticleHtml, ProcessBatch and
                        // ApplyCleanedRowHighlight read their properties by name through
                        // reflection, so these property names and their int types have to stay as
                        // they are.
                        ArticleTable.Items.Add(new
                        {
                            Artikelnummer = reader["Artikelnummer"]?.ToString() ?? "",
                            kArtikel = reader["kArtikel"] != DBNull.Value ? (int)reader["kArtikel"] : 0,
                            Name = reader["Name"]?.ToString() ?? "",
                            Ausgabekanal = reader["Ausgabekanal"]?.ToString() ?? "",
                            Sprache = reader["Sprache"]?.ToString() ?? "",
                            kSprache = reader["kSprache"] != DBNull.Value ? (int)reader["kSprache"] : 1,
                            kPlattform = reader["kPlattform"] != DBNull.Value ? (int)reader["kPlattform"] : 1,
                            kShop = reader["kShop"] != DBNull.Value ? (int)reader["kShop"] : 0
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler bei der Artikelsuche", new[] { ex.Message });
                Logger.WriteLog("Fehler bei der Artikelsuche: " + ex.Message, 
                    1, ex: ex, customTag1: "Methode: SearchButton_Click", customTag2: "Klasse: WawiArticleCleanHTML");
            }
        }

        /// <summary>
        /// Fills ArticleTable with the first 100 articles of the current channel and language,
        /// using the same queries as SearchButton_Click without the text filter. Errors are only
        /// logged and no message is shown to the user.
        /// </summary>
        private void LoadInitialArticles()
        {
            if (main == null || main.settingsTab.DbConnection == null)
                return;

            try
            {
                string query;
                
                // Both queries match the search queries without their WHERE clause. In particular,
                // the shop query keeps the shop-to-platform-1-to-article-number name fallback.
                if (currentKShop > 0)
                {
                    query = @"
                        SELECT TOP 100 
                            a.cArtNr AS Artikelnummer,
                            a.kArtikel,
                            COALESCE(ab_shop.cName, ab_wawi.cName, a.cArtNr) AS Name,
                            sh.cName AS Ausgabekanal,
                            s.cNameDeu AS Sprache,
                            @kSprache AS kSprache,
                            2 AS kPlattform,
                            @kShop AS kShop
                        FROM tArtikel a
                        INNER JOIN tArtikelShop ash ON ash.kArtikel = a.kArtikel AND ash.kShop = @kShop
                        LEFT JOIN tArtikelBeschreibung ab_shop ON ab_shop.kArtikel = a.kArtikel 
                            AND ab_shop.kSprache = @kSprache 
                            AND ab_shop.kPlattform = 2 
                            AND ab_shop.kShop = @kShop
                        LEFT JOIN tArtikelBeschreibung ab_wawi ON ab_wawi.kArtikel = a.kArtikel 
                            AND ab_wawi.kSprache = @kSprache 
                            AND ab_wawi.kPlattform = 1 
                            AND ab_wawi.kShop = 0
                        LEFT JOIN tShop sh ON sh.kShop = @kShop
                        LEFT JOIN tSpracheUsed s ON s.kSprache = @kSprache
                        ORDER BY a.cArtNr";
                }
                else
                {
                    query = @"
                        SELECT TOP 100 
                            a.cArtNr AS Artikelnummer,
                            a.kArtikel,
                            ISNULL(ab.cName, a.cArtNr) AS Name,
                            'JTL-Wawi' AS Ausgabekanal,
                            s.cNameDeu AS Sprache,
                            @kSprache AS kSprache,
                            1 AS kPlattform,
                            0 AS kShop
                        FROM tArtikel a
                        INNER JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel
                            AND ab.kSprache = @kSprache 
                            AND ab.kPlattform = 1 
                            AND ab.kShop = 0
                        LEFT JOIN tSpracheUsed s ON s.kSprache = @kSprache
                        ORDER BY a.cArtNr";
                }
                
                // The @kShop parameter is added in both branches; the platform-1 query simply does
                // not use it.
                using (var cmd = new SqlCommand(query, main.settingsTab.DbConnection))
                {
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                    cmd.Parameters.AddWithValue("@kShop", currentKShop);

                    using var reader = cmd.ExecuteReader();
                    ArticleTable.Items.Clear();
                    
                    while (reader.Read())
                    {
                        ArticleTable.Items.Add(new
                        {
                            Artikelnummer = reader["Artikelnummer"]?.ToString() ?? "",
                            kArtikel = reader["kArtikel"] != DBNull.Value ? (int)reader["kArtikel"] : 0,
                            Name = reader["Name"]?.ToString() ?? "",
                            Ausgabekanal = reader["Ausgabekanal"]?.ToString() ?? "",
                            Sprache = reader["Sprache"]?.ToString() ?? "",
                            kSprache = reader["kSprache"] != DBNull.Value ? (int)reader["kSprache"] : 1,
                            kPlattform = reader["kPlattform"] != DBNull.Value ? (int)reader["kPlattform"] : 1,
                            kShop = reader["kShop"] != DBNull.Value ? (int)reader["kShop"] : 0
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Fehler beim initialen Laden der Artikel: " + ex.Message, 
                    1, ex: ex, customTag1: "Methode: LoadInitialArticles", customTag2: "Klasse: WawiArticleCleanHTML");
            }
        }

        /// <summary>
        /// Enter runs the same handler as the search button. The key is marked handled so it does
        /// not reach the text box afterwards.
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
        /// Rebuilds CategoryTree for the current channel and language from one flat query. It first
        /// maps each category to its parent and then attaches children recursively under the root
        /// nodes.
        /// </summary>
        private void LoadKategorien()
        {
            if (main == null || main.settingsTab.DbConnection == null)
                return;

            try
            {
                string query;
                
                // Shop branch: only categories linked to the shop, named from the shop text, then
                // the platform-1 text, then "Kategorie " plus the id. Platform-1 branch: only
                // categories that have a platform-1 text. In both branches the final fallback
                // means cName is never NULL, so GetString(2) below is safe.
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
                        ORDER BY k.kOberKategorie, k.kKategorie";
                }
                else
                {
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
                        ORDER BY k.kOberKategorie, k.kKategorie";
                }
                
                using (var cmd = new SqlCommand(query, main.settingsTab.DbConnection))
                {
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                    cmd.Parameters.AddWithValue("@kShop", currentKShop);

                    using var reader = cmd.ExecuteReader();

                    // kategorien maps a category id to its parent and name. kinderMap maps a
                    // parent id to its children in query order, which is by parent and then by id.
                    // A category id returned twice keeps the later name but is listed twice under
                    // its parent.
                    var kategorien = new Dictionary<int, (int ParentID, string Name)>();
                    var kinderMap = new Dictionary<int, List<int>>();

                    // Lade alle Kategorien
                    while (reader.Read())
                    {
                        int kat = reader.GetInt32(0);
                        // A NULL parent is stored as 0, the same value that marks a root category.
                        int parent = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                        string name = reader.GetString(2);

                        kategorien[kat] = (parent, name);

                        // Parent → Child Mapping
                        if (!kinderMap.ContainsKey(parent))
                            kinderMap[parent] = new List<int>();

                        kinderMap[parent].Add(kat);
                    }

                    // The reader is closed before the tree is rebuilt, so the connection is free
                    // again for later commands.
                    reader.Close();

                    // Lösche alter TreeView-Inhalt
                    CategoryTree.Items.Clear();

                    // Root-Kategorien = Parent 0 oder fehlende Parents
                    var roots = kategorien
                        .Where(kvp => kvp.Value.ParentID == 0 || !kategorien.ContainsKey(kvp.Value.ParentID))
                        .OrderBy(kvp => kvp.Value.Name)
                        .ToList();

                    // Root-Items erstellen
                    foreach (var root in roots)
                    {
                        // Roots are categories whose parent is 0 or whose parent is absent from
                        // the result, for example a parent that is not linked to the chosen shop.
                        // Roots are sorted by name, while children keep their id order. A category
                        // tagged with its id lets CategoryTree_SelectedItemChanged load its
                        // articles.
                        var rootNode = new TreeViewItem
                        {
                            Header = root.Value.Name,
                            Tag = root.Key
                        };

                        CategoryTree.Items.Add(rootNode);

                        // Unterkategorien hängen
                        AddChildren(root.Key, rootNode.Items);
                    }

                    // Enable category batch button
                    CategoryBatchButton.IsEnabled = kategorien.Count > 0;

                    // Recursive local function that attaches every listed child under its parent.
                    // Each node reached this way descends from a root, which by definition is not
                    // part of any parent cycle, so the recursion ends. Categories that form a
                    // parent cycle are never roots and never reached, so they do not appear in the
                    // tree.
                    void AddChildren(int parentID, ItemCollection items)
                    {
                        if (!kinderMap.ContainsKey(parentID))
                            return;

                        foreach (int childId in kinderMap[parentID])
                        {
                            if (kategorien.ContainsKey(childId))
                            {
                                var childNode = new TreeViewItem
                                {
                                    Header = kategorien[childId].Name,
                                    Tag = childId
                                };

                                items.Add(childNode);
                                AddChildren(childId, childNode.Items);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Laden der Kategorien", new[] { ex.Message });
                Logger.WriteLog("Fehler beim Laden der Kategorien: " + ex.Message, 
                    1, ex: ex, customTag1: "Methode: LoadKategorien", customTag2: "Klasse: WawiArticleCleanHTML");
            }
        }

        /// <summary>
        /// Loads up to 500 articles of the selected category for the current channel and language
        /// into CategoryArticleTable. Selections whose Tag is not an int are ignored.
        /// </summary>
        private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (CategoryTree.SelectedItem is TreeViewItem item && item.Tag is int kKategorie)
            {
                if (main?.settingsTab?.DbConnection == null)
                {
                    main?.ShowGlobalProgressWarning("Verbindung fehlt", new[] { "Datenbankverbindung fehlt." });
                    return;
                }

                try
                {
                    string query;
                    
                    // Both queries add an INNER JOIN on tKategorieArtikel for the chosen category.
                    // Otherwise the shop branch keeps the shop link and the name fallback, and the
                    // platform-1 branch requires a platform-1 description, as in the article list.
                    if (currentKShop > 0)
                    {
                        query = @"
                            SELECT TOP 500
                                a.cArtNr AS Artikelnummer, 
                                a.kArtikel,
                                COALESCE(ab_shop.cName, ab_wawi.cName, a.cArtNr) AS Name,
                                sh.cName AS Ausgabekanal,
                                s.cNameDeu AS Sprache,
                                @kSprache AS kSprache,
                                2 AS kPlattform,
                                @kShop AS kShop
                            FROM tArtikel a
                            INNER JOIN tKategorieArtikel ka ON ka.kArtikel = a.kArtikel AND ka.kKategorie = @kKategorie
                            INNER JOIN tArtikelShop ash ON ash.kArtikel = a.kArtikel AND ash.kShop = @kShop
                            LEFT JOIN tArtikelBeschreibung ab_shop ON ab_shop.kArtikel = a.kArtikel 
                                AND ab_shop.kSprache = @kSprache 
                                AND ab_shop.kPlattform = 2 
                                AND ab_shop.kShop = @kShop
                            LEFT JOIN tArtikelBeschreibung ab_wawi ON ab_wawi.kArtikel = a.kArtikel 
                                AND ab_wawi.kSprache = @kSprache 
                                AND ab_wawi.kPlattform = 1 
                                AND ab_wawi.kShop = 0
                            LEFT JOIN tShop sh ON sh.kShop = @kShop
                            LEFT JOIN tSpracheUsed s ON s.kSprache = @kSprache
                            ORDER BY a.cArtNr";
                    }
                    else
                    {
                        query = @"
                            SELECT TOP 500
                                a.cArtNr AS Artikelnummer, 
                                a.kArtikel,
                                ISNULL(ab.cName, a.cArtNr) AS Name,
                                'JTL-Wawi' AS Ausgabekanal,
                                s.cNameDeu AS Sprache,
                                @kSprache AS kSprache,
                                1 AS kPlattform,
                                0 AS kShop
                            FROM tArtikel a
                            INNER JOIN tKategorieArtikel ka ON ka.kArtikel = a.kArtikel AND ka.kKategorie = @kKategorie
                            INNER JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel
                                AND ab.kSprache = @kSprache 
                                AND ab.kPlattform = 1 
                                AND ab.kShop = 0
                            LEFT JOIN tSpracheUsed s ON s.kSprache = @kSprache
                            ORDER BY a.cArtNr";
                    }
                    
                    // CreateCommand ties the command to the shared connection; the command text
                    // and parameters are set on the following lines.
                    using var cmd = main.settingsTab.DbConnection.CreateCommand();
                    cmd.CommandText = query;
                    cmd.Parameters.AddWithValue("@kKategorie", kKategorie);
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                    cmd.Parameters.AddWithValue("@kShop", currentKShop);

                    using var reader = cmd.ExecuteReader();
                    // As in the search, the previous rows are cleared only once the reader is
                    // open.
                    CategoryArticleTable.Items.Clear();

                    while (reader.Read())
                    {
                        CategoryArticleTable.Items.Add(new
                        {
                            Artikelnummer = reader["Artikelnummer"]?.ToString() ?? "",
                            kArtikel = reader["kArtikel"] != DBNull.Value ? (int)reader["kArtikel"] : 0,
                            Name = reader["Name"]?.ToString() ?? "",
                            Ausgabekanal = reader["Ausgabekanal"]?.ToString() ?? "",
                            Sprache = reader["Sprache"]?.ToString() ?? "",
                            kSprache = reader["kSprache"] != DBNull.Value ? (int)reader["kSprache"] : 1,
                            kPlattform = reader["kPlattform"] != DBNull.Value ? (int)reader["kPlattform"] : 1,
                            kShop = reader["kShop"] != DBNull.Value ? (int)reader["kShop"] : 0
                        });
                    }
                }
                catch (Exception ex)
                {
                    main?.ShowGlobalProgressError("Fehler beim Laden der Artikel", new[] { ex.Message });
                    Logger.WriteLog("Fehler beim Laden der Artikel: " + ex.Message, 
                        1, ex: ex, customTag1: "Methode: CategoryTree_SelectedItemChanged", customTag2: "Klasse: WawiArticleCleanHTML");
                }
            }
        }

        /// <summary>
        /// Selecting a row loads that article's description. A selection that becomes null, for
        /// example when Items.Clear empties the grid, is ignored.
        /// </summary>
        private void ArticleTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ArticleTable.SelectedItem != null)
            {
                LoadArticleHtml(ArticleTable.SelectedItem);
            }
        }

        /// <summary>
        /// Same as ArticleTable_SelectionChanged, but for the category grid. Both grids feed the
        /// same single current article.
        /// </summary>
        private void CategoryArticleTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryArticleTable.SelectedItem != null)
            {
                LoadArticleHtml(CategoryArticleTable.SelectedItem);
            }
        }

        /// <summary>
        /// Reads the row's properties by reflection and sets the current article number and key. It
        /// then loads the description for the current channel and language and fills the original
        /// panes, and clears the cleaned panes so that a preview of a previous article cannot be
        /// saved by mistake.
        /// </summary>
        private void LoadArticleHtml(dynamic item)
        {
            try
            {
                currentArtikelnummer = item.GetType().GetProperty("Artikelnummer")?.GetValue(item)?.ToString() ?? "";
                // The unboxing cast needs kArtikel to be an int. A missing property falls back to
                // 0, which later blocks a single save.
                currentKArtikel = (int)(item.GetType().GetProperty("kArtikel")?.GetValue(item) ?? 0);
                string name = item.GetType().GetProperty("Name")?.GetValue(item)?.ToString() ?? "";

                CurrentArticleTextBlock.Text = $"{currentArtikelnummer} - {name}";

                if (main?.settingsTab?.DbConnection != null)
                {
                    string query;
                    
                    // In the shop branch the text comes from the shop row when one exists and
                    // otherwise from the platform-1 row. A single save still targets the shop row
                    // through currentKPlattform and currentKShop, and SaveHtmlToDatabase throws
                    // when that row does not exist. A row is returned only when at least one
                    // description exists.
                    if (currentKShop > 0)
                    {
                        query = @"
                            SELECT 
                                CAST(COALESCE(ab_shop.cBeschreibung, ab_wawi.cBeschreibung) AS NVARCHAR(MAX)) AS cBeschreibung 
                            FROM tArtikel a
                            LEFT JOIN tArtikelBeschreibung ab_shop ON ab_shop.kArtikel = a.kArtikel 
                                AND ab_shop.kSprache = @kSprache 
                                AND ab_shop.kPlattform = 2 
                                AND ab_shop.kShop = @kShop
                            LEFT JOIN tArtikelBeschreibung ab_wawi ON ab_wawi.kArtikel = a.kArtikel 
                                AND ab_wawi.kSprache = @kSprache 
                                AND ab_wawi.kPlattform = 1 
                                AND ab_wawi.kShop = 0
                            WHERE a.cArtNr = @cArtNr
                                AND (ab_shop.kArtikel IS NOT NULL OR ab_wawi.kArtikel IS NOT NULL)";
                    }
                    else
                    {
                        query = @"
                            SELECT 
                                CAST(ab.cBeschreibung AS NVARCHAR(MAX)) AS cBeschreibung 
                            FROM tArtikel a
                            JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel
                            WHERE a.cArtNr = @cArtNr 
                                AND ab.kSprache = @kSprache 
                                AND ab.kPlattform = 1 
                                AND ab.kShop = 0";
                    }
                    
                    var cmd = new SqlCommand(query, main.settingsTab.DbConnection);
                    cmd.Parameters.AddWithValue("@cArtNr", currentArtikelnummer);
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                    cmd.Parameters.AddWithValue("@kShop", currentKShop);

                    using var reader = cmd.ExecuteReader();
                    // Only the first row is read. With no row, the else branch shows the
                    // placeholder instead.
                    if (reader.Read())
                    {
                        // A NULL description comes back as DBNull, whose ToString is empty, so the
                        // panes show an empty description with "0 Zeichen".
                        string originalHtml = reader["cBeschreibung"]?.ToString() ?? "";

                        SetOriginalHtml(originalHtml);
                        OriginalSizeText.Text = $"{originalHtml.Length} Zeichen";

                        // Each tag is replaced by a space, so "<b>A</b>B" becomes " A B". HTML
                        // entities are left as they are.
                        OriginalPlainTextBox.Text = Regex.Replace(originalHtml, "<[^>]+>", " ");

                        try
                        {
                            // The original-side preview renders the safe-mode cleaned version, not
                            // the raw HTML.
                            string originalCleaned = CleanHtmlWithOptions(originalHtml, new CleaningOptions());
                            OriginalPreviewBrowser?.NavigateToString(GetHtmlTemplate(originalCleaned));
                        }
                        catch (Exception) { /* Ignore navigation errors */ }

                        // SaveSingleButton_Click refuses to save while CleanedHtmlTextBox is
                        // empty, so clearing it here means a new preview is required before the
                        // newly loaded article can be saved.
                        CleanedHtmlTextBox.Text = "";
                        CleanedPlainTextBox.Text = "";
                        CleanedSizeText.Text = "0 Zeichen";
                        try
                        {
                            CleanedPreviewBrowser?.NavigateToString(GetHtmlTemplate(""));
                        }
                        catch { /* Ignore navigation errors */ }
                    }
                    else
                    {
                        // The placeholder goes into _originalHtmlRaw as well, so the highlight and
                        // a later preview work on this text.
                        SetOriginalHtml("Keine Beschreibung vorhanden");
                        OriginalSizeText.Text = "0 Zeichen";
                        OriginalPlainTextBox.Text = "";
                        try { OriginalPreviewBrowser?.NavigateToString(GetHtmlTemplate("Keine Beschreibung vorhanden")); } catch { }
                    }
                }

                // Both buttons are enabled even when no description was found or no connection
                // exists. The save and batch handlers do their own checks.
                SaveSingleButton.IsEnabled = true;
                BatchProcessButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Laden des Artikels", new[] { ex.Message });
                Logger.WriteLog("Fehler beim Laden des Artikels: " + ex.Message, 
                    1, ex: ex, customTag1: "Methode: LoadArticleHtml", customTag2: "Klasse: WawiArticleCleanHTML");
            }
        }

        /// <summary>
        /// Shows the expert options panel only while the expert radio button is checked, then
        /// rebuilds the highlight because the option set changed. The null check covers the moment
        /// during XAML loading when the panel field is not yet assigned.
        /// </summary>
        private void CleanMode_Changed(object sender, RoutedEventArgs e)
        {
            if (ExpertOptionsPanel == null) return;
            ExpertOptionsPanel.Visibility = ExpertModeRadio?.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
            RefreshHighlight();
        }

        /// <summary>
        /// A null argument is stored as empty text. The highlight is rebuilt right away so the left
        /// pane matches the new description.
        /// </summary>
        private void SetOriginalHtml(string html)
        {
            _originalHtmlRaw = html ?? "";
            RefreshHighlight();
        }

        /// <summary>
        /// In safe mode it returns the all-true defaults. Otherwise each flag comes from its
        /// checkbox: checked gives true, unchecked gives false, and a null IsChecked, from an
        /// indeterminate or not yet created checkbox, gives true. PreviewButton_Click builds its
        /// options by different rules.
        /// </summary>
        private CleaningOptions GetCurrentOptions()
        {
            if (SafeModeRadio?.IsChecked == true)
                return new CleaningOptions();
            return new CleaningOptions
            {
                KeepFontTags = KeepFontTagsCheckBox?.IsChecked ?? true,
                ConvertWordLists = ConvertWordListsCheckBox?.IsChecked ?? true,
                KeepLinks = KeepLinksCheckBox?.IsChecked ?? true,
                KeepImages = KeepImagesCheckBox?.IsChecked ?? true,
                KeepTables = KeepTablesCheckBox?.IsChecked ?? true,
                RemoveSpanTags = RemoveSpanTagsCheckBox?.IsChecked ?? true,
                RemoveDivTags = RemoveDivTagsCheckBox?.IsChecked ?? true,
                RemoveInlineStyles = RemoveInlineStylesCheckBox?.IsChecked ?? true,
                RemoveStyleTags = RemoveStyleTagsCheckBox?.IsChecked ?? true,
                RemoveWordTags = RemoveWordTagsCheckBox?.IsChecked ?? true,
                RemoveEmptyTags = RemoveEmptyTagsCheckBox?.IsChecked ?? true,
                RemoveAttributes = RemoveAttributesCheckBox?.IsChecked ?? true,
                RemoveScriptTags = RemoveScriptTagsCheckBox?.IsChecked ?? true,
                RemoveComments = RemoveCommentsCheckBox?.IsChecked ?? true,
                NormalizeWhitespace = NormalizeWhitespaceCheckBox?.IsChecked ?? true,
                CleanLineBreaks = CleanLineBreaksCheckBox?.IsChecked ?? true,
                RemoveInvalidAttributes = RemoveInvalidAttributesCheckBox?.IsChecked ?? true,
            };
        }

        /// <summary>
        /// Rebuilds the whole highlight document on every option or text change. Any exception
        /// leaves the previous document in place.
        /// </summary>
        private void RefreshHighlight()
        {
            if (OriginalHtmlRichTextBox == null) return;
            try
            {
                var options = GetCurrentOptions();
                OriginalHtmlRichTextBox.Document = BuildHighlightedDocument(_originalHtmlRaw, options);
            }
            catch (Exception) { /* ignore highlight errors */ }
        }

        private void HighlightOption_Changed(object sender, RoutedEventArgs e)
        {
            RefreshHighlight();
        }

        /// <summary>
        /// Produces a read-only copy of the HTML in which every character that the enabled removal
        /// steps would strip is drawn red and struck through. All patterns are matched against the
        /// unmodified text, not applied one after another. Whitespace, line-break, empty-tag, list
        /// conversion, the unquoted style pattern, table newline replacement and per-tag attribute
        /// whitelisting are not shown.
        /// </summary>
        private FlowDocument BuildHighlightedDocument(string html, CleaningOptions options)
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                PagePadding = new Thickness(4),
                LineHeight = double.NaN // auto-compact
            };

            // An empty input yields one empty paragraph, which also keeps the affected[0] access
            // below safe.
            if (string.IsNullOrEmpty(html))
            {
                doc.Blocks.Add(new Paragraph(new Run("")));
                return doc;
            }

            // One flag per character of the input. A character stays marked once any pattern
            // covers it, so overlapping matches simply merge.
            var affected = new bool[html.Length];

            // Helper: find all matches of a pattern and mark their full span
            void Mark(string pattern, RegexOptions regexOptions = RegexOptions.IgnoreCase)
            {
                try
                {
                    foreach (Match m in Regex.Matches(html, pattern, regexOptions))
                    {
                        int end = Math.Min(m.Index + m.Length, affected.Length);
                        for (int i = m.Index; i < end; i++) affected[i] = true;
                    }
                }
                catch (Exception) { /* ignore per-step highlight errors */ }
            }

            // Mirrors the removal steps of CleanHtmlWithOptions for highlight-only marking.

            // Step 1: remove script tags
            if (options.RemoveScriptTags)
                Mark(@"<script[^>]*>.*?</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Step 2: remove style/CSS blocks
            if (options.RemoveStyleTags)
                Mark(@"<style[^>]*>.*?</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Always removed
            Mark(@"<iframe[^>]*>.*?</iframe>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Each call marks complete elements, from the opening tag to the first matching
            // closing tag, matching the always-removed elements in CleanHtmlWithOptions.
            Mark(@"<object[^>]*>.*?</object>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Mark(@"<embed[^>]*>.*?</embed>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Mark(@"<applet[^>]*>.*?</applet>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Mark(@"<svg[^>]*>.*?</svg>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Mark(@"<canvas[^>]*>.*?</canvas>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Mark(@"<button[^>]*>.*?</button>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // KeepFontTags is the inverse: keep=on means nothing removed here
            if (!options.KeepFontTags)
                Mark(@"</?font(\s[^>]*)?>");

            // KeepLinks = off: strip <a> tags and keep inner text (just mark the tag boundaries)
            if (!options.KeepLinks)
                Mark(@"</?a(\s[^>]*)?>");

            // KeepImages = off: remove <img>
            if (!options.KeepImages)
                Mark(@"<img(\s[^>]*)?/?>");

            // KeepTables = off: remove table structure tags
            if (!options.KeepTables)
            {
                // Marks the tag boundaries only. The cell and row text stays unmarked, although
                // cleaning turns row tags into line breaks and closing cell tags into spaces.
                Mark(@"</?(table|tbody|thead|tfoot|caption|colgroup|col)(\s[^>]*)?/?>");
                Mark(@"</?tr(\s[^>]*)?>");
                Mark(@"</?(td|th)(\s[^>]*)?>");
            }

            // RemoveWordTags: Word-specific namespace tags
            if (options.RemoveWordTags)
            {
                // These patterns are the same strings as step 15 of CleanHtmlWithOptions, so
                // highlight and cleaning agree on what counts as an Office-specific tag or
                // conditional comment.
                Mark(@"<\?xml:namespace[^>]*\/?>" );
                Mark(@"<\?xml[^>]*\?>" );
                Mark(@"<o:[^>]*>.*?</o:[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Mark(@"<o:[^>]*\s*\/?>");
                Mark(@"</o:[^>]*>");
                Mark(@"<w:[^>]*>.*?</w:[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Mark(@"<w:[^>]*\s*\/?>");
                Mark(@"</w:[^>]*>");
                Mark(@"<v:[^>]*>.*?</v:[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Mark(@"<v:[^>]*\s*\/?>");
                Mark(@"</v:[^>]*>");
                Mark(@"<m:[^>]*>.*?</m:[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Mark(@"<m:[^>]*\s*\/?>");
                Mark(@"</m:[^>]*>");
                Mark(@"<!--\[if[^\]]*\]>.*?<!\[endif\]-->", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Mark(@"<!--\[if[^\]]*\]>");
                Mark(@"<!\[endif\]-->");
            }

            // RemoveComments
            if (options.RemoveComments)
                Mark(@"<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // RemoveSpanTags
            if (options.RemoveSpanTags)
                Mark(@"</?span[^>]*>");

            // RemoveDivTags
            if (options.RemoveDivTags)
                Mark(@"</?div[^>]*>");

            // Always-removed layout tags
            Mark(@"</?section[^>]*>");
            Mark(@"</?article[^>]*>");
            Mark(@"</?aside[^>]*>");
            Mark(@"</?header[^>]*>");
            Mark(@"</?footer[^>]*>");
            Mark(@"</?nav[^>]*>");
            Mark(@"</?main[^>]*>");

            // RemoveInlineStyles
            if (options.RemoveInlineStyles)
            {
                // The lookbehind placed after "=" requires a "<" earlier with no "<" or ">" in
                // between, so only attributes inside a tag match. For example, in <p style="x">
                // the attribute is marked, while the text a style="x" outside any tag is not.
                Mark(@"\s+style\s*=(?<=<[^<>]*)\s*""[^""]*""");
                Mark(@"\s+style\s*=(?<=<[^<>]*)\s*'[^']*'");
            }

            // RemoveAttributes: class, id, style
            if (options.RemoveAttributes)
            {
                // The same inside-tag rule applied to class, id and style attributes in double and
                // single quotes.
                Mark(@"\s+(class|id|style)\s*=(?<=<[^<>]*)\s*""[^""]*""");
                Mark(@"\s+(class|id|style)\s*=(?<=<[^<>]*)\s*'[^']*'");
            }

            // RemoveInvalidAttributes
            if (options.RemoveInvalidAttributes)
            {
                // Marks attribute names made of backslash and question-mark runs, bare runs of two
                // or more question marks, and on... event handler attributes in either quote
                // style.
                Mark(@"\s*\\+\?+\s*=\s*""[^""]*""");
                Mark(@"\s*\\+\?+\s*=\s*'[^']*'");
                Mark(@"\s*\?+\s*=\s*""[^""]*""");
                Mark(@"\s*\?+\s*=\s*'[^']*'");
                Mark(@"\s+\\+\?+(?=[\s>])");
                Mark(@"\s+\?{2,}(?=[\s>])");
                Mark(@"\s*on[a-z]+\s*=\s*""[^""]*""");
                Mark(@"\s*on[a-z]+\s*=\s*'[^']*'");
            }

            // Build the FlowDocument: split into runs, add line breaks for readability
            var para = new Paragraph { Margin = new Thickness(0) };

            // Walks the flags and emits one segment per run of equal flags. For example, "ab<x>c"
            // with "<x>" marked gives the segments "ab" kept, "<x>" removed and "c" kept.
            int segStart = 0;
            bool segRemoved = affected[0];

            // The loop runs one position past the end, so that the final segment is flushed when i
            // equals html.Length.
            for (int i = 1; i <= html.Length; i++)
            {
                bool segEnd = i < html.Length && affected[i];
                if (i == html.Length || segEnd != segRemoved)
                {
                    AppendSegment(para, html.Substring(segStart, i - segStart), segRemoved);
                    segStart = i;
                    segRemoved = segEnd;
                }
            }

            doc.Blocks.Add(para);
            return doc;
        }

        /// <summary>
        /// Turns every line ending into a LineBreak and styles each non-empty line as one run. For
        /// example, "a\r\n\r\nb" gives "a", two LineBreaks and "b", so blank lines stay visible.
        /// </summary>
        private static void AppendSegment(Paragraph para, string text, bool isRemoved)
        {
            if (string.IsNullOrEmpty(text)) return;

            // Replace \r\n → \n and \r → \n first, then split on \n so all line endings become LineBreaks
            var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
            var lines = normalized.Split('\n');
            for (int l = 0; l < lines.Length; l++)
            {
                if (l > 0) para.Inlines.Add(new LineBreak());
                if (lines[l].Length == 0) continue;

                var run = new Run(lines[l]);
                if (isRemoved)
                {
                    run.Foreground = RemovedForeground;
                    run.Background = RemovedBackground;
                    run.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                }
                para.Inlines.Add(run);
            }
        }

        /// <summary>
        /// Cleans _originalHtmlRaw with the chosen mode and fills the cleaned HTML, plain-text and
        /// preview panes. It also reports original size, cleaned size and the reduction.
        /// </summary>
        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string original = _originalHtmlRaw;
                if (string.IsNullOrWhiteSpace(original))
                {
                    main?.ShowGlobalProgressInfo("Information", new[] { "Kein HTML-Code vorhanden." });
                    return;
                }

                // Read options from checkboxes
                bool keepFontTags = SafeModeRadio?.IsChecked != true && KeepFontTagsCheckBox?.IsChecked == true;
                bool convertWordLists = ConvertWordListsCheckBox?.IsChecked == true;
                bool keepLinks = SafeModeRadio?.IsChecked != true && KeepLinksCheckBox?.IsChecked == true;
                bool keepImages = SafeModeRadio?.IsChecked != true && KeepImagesCheckBox?.IsChecked == true;
                bool keepTables = SafeModeRadio?.IsChecked != true && KeepTablesCheckBox?.IsChecked == true;
                bool removeSpanTags = ExpertModeRadio?.IsChecked == true && RemoveSpanTagsCheckBox?.IsChecked != false;
                bool removeDivTags = ExpertModeRadio?.IsChecked == true && RemoveDivTagsCheckBox?.IsChecked != false;
                bool removeInlineStyles = ExpertModeRadio?.IsChecked == true && RemoveInlineStylesCheckBox?.IsChecked != false;
                bool removeStyleTags = ExpertModeRadio?.IsChecked == true && RemoveStyleTagsCheckBox?.IsChecked != false;
                bool removeWordTags = ExpertModeRadio?.IsChecked == true && RemoveWordTagsCheckBox?.IsChecked != false;
                bool removeEmptyTags = ExpertModeRadio?.IsChecked == true && RemoveEmptyTagsCheckBox?.IsChecked != false;
                bool removeAttributes = ExpertModeRadio?.IsChecked == true && RemoveAttributesCheckBox?.IsChecked != false;
                bool removeScriptTags = ExpertModeRadio?.IsChecked == true && RemoveScriptTagsCheckBox?.IsChecked != false;
                bool removeComments = ExpertModeRadio?.IsChecked == true && RemoveCommentsCheckBox?.IsChecked != false;
                bool normalizeWhitespace = ExpertModeRadio?.IsChecked == true && NormalizeWhitespaceCheckBox?.IsChecked != false;
                bool cleanLineBreaks = ExpertModeRadio?.IsChecked == true && CleanLineBreaksCheckBox?.IsChecked != false;
                bool removeInvalidAttributes = ExpertModeRadio?.IsChecked == true && RemoveInvalidAttributesCheckBox?.IsChecked != false;

                string cleaned;
                if (SafeModeRadio?.IsChecked == true)
                {
                    var safeOptions = new CleaningOptions();
                    cleaned = CleanHtmlWithOptions(original, safeOptions);
                }
                else
                {
                    var options = new CleaningOptions
                    {
                        KeepFontTags = keepFontTags,
                        ConvertWordLists = convertWordLists,
                        KeepLinks = keepLinks,
                        KeepImages = keepImages,
                        KeepTables = keepTables,
                        RemoveSpanTags = removeSpanTags,
                        RemoveDivTags = removeDivTags,
                        RemoveInlineStyles = removeInlineStyles,
                        RemoveStyleTags = removeStyleTags,
                        RemoveWordTags = removeWordTags,
                        RemoveEmptyTags = removeEmptyTags,
                        RemoveAttributes = removeAttributes,
                        RemoveScriptTags = removeScriptTags,
                        RemoveComments = removeComments,
                        NormalizeWhitespace = normalizeWhitespace,
                        CleanLineBreaks = cleanLineBreaks,
                        RemoveInvalidAttributes = removeInvalidAttributes
                    };
                    cleaned = CleanHtmlWithOptions(original, options);
                }

                // The text box receives the re-encoded text, and a single save writes the text box
                // content, so the saved HTML includes that character rewrite and any manual edits.
                CleanedHtmlTextBox.Text = FixEncodingIfNeeded(cleaned);

                // The counts use the cleaned text before re-encoding. The difference becomes
                // negative when the result is longer, for example after list conversion adds <ul>
                // and <li> tags, and the label then shows two minus signs.
                int charsRemoved = original.Length - cleaned.Length;

                OriginalSizeText.Text = $"{original.Length} Zeichen";
                CleanedSizeText.Text = $"{cleaned.Length} Zeichen (-{charsRemoved})";

                CleanedPlainTextBox.Text = Regex.Replace(FixEncodingIfNeeded(cleaned), "<[^>]+>", " ");

                // Selects tab index 1 of the cleaned side. The tab handler below acts only on
                // indices 0 and 2, so this switch re-renders nothing.
                CleanedTabControl.SelectedIndex = 1;

                try
                {
                    CleanedPreviewBrowser?.NavigateToString(GetHtmlTemplate(FixEncodingIfNeeded(cleaned)));
                }
                catch (Exception) { /* Ignore navigation errors */ }

                string mode = SafeModeRadio?.IsChecked == true ? "Sicher-Modus" : "Experten-Modus";
                // For example, 1000 original and 750 cleaned characters give 250 removed and 25.0
                // percent. An empty original gives 0 rather than a division by zero.
                double reductionPercent = original.Length > 0 ? (charsRemoved * 100.0 / original.Length) : 0;

                main?.ShowGlobalProgressSuccess("Bereinigung erfolgreich", new[] {
                    $"HTML wurde erfolgreich bereinigt ({mode}).",
                    $"Original: {original.Length} Zeichen",
                    $"Bereinigt: {cleaned.Length} Zeichen",
                    $"Reduzierung: {charsRemoved} Zeichen ({reductionPercent:F1}%)"
                });
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler bei der Bereinigung", new[] { ex.Message });
                Logger.WriteLog($"Fehler bei der Bereinigung: {ex.Message}", 
                    1, ex: ex, customTag1: "Methode: PreviewButton_Click", customTag2: "Klasse: WawiArticleCleanHTML");
            }
        }

        /// <summary>
        /// Wraps the content in a full UTF-8 page with a fixed body style. The content is inserted
        /// unescaped, so it renders as HTML, and placeholder text appears as plain text.
        /// </summary>
        private string GetHtmlTemplate(string content)
        {
            return "<!DOCTYPE html><html><head><meta charset='utf-8'><style>" +
                   "body { font-family: Arial, sans-serif; padding: 10px; background: white; margin: 0; overflow: hidden; }" +
                   "</style></head><body>" + content + "</body></html>";
        }

        /// <summary>
        /// Both load handlers resize their browser. A sender that is not a WebBrowser arrives as
        /// null and nothing happens.
        /// </summary>
        private void OriginalPreviewBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            AdjustWebBrowserHeight(sender as WebBrowser);
        }

        private void CleanedPreviewBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            AdjustWebBrowserHeight(sender as WebBrowser);
        }

        /// <summary>
        /// Reads the rendered page's scroll height through the COM document and grows the browser
        /// to fit. Every failure is swallowed and leaves the height unchanged.
        /// </summary>
        private void AdjustWebBrowserHeight(WebBrowser browser)
        {
            try
            {
                if (browser?.Document != null)
                {
                    dynamic doc = browser.Document;
                    if (doc.body != null)
                    {
                        // For example, a scrollHeight of 500 sets the height to 520. A
                        // scrollHeight of 150 gives 170, which is not above 200, so the earlier
                        // height stays.
                        int height = (int)doc.body.scrollHeight + 20;
                        if (height > 200)
                        {
                            browser.Height = height;
                        }
                    }
                }
            }
            catch (Exception) { /* Ignore scrolling errors */ }
        }

        /// <summary>
        /// Re-renders the tab being opened. Index 0 shows the safe-mode cleaned version of the
        /// original and index 2 refreshes the tag-stripped text; other indices do nothing.
        /// </summary>
        private void OriginalTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OriginalTabControl == null) return;
            
            switch (OriginalTabControl.SelectedIndex)
            {
                case 0: // Cleaned HTML Preview
                    if (!string.IsNullOrEmpty(_originalHtmlRaw))
                    {
                        try { OriginalPreviewBrowser?.NavigateToString(GetHtmlTemplate(CleanHtmlWithOptions(_originalHtmlRaw, new CleaningOptions()))); } catch { }
                    }
                    break;
                case 2: // Original Text
                    if (!string.IsNullOrEmpty(_originalHtmlRaw) && OriginalPlainTextBox != null)
                    {
                        try { OriginalPlainTextBox.Text = Regex.Replace(_originalHtmlRaw, "<[^>]+>", " "); } catch { }
                    }
                    break;
            }
        }

        /// <summary>
        /// Index 0 renders the current content of CleanedHtmlTextBox, including manual edits, after
        /// the same re-encoding as the preview. Index 2 strips tags from the box without
        /// re-encoding.
        /// </summary>
        private void CleanedTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CleanedTabControl == null) return;
            
            switch (CleanedTabControl.SelectedIndex)
            {
                case 0: // Cleaned HTML Preview
                    if (!string.IsNullOrEmpty(CleanedHtmlTextBox?.Text))
                    {
                        try { CleanedPreviewBrowser?.NavigateToString(GetHtmlTemplate(FixEncodingIfNeeded(CleanedHtmlTextBox.Text))); } catch { }
                    }
                    break;
                case 2: // Plain Text
                    if (!string.IsNullOrEmpty(CleanedHtmlTextBox?.Text) && CleanedPlainTextBox != null)
                    {
                        try { CleanedPlainTextBox.Text = Regex.Replace(CleanedHtmlTextBox.Text, "<[^>]+>", " "); } catch { }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs a fixed sequence of regex replacements, each step working on the output of the one
        /// before, so order matters. Script and style blocks go before comments and attributes are
        /// touched, list conversion sees paragraphs before their attributes are stripped, and
        /// whitespace work happens after all tag removal. Whitespace-only input returns empty text.
        /// </summary>
        private string CleanHtmlWithOptions(string html, CleaningOptions options)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";

            string result = html;

            // 1. Entferne Script-Tags
            if (options.RemoveScriptTags)
            {
                result = Regex.Replace(result, @"<script[^>]*>.*?</script>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            // 2. Entferne Style/CSS-Blöcke
            if (options.RemoveStyleTags)
            {
                result = Regex.Replace(result, @"<style[^>]*>.*?</style>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            // 3-10. Always remove: iFrames, Objects, Embeds, Applets, SVG, Canvas, Buttons
            result = Regex.Replace(result, @"<iframe[^>]*>.*?</iframe>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            result = Regex.Replace(result, @"<object[^>]*>.*?</object>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            result = Regex.Replace(result, @"<embed[^>]*>.*?</embed>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            result = Regex.Replace(result, @"<applet[^>]*>.*?</applet>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            result = Regex.Replace(result, @"<svg[^>]*>.*?</svg>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            result = Regex.Replace(result, @"<canvas[^>]*>.*?</canvas>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            result = Regex.Replace(result, @"<button[^>]*>.*?</button>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // 11. Font-Tags behalten/entfernen
            if (!options.KeepFontTags)
            {
                // Only the tags are removed, and the text inside the font element stays.
                result = Regex.Replace(result, @"</?font(\s[^>]*)?>", "", RegexOptions.IgnoreCase);
            }

            // 12. Link-Tags behalten/entfernen
            if (!options.KeepLinks)
            {
                // Link tags are removed and their link text stays in place.
                result = Regex.Replace(result, @"</?a(\s[^>]*)?>", "", RegexOptions.IgnoreCase);
            }
            
            // 13. Bild-Tags behalten/entfernen
            if (!options.KeepImages)
            {
                result = Regex.Replace(result, @"<img(\s[^>]*)?/?>", "", RegexOptions.IgnoreCase);
            }
            
            // 14. Tabellen behalten/entfernen
            if (!options.KeepTables)
            {
                result = Regex.Replace(result, @"</?(table|tbody|thead|tfoot|caption|colgroup|col)(\s[^>]*)?/?>", "", RegexOptions.IgnoreCase);
                // Without tables, row tags become line breaks and closing cell tags become spaces,
                // so the cell text stays readable. For example, <tr><td>A</td><td>B</td></tr>
                // becomes "\nA B \n".
                result = Regex.Replace(result, @"</?tr(\s[^>]*)?>", "\n", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"</(td|th)>", " ", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<(td|th)(\s[^>]*)?>", "", RegexOptions.IgnoreCase);
            }
            
            // 15. Word-spezifische Tags entfernen
            if (options.RemoveWordTags)
            {
                // Removes XML declarations, namespace prefixes o:, w:, v: and m: (as paired
                // elements, single tags and stray closing tags) and conditional comments, with
                // their content when both ends are present.
                result = Regex.Replace(result, @"<\?xml:namespace[^>]*\/?>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<\?xml[^>]*\?>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<o:[^>]*>.*?</o:[^>]*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                result = Regex.Replace(result, @"<o:[^>]*\s*\/?>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"</o:[^>]*>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<w:[^>]*>.*?</w:[^>]*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                result = Regex.Replace(result, @"<w:[^>]*\s*\/?>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"</w:[^>]*>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<v:[^>]*>.*?</v:[^>]*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                result = Regex.Replace(result, @"<v:[^>]*\s*\/?>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"</v:[^>]*>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<m:[^>]*>.*?</m:[^>]*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                result = Regex.Replace(result, @"<m:[^>]*\s*\/?>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"</m:[^>]*>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<!--\[if[^\]]*\]>.*?<!\[endif\]-->", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                result = Regex.Replace(result, @"<!--\[if[^\]]*\]>", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<!\[endif\]-->", "", RegexOptions.IgnoreCase);
            }

            // 16. HTML-Kommentare entfernen
            if (options.RemoveComments)
            {
                // Runs after the conditional-comment patterns, so it strips whatever comments
                // remain, content included.
                result = Regex.Replace(result, @"<!--.*?-->", "", RegexOptions.Singleline);
            }

            // 17. Span-Tags entfernen
            if (options.RemoveSpanTags)
            {
                // Only the span tags go; their text and any nested markup stay.
                result = Regex.Replace(result, @"</?span[^>]*>", "", RegexOptions.IgnoreCase);
            }

            // 18. Div-Tags entfernen
            if (options.RemoveDivTags)
            {
                result = Regex.Replace(result, @"</?div[^>]*>", "", RegexOptions.IgnoreCase);
            }

            // 19. Layout-Tags immer entfernen
            result = Regex.Replace(result, @"</?section[^>]*>", "", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"</?article[^>]*>", "", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"</?aside[^>]*>", "", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"</?header[^>]*>", "", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"</?footer[^>]*>", "", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"</?nav[^>]*>", "", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"</?main[^>]*>", "", RegexOptions.IgnoreCase);
            
            // 20. Listen konvertieren
            if (options.ConvertWordLists)
            {
                // Runs after span and div removal, so a list paragraph that held its marker inside
                // a span can now start directly with the marker.
                result = ConvertWordListsToHtml(result);
            }
            
            // 21. Inline Styles entfernen (nur als Attribut innerhalb eines Tags)
            if (options.RemoveInlineStyles)
            {
                // Three forms are removed: double-quoted, single-quoted, and an unquoted value up
                // to the next whitespace or ">". All three use the inside-tag lookbehind.
                result = Regex.Replace(result, @"\s+style\s*=(?<=<[^<>]*)\s*""[^""]*""", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s+style\s*=(?<=<[^<>]*)\s*'[^']*'", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s+style\s*=(?<=<[^<>]*)\s*[^\s>]+", "", RegexOptions.IgnoreCase);
            }
            
            // 22. class, id, style entfernen (nur als Attribut innerhalb eines Tags)
            if (options.RemoveAttributes)
            {
                // The same three value forms for class, id and style together. This means style
                // goes here even when RemoveInlineStyles is off.
                result = Regex.Replace(result, @"\s+(class|id|style)\s*=(?<=<[^<>]*)\s*""[^""]*""", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s+(class|id|style)\s*=(?<=<[^<>]*)\s*'[^']*'", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s+(class|id|style)\s*=(?<=<[^<>]*)\s*[^\s>]+", "", RegexOptions.IgnoreCase);
            }
            
            // 23. Ungültige Attribute entfernen
            if (options.RemoveInvalidAttributes)
            {
                // Removes the odd backslash and question-mark attribute names in several shapes
                // and every on... event handler attribute with a quoted value.
                result = Regex.Replace(result, @"\s*\\+\?+\s*=\s*""[^""]*""", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s*\\+\?+\s*=\s*'[^']*'", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s*\?+\s*=\s*""[^""]*""", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s*\?+\s*=\s*'[^']*'", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s+\\+\?+(?=[\s>])", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s+\?{2,}(?=[\s>])", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s*on[a-z]+\s*=\s*""[^""]*""", "", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\s*on[a-z]+\s*=\s*'[^']*'", "", RegexOptions.IgnoreCase);
            }

            // Alle öffnenden Tags von Attributen bereinigen
            result = Regex.Replace(result, @"<([a-z][a-z0-9]*)\s+([^>]*?)(/?)>", m => 
                CleanTagAttributes(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, options),
                RegexOptions.IgnoreCase);

            // 24. Whitespace normalisieren
            if (options.NormalizeWhitespace)
            {
                // Runs of "&nbsp;" entities, with or without whitespace between them, collapse to
                // one entity. For example, "&nbsp; &nbsp;&nbsp;" becomes "&nbsp;".
                result = Regex.Replace(result, @"(&nbsp;\s*){2,}", "&nbsp;", RegexOptions.IgnoreCase);
                // Trailing "&nbsp;" directly before a closing tag is removed.
                result = Regex.Replace(result, @"(&nbsp;\s*)+</", "</", RegexOptions.IgnoreCase);
                // Spaces and tabs collapse to one space. Three or more line breaks become two, and
                // then, with Multiline, whitespace at line starts and ends is removed. That last
                // step also swallows blank lines and the break around them: traced, "a\n\nb"
                // becomes "ab", while "a\nb" stays.
                result = Regex.Replace(result, @"[ \t]+", " ");
                result = Regex.Replace(result, @"(\r?\n){3,}", "\n\n");
                result = Regex.Replace(result, @"^\s+|\s+$", "", RegexOptions.Multiline);
            }

            // 25. Zeilenumbrüche bereinigen
            if (options.CleanLineBreaks)
            {
                // Line endings are unified to "\n" first, so the later patterns only need to
                // handle "\n".
                result = Regex.Replace(result, @"\r\n|\r", "\n");
                // Runs of line-break tags collapse to exactly two. For example, "<br><br/><br>"
                // becomes "<br><br>". The first pattern also removes whitespace after the last tag
                // of the run.
                result = Regex.Replace(result, @"(<br\s*/?>\s*){3,}", "<br><br>", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"<br\s*/?>(\s*<br\s*/?>)+", "<br><br>", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, @"\n{3,}", "\n\n");
                // Removes blank lines at the start of every line, including leading empty lines of
                // the text.
                result = Regex.Replace(result, @"^(\s*\n)+", "", RegexOptions.Multiline);
            }

            // 26. Leere Tags entfernen
            if (options.RemoveEmptyTags)
            {
                // Five passes let nested empty elements disappear level by level. For example,
                // <b><i></i></b> needs two passes: the first removes <i></i> and the second the
                // now empty <b></b>. The \1 backreference requires the same tag name at both ends.
                for (int i = 0; i < 5; i++)
                {
                    result = Regex.Replace(result, @"<(b|strong|i|em|u|sup|sub|font)(?:\s[^>]*)?>\s*</\1>", "", RegexOptions.IgnoreCase);
                    result = Regex.Replace(result, @"<(p|li|td|th|h[1-6])(?:\s[^>]*)?>\s*</\1>", "", RegexOptions.IgnoreCase);
                }
            }

            // Finale Bereinigung
            return Regex.Replace(result.Trim(), @"  +", " ");
        }

        /// <summary>
        /// Called for every opening tag that has whitespace after its name, whatever the options,
        /// so each such tag is rebuilt from a whitelist and all other attributes are dropped. For
        /// example, with the defaults &lt;p class="x" align="center"&gt; becomes &lt;p&gt;, and
        /// &lt;img SRC='a.png' border=0&gt; becomes &lt;img src="a.png"&gt;. Tags without
        /// attributes are left untouched, and the tag name keeps its original case.
        /// </summary>
        private string CleanTagAttributes(string tagName, string attributes, string selfClose, CleaningOptions options)
        {
            var tagNameLower = tagName.ToLower();
            var keepAttributes = new List<string>();

            // Font-Tags
            if (tagNameLower == "font" && options.KeepFontTags)
            {
                // face and color are kept only with quoted values, while size may also be
                // unquoted. Every kept value is written back in double quotes.
                var faceMatch = Regex.Match(attributes, @"face\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (faceMatch.Success) keepAttributes.Add($"face=\"{faceMatch.Groups[1].Value}\"");
                var colorMatch = Regex.Match(attributes, @"color\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (colorMatch.Success) keepAttributes.Add($"color=\"{colorMatch.Groups[1].Value}\"");
                var sizeMatch = Regex.Match(attributes, @"size\s*=\s*[""']?([^""'\s>]*)[""']?", RegexOptions.IgnoreCase);
                if (sizeMatch.Success) keepAttributes.Add($"size=\"{sizeMatch.Groups[1].Value}\"");
            }

            // Link-Tags
            if (tagNameLower == "a" && options.KeepLinks)
            {
                var hrefMatch = Regex.Match(attributes, @"href\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                // A link whose href starts with "javascript:", in any letter case, loses the href,
                // leaving a bare <a> tag around the text.
                if (hrefMatch.Success && !hrefMatch.Groups[1].Value.ToLower().StartsWith("javascript:"))
                    keepAttributes.Add($"href=\"{hrefMatch.Groups[1].Value}\"");
                var targetMatch = Regex.Match(attributes, @"target\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (targetMatch.Success) keepAttributes.Add($"target=\"{targetMatch.Groups[1].Value}\"");
            }

            // Image-Tags
            if (tagNameLower == "img" && options.KeepImages)
            {
                var srcMatch = Regex.Match(attributes, @"src\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (srcMatch.Success) keepAttributes.Add($"src=\"{srcMatch.Groups[1].Value}\"");
                var altMatch = Regex.Match(attributes, @"alt\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (altMatch.Success) keepAttributes.Add($"alt=\"{altMatch.Groups[1].Value}\"");
                var widthMatch = Regex.Match(attributes, @"width\s*=\s*[""']?([^""'\s>]*)[""']?", RegexOptions.IgnoreCase);
                if (widthMatch.Success) keepAttributes.Add($"width=\"{widthMatch.Groups[1].Value}\"");
                var heightMatch = Regex.Match(attributes, @"height\s*=\s*[""']?([^""'\s>]*)[""']?", RegexOptions.IgnoreCase);
                if (heightMatch.Success) keepAttributes.Add($"height=\"{heightMatch.Groups[1].Value}\"");
            }

            // Table cell attributes
            if (tagNameLower == "td" || tagNameLower == "th")
            {
                // colspan and rowspan are kept only as digit values. With KeepTables off the cell
                // tags are already gone, so this branch does not see them.
                if (options.KeepTables)
                {
                    var colspanMatch = Regex.Match(attributes, @"colspan\s*=\s*[""']?(\d+)[""']?", RegexOptions.IgnoreCase);
                    if (colspanMatch.Success) keepAttributes.Add($"colspan=\"{colspanMatch.Groups[1].Value}\"");
                    var rowspanMatch = Regex.Match(attributes, @"rowspan\s*=\s*[""']?(\d+)[""']?", RegexOptions.IgnoreCase);
                    if (rowspanMatch.Success) keepAttributes.Add($"rowspan=\"{rowspanMatch.Groups[1].Value}\"");
                }
            }

            // Rettung vor Löschung - class, id, style
            if (!options.RemoveAttributes)
            {
                // class and id survive only when RemoveAttributes is off; in that case step 22 did
                // not remove them either.
                var classMatch = Regex.Match(attributes, @"class\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (classMatch.Success) keepAttributes.Add($"class=\"{classMatch.Groups[1].Value}\"");
                var idMatch = Regex.Match(attributes, @"id\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (idMatch.Success) keepAttributes.Add($"id=\"{idMatch.Groups[1].Value}\"");
            }
            
            // style needs both flags off, because step 21 or step 22 would already have removed
            // it.
            if (!options.RemoveAttributes && !options.RemoveInlineStyles)
            {
                var styleMatch = Regex.Match(attributes, @"style\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (styleMatch.Success) keepAttributes.Add($"style=\"{styleMatch.Groups[1].Value}\"");
            }

            // Tag zusammenbauen
            if (keepAttributes.Count > 0)
            {
                // A trailing "/" in the original tag is kept as "/>" with no space before it.
                if (selfClose == "/")
                    return $"<{tagName} {string.Join(" ", keepAttributes)}/>";
                else
                    return $"<{tagName} {string.Join(" ", keepAttributes)}>";
            }
            else
            {
                if (selfClose == "/")
                    return $"<{tagName}/>";
                else
                    return $"<{tagName}>";
            }
        }

        /// <summary>
        /// Works line by line. Input is split on "\n" and "\r" with empty pieces dropped, each line
        /// is trimmed, and output lines end in Environment.NewLine, so blank lines and the original
        /// line endings are not preserved. A line is a list item when a &lt;p&gt; tag is followed,
        /// directly or after one inner tag, by one of the marker characters in the pattern.
        /// Consecutive items form one &lt;ul&gt;.
        /// </summary>
        private string ConvertWordListsToHtml(string html)
        {
            var lines = html.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new System.Text.StringBuilder();
            var currentList = new List<string>();
            bool inList = false;

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                bool isListItem = Regex.IsMatch(trimmed, @"<p[^>]*>\s*[Â·â€¢â€£â–ªâ–¸]\s*", RegexOptions.IgnoreCase) || 
                                  Regex.IsMatch(trimmed, @"<p[^>]*>\s*<[^>]*>\s*[Â·â€¢â€£â–ªâ–¸]", RegexOptions.IgnoreCase);

                if (isListItem)
                {
                    // inList marks that items are being gathered. The matching <ul> is written
                    // only when a non-item line or the end of input arrives.
                    if (!inList)
                    {
                        inList = true;
                    }
                    
                    var content = trimmed;
                    // Removes the paragraph wrapper, a leading marker with the spaces or &nbsp;
                    // entities after it, and an empty leading span. For example, a line of <p
                    // class="x">, a marker, "&nbsp;&nbsp;Text" and </p> yields "Text".
                    content = Regex.Replace(content, @"^<p[^>]*>", "", RegexOptions.IgnoreCase);
                    content = Regex.Replace(content, @"</p>\s*$", "", RegexOptions.IgnoreCase);
                    // This strips the leading marker together with any following spaces or
                    // "&nbsp;" entities, so only the item text goes into the "<li>".
                    content = Regex.Replace(content, @"^\s*[Â·â€¢â€£â–ªâ–¸]\s*(&nbsp;|\s)*", "", RegexOptions.IgnoreCase);
                    content = Regex.Replace(content, @"^<span[^>]*>\s*</span>\s*", "", RegexOptions.IgnoreCase);
                    content = content.Trim();
                    
                    // An item that is empty after stripping is dropped without ending the list, so
                    // the lines around it still share one <ul>.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        currentList.Add(content);
                    }
                }
                else
                {
                    // A normal line first flushes any gathered items as one <ul>, then is written
                    // unchanged apart from trimming.
                    if (inList && currentList.Count > 0)
                    {
                        result.AppendLine("<ul>");
                        foreach (var item in currentList)
                        {
                            result.AppendLine($"<li>{item}</li>");
                        }
                        result.AppendLine("</ul>");
                        currentList.Clear();
                        inList = false;
                    }
                    result.AppendLine(trimmed);
                }
            }

            // Items still pending at the end of input are flushed, so a list on the last lines is
            // not lost.
            if (inList && currentList.Count > 0)
            {
                result.AppendLine("<ul>");
                foreach (var item in currentList)
                {
                    result.AppendLine($"<li>{item}</li>");
                }
                result.AppendLine("</ul>");
            }

            return result.ToString();
        }

        /// <summary>
        /// Writes the current content of CleanedHtmlTextBox, manual edits included, to the current
        /// article's description row for the current channel and language.
        /// </summary>
        private void SaveSingleButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentArtikelnummer) || currentKArtikel == 0)
            {
                main?.ShowGlobalProgressWarning("Kein Artikel", new[] { "Bitte wählen Sie zuerst einen Artikel aus." });
                return;
            }

            string cleaned = CleanedHtmlTextBox.Text;
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                main?.ShowGlobalProgressWarning("Keine Vorschau", new[] { "Bitte generieren Sie zuerst eine Vorschau." });
                return;
            }

            try
            {
                // Order matters: backup of the original first, then the UPDATE, then the row tint.
                // CreateBackup logs its own errors instead of throwing, so the save continues even
                // when no backup file was written. If the UPDATE throws, the article is not marked
                // as cleaned.
                CreateBackup(currentArtikelnummer, _originalHtmlRaw, currentKSprache, currentKPlattform, currentKShop);
                SaveHtmlToDatabase(currentKArtikel, cleaned, currentKSprache, currentKPlattform, currentKShop);
                MarkArticleAsCleaned(currentArtikelnummer, currentKSprache, currentKPlattform, currentKShop);
                
                main?.ShowGlobalProgressSuccess("Gespeichert", new[] { 
                    $"Artikel {currentArtikelnummer} wurde erfolgreich bereinigt und gespeichert.", 
                    $"Backup erstellt: {backupPath}"
                });
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Speichern", new[] { ex.Message });
                Logger.WriteLog($"Fehler beim Speichern: {ex.Message}", 
                    1, ex: ex, customTag1: "Methode: SaveSingleButton_Click", customTag2: "Klasse: WawiArticleCleanHTML");
            }
        }

        /// <summary>
        /// Collects the selected rows of both grids. An article selected in both appears twice and
        /// is processed twice, the second time cleaning text that was already cleaned.
        /// </summary>
        private async void BatchProcessButton_Click(object sender, RoutedEventArgs e)
        {
            var items = new List<object>();
            
            foreach (var item in ArticleTable.SelectedItems)
            {
                items.Add(item);
            }

            foreach (var item in CategoryArticleTable.SelectedItems)
            {
                items.Add(item);
            }

            if (items.Count == 0)
            {
                main?.ShowGlobalProgressWarning("Keine Auswahl", new[] { "Bitte wählen Sie mindestens einen Artikel aus." });
                return;
            }

            // Confirmation is a modal dialog. Any answer other than Yes cancels before anything is
            // written.
            var result = MessageBox.Show(
                $"Sollen {items.Count} Artikel bereinigt werden?\n\nDie Originale werden als Backup gespeichert.",
                "Batch-Verarbeitung", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            await ProcessBatch(items);
        }

        /// <summary>
        /// Processes every row currently listed in CategoryArticleTable, which holds at most the
        /// 500 articles returned for the selected category, not only the selected rows.
        /// </summary>
        private async void CategoryBatchButton_Click(object sender, RoutedEventArgs e)
        {
            if (CategoryArticleTable.Items.Count == 0)
            {
                main?.ShowGlobalProgressWarning("Keine Artikel", new[] { "Keine Artikel in der Kategorie vorhanden." });
                return;
            }

            var result = MessageBox.Show(
                $"Sollen alle {CategoryArticleTable.Items.Count} Artikel dieser Kategorie bereinigt werden?\n\nDie Originale werden als Backup gespeichert.",
                "Kategorie bereinigen", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            var items = new List<object>();
            foreach (var item in CategoryArticleTable.Items)
            {
                items.Add(item);
            }

            await ProcessBatch(items);
        }

        /// <summary>
        /// For each row, reloads the description by the row's own four-part key, backs it up,
        /// cleans it with the safe-mode defaults and writes it back. Expert options and
        /// CleanedHtmlTextBox are not used. The database calls run synchronously on the UI thread,
        /// and the short await after each item lets the progress panel repaint. A failing item is
        /// counted and logged, and the loop continues.
        /// </summary>
        private async Task ProcessBatch(List<object> items)
        {
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressBar.Maximum = items.Count;
            ProgressBar.Value = 0;

            int processed = 0;
            int errors = 0;

            try
            {
                foreach (dynamic item in items)
                {
                    try
                    {
                        // Reads the values stored in the row object by reflection. Missing
                        // properties fall back to the same defaults the grids use: 1 for language
                        // and platform, 0 for shop.
                        string artikelnummer = item.GetType().GetProperty("Artikelnummer")?.GetValue(item)?.ToString() ?? "";
                        int kArtikel = (int)(item.GetType().GetProperty("kArtikel")?.GetValue(item) ?? 0);
                        int kSprache = (int)(item.GetType().GetProperty("kSprache")?.GetValue(item) ?? 1);
                        int kPlattform = (int)(item.GetType().GetProperty("kPlattform")?.GetValue(item) ?? 1);
                        int kShop = (int)(item.GetType().GetProperty("kShop")?.GetValue(item) ?? 0);

                        ProgressText.Text = $"Verarbeite: {artikelnummer}";
                        ProgressDetailText.Text = $"{processed + 1} / {items.Count} Artikel";

                        // An empty result, whether from no matching row or from a logged load
                        // error, skips the backup and the save, yet the item is still counted as
                        // processed.
                        string originalHtml = LoadHtmlFromDatabase(kArtikel, kSprache, kPlattform, kShop);
                        
                        if (!string.IsNullOrEmpty(originalHtml))
                        {
                            // The backup is written before the UPDATE. When SaveHtmlToDatabase
                            // then throws because the row is missing, the backup file stays and
                            // the item counts as an error.
                            CreateBackup(artikelnummer, originalHtml, kSprache, kPlattform, kShop);
                            
                            var safeOptions = new CleaningOptions();
                            string cleaned = CleanHtmlWithOptions(originalHtml, safeOptions);
                            
                            SaveHtmlToDatabase(kArtikel, cleaned, kSprache, kPlattform, kShop);
                            
                            // Mark as cleaned
                            cleanedArticles.Add(BuildCleanedKey(artikelnummer, kSprache, kPlattform, kShop));
                        }

                        processed++;
                    }
                    catch (Exception ex)
                    {
                        errors++;
                        Logger.WriteLog($"Fehler bei Batch-Verarbeitung eines Artikels: {ex.Message}", 
                            1, ex: ex, customTag1: "Methode: ProcessBatch", customTag2: "Klasse: WawiArticleCleanHTML");
                    }

                    // Processed plus errors equals the number of items handled so far, so the bar
                    // reaches its maximum after the last item whatever the outcome.
                    ProgressBar.Value = processed + errors;
                    
                    await System.Threading.Tasks.Task.Delay(10);
                }

                ProgressPanel.Visibility = Visibility.Collapsed;
                
                // Refresh view to show colors
                try
                {
                    // Refreshing regenerates the rows, and the LoadingRow handlers then tint the
                    // newly cleaned articles.
                    ArticleTable.Items.Refresh();
                }
                catch { }
                try
                {
                    CategoryArticleTable.Items.Refresh();
                }
                catch { }

                // "Verarbeitet" counts every item that did not throw, including items skipped
                // because no description was found.
                string message = $"Batch-Verarbeitung abgeschlossen!\n\nVerarbeitet: {processed} Artikel";
                if (errors > 0)
                {
                    message += $"\nFehler: {errors} Artikel";
                }

                main?.ShowGlobalProgressSuccess("Fertig", new[] { message });
            }
            catch (Exception ex)
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                main?.ShowGlobalProgressError("Fehler bei Batch-Verarbeitung", new[] { ex.Message });
                Logger.WriteLog($"Fehler bei Batch-Verarbeitung: {ex.Message}", 
                    1, ex: ex, customTag1: "Methode: ProcessBatch", customTag2: "Klasse: WawiArticleCleanHTML");
            }
        }

        /// <summary>
        /// Looks up exactly one description by article, language, platform and shop. Unlike
        /// LoadArticleHtml there is no fallback from a shop row to the platform-1 row, so a shop
        /// item with only a platform-1 description comes back empty. Every error is logged and
        /// turned into an empty result.
        /// </summary>
        private string LoadHtmlFromDatabase(int kArtikel, int kSprache, int kPlattform, int kShop)
        {
            try
            {
                var cmd = new SqlCommand(@"
                    SELECT ab.cBeschreibung 
                    FROM tArtikelBeschreibung ab 
                    WHERE ab.kArtikel = @kArtikel 
                    AND ab.kSprache = @kSprache 
                    AND ab.kPlattform = @kPlattform 
                    AND ab.kShop = @kShop", main.settingsTab.DbConnection);
                cmd.Parameters.AddWithValue("@kArtikel", kArtikel);
                cmd.Parameters.AddWithValue("@kSprache", kSprache);
                cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
                cmd.Parameters.AddWithValue("@kShop", kShop);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // A NULL description comes back as DBNull, whose ToString is empty, so the
                    // caller skips the item.
                    return reader["cBeschreibung"]?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Fehler beim Laden des HTML: {ex.Message}", 
                    1, ex: ex, customTag1: "Methode: LoadHtmlFromDatabase", customTag2: "Klasse: WawiArticleCleanHTML");
            }
            return "";
        }

        /// <summary>
        /// The UPDATE only changes an existing row for the exact four-part key. When no such row
        /// exists, nothing is inserted and the save fails with an error.
        /// </summary>
        private void SaveHtmlToDatabase(int kArtikel, string html, int kSprache, int kPlattform, int kShop)
        {
            var cmd = new SqlCommand(@"
                UPDATE tArtikelBeschreibung 
                SET cBeschreibung = @html 
                WHERE kArtikel = @kArtikel 
                AND kSprache = @kSprache 
                AND kPlattform = @kPlattform 
                AND kShop = @kShop", main.settingsTab.DbConnection);
            cmd.Parameters.AddWithValue("@html", html);
            cmd.Parameters.AddWithValue("@kArtikel", kArtikel);
            cmd.Parameters.AddWithValue("@kSprache", kSprache);
            cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
            cmd.Parameters.AddWithValue("@kShop", kShop);
            // ExecuteNonQuery returns the number of changed rows. When several rows share the key,
            // all of them receive the new HTML.
            if (cmd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("Für diesen Ausgabekanal und diese Sprache ist keine Beschreibung gespeichert; es wurde nichts geändert.");
        }

        /// <summary>
        /// Writes one indented JSON file per call, holding the article number, timestamp, the three
        /// key parts and the original HTML. Errors are only logged, so callers continue as if the
        /// backup succeeded.
        /// </summary>
        private void CreateBackup(string artikelnummer, string originalHtml, int kSprache, int kPlattform, int kShop)
        {
            try
            {
                // The timestamp uses local time, and it appears both in the file name and inside
                // the JSON.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The name has one-second resolution. Two backups of the same article number
                // within the same second map to the same file, and WriteAllText overwrites the
                // earlier one. Characters not allowed in a file name become "_".
                string fileName = $"{string.Join("_", artikelnummer.Split(Path.GetInvalidFileNameChars()))}_{timestamp}.json";
                // backupPath is empty when the parameterless constructor was used, and the file
                // then lands in a path relative to the current directory.
                string filePath = Path.Combine(backupPath, fileName);

                // The anonymous property names become the JSON keys. For kSprache, kPlattform and
                // kShop they come from the parameter names.
                var backupData = new
                {
                    Artikelnummer = artikelnummer,
                    Timestamp = timestamp,
                    kSprache,
                    kPlattform,
                    kShop,
                    OriginalHtml = originalHtml
                };

                string json = System.Text.Json.JsonSerializer.Serialize(backupData, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });

                File.WriteAllText(filePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Fehler beim Erstellen des Backups: {ex.Message}", 
                    1, ex: ex, customTag1: "Methode: CreateBackup", customTag2: "Klasse: WawiArticleCleanHTML");
            }
        }

        /// <summary>
        /// Row index 4 of LeftPanel holds the article list, so these indices depend on the XAML
        /// grid layout. Hiding sets the row to height 0 and clears its minimum so the space really
        /// collapses.
        /// </summary>
        private void ToggleArticleList_Click(object sender, RoutedEventArgs e)
        {
            if (ArticleTable.Visibility == Visibility.Visible)
            {
                ArticleTable.Visibility = Visibility.Collapsed;
                LeftPanel.RowDefinitions[4].Height = new GridLength(0);
                LeftPanel.RowDefinitions[4].MinHeight = 0;
                ArticleListButtonText.Text = "🔽 Produktliste anzeigen";
            }
            else
            {
                ArticleTable.Visibility = Visibility.Visible;
                LeftPanel.RowDefinitions[4].Height = new GridLength(250);
                LeftPanel.RowDefinitions[4].MinHeight = 150;
                ArticleListButtonText.Text = "🔼 Produktliste verbergen";
            }
        }

        /// <summary>
        /// Row index 7 holds the category tree and its article grid. Showing the tree reloads the
        /// categories each time, so they follow the current channel and language.
        /// </summary>
        private void ToggleCategoryTree_Click(object sender, RoutedEventArgs e)
        {
            if (CategoryTree.Visibility == Visibility.Visible)
            {
                CategoryTree.Visibility = Visibility.Collapsed;
                CategoryArticleTable.Visibility = Visibility.Collapsed;
                LeftPanel.RowDefinitions[7].Height = new GridLength(0);
                LeftPanel.RowDefinitions[7].MinHeight = 0;
                CategoryTreeButtonText.Text = "🔽 Kategorien anzeigen";
            }
            else
            {
                CategoryTree.Visibility = Visibility.Visible;
                CategoryArticleTable.Visibility = Visibility.Visible;
                LeftPanel.RowDefinitions[7].Height = new GridLength(200);
                LeftPanel.RowDefinitions[7].MinHeight = 100;
                CategoryTreeButtonText.Text = "🔼 Kategorien verbergen";
                
                LoadKategorien();
            }
        }

        /// <summary>
        /// Public entry point that readies the panel once a connection is available. Inside one
        /// Dispatcher call it first loads the filters, so the current channel and language are set,
        /// then unlocks the search and category buttons, and only then loads the tree and the
        /// initial article list.
        /// </summary>
        public void EnableButtons()
        {
            Dispatcher.Invoke(() =>
            {
                LoadFilterOptions();
                
                SearchButton.IsEnabled = true;
                SearchButtonText.Text = "Suchen";
                SearchButtonText.FontSize = 16;
                SearchButtonBorder.Background = new SolidColorBrush(Color.FromRgb(255, 153, 2));

                ToggleCategoryButton.IsEnabled = true;
                CategoryTreeButtonText.Text = "🔼 Kategorien verbergen";
                CategoryTreeButtonText.FontSize = 16;
                ToggleCategoryButtonBorder.Background = new SolidColorBrush(Color.FromRgb(255, 153, 2));

                // The category batch button starts disabled and LoadKategorien enables it only
                // when at least one category was loaded.
                CategoryBatchButton.IsEnabled = false;

                LoadKategorien();
                LoadInitialArticles();
            });
        }

        /// <summary>
        /// Rewrites certain character pairs in one pass from left to right and copies every other
        /// character unchanged. A 194 followed by 174, 169 or 176 drops the 194 and keeps the
        /// second character, so the pair 194, 176 becomes the single character 176. A 195 at the
        /// end of the text is copied unchanged.
        /// </summary>
        private string FixEncodingIfNeeded(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            char[] chars = text.ToCharArray();
            var result = new System.Text.StringBuilder();

            for (int i = 0; i < chars.Length; i++)
            {
                int val = chars[i];

                if (val == 194 && i + 1 < chars.Length)
                {
                    int nextVal = chars[i + 1];
                    if (nextVal == 174 || nextVal == 169 || nextVal == 176)
                    {
                        result.Append(chars[i + 1]);
                        i++;
                        continue;
                    }
                }

                if (val == 195 && i + 1 < chars.Length)
                {
                    int nextVal = chars[i + 1];
                    if (nextVal >= 128 && nextVal <= 191)
                    {
                        // When the first character is 195 and the next is between 128 and 191, the
                        // pair is replaced by a single character equal to the second plus 64. For
                        // example, 195 followed by 164 becomes character 228, and 195 followed by
                        // 159 becomes ß.
                        result.Append((char)(nextVal + 64));
                        i++;
                        continue;
                    }
                }

                result.Append(chars[i]);
            }

            return result.ToString();
        }

        private void OriginalHtmlTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            AdjustTextBoxHeight(sender as TextBox);
        }

        private void OriginalPlainTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            AdjustTextBoxHeight(sender as TextBox);
        }

        private void CleanedHtmlTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            AdjustTextBoxHeight(sender as TextBox);
        }

        private void CleanedPlainTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            AdjustTextBoxHeight(sender as TextBox);
        }

        /// <summary>
        /// Sizes a text box to its wrapped content, measured with the box's own font at the current
        /// DPI. The width loses the padding and a 30-unit reserve, and the height gains the padding
        /// and another 30. For example, a measured text height of 400 with padding 4 top and bottom
        /// gives 438. The result is never below 200.
        /// </summary>
        private void AdjustTextBoxHeight(TextBox textBox)
        {
            if (textBox == null) return;

            try
            {
                if (string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Height = 200;
                    return;
                }

                // Before the first layout pass ActualWidth is 0, so no wrap width is known and the
                // default height of 200 is used.
                if (textBox.ActualWidth <= 0)
                {
                    textBox.Height = 200;
                    return;
                }

                var formattedText = new FormattedText(
                    textBox.Text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch),
                    textBox.FontSize,
                    Brushes.Black,
                    VisualTreeHelper.GetDpi(textBox).PixelsPerDip);

                double availableWidth = textBox.ActualWidth - textBox.Padding.Left - textBox.Padding.Right - 30;
                if (availableWidth > 0)
                {
                    formattedText.MaxTextWidth = availableWidth;
                }

                double requiredHeight = formattedText.Height + textBox.Padding.Top + textBox.Padding.Bottom + 30;
                textBox.Height = Math.Max(200, requiredHeight);
            }
            catch (Exception)
            {
                textBox.Height = 200;
            }
        }

        /// <summary>
        /// Combines the article number with the three key parts. For example, article "A100",
        /// language 1, platform 2, shop 3 gives "A100_S1_P2_SH3". The same article in another
        /// channel or language therefore gets its own tint state.
        /// </summary>
        private static string BuildCleanedKey(string artikelnummer, int kSprache, int kPlattform, int kShop)
        {
            return $"{artikelnummer}_S{kSprache}_P{kPlattform}_SH{kShop}";
        }

        /// <summary>
        /// Records the key, then refreshes both grids so LoadingRow re-tints rows that are already
        /// on screen. An empty article number is ignored.
        /// </summary>
        private void MarkArticleAsCleaned(string artikelnummer, int kSprache, int kPlattform, int kShop)
        {
            if (string.IsNullOrEmpty(artikelnummer)) return;
            cleanedArticles.Add(BuildCleanedKey(artikelnummer, kSprache, kPlattform, kShop));
            try { ArticleTable.Items.Refresh(); } catch { }
            try { CategoryArticleTable.Items.Refresh(); } catch { }
        }

        private void ArticleTable_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            ApplyCleanedRowHighlight(e.Row);
        }

        private void CategoryArticleTable_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            ApplyCleanedRowHighlight(e.Row);
        }

        /// <summary>
        /// Tints a row green when its four-part key is in cleanedArticles and otherwise sets the
        /// background to null. This matters because the DataGrid reuses row containers, and a
        /// reused row would otherwise keep the tint of the item it showed before. Rows without an
        /// article number are left as they are, and any reflection error is ignored.
        /// </summary>
        private void ApplyCleanedRowHighlight(DataGridRow row)
        {
            try
            {
                if (row?.Item == null) return;
                var type = row.Item.GetType();
                string artikelnummer = type.GetProperty("Artikelnummer")?.GetValue(row.Item)?.ToString() ?? "";
                if (string.IsNullOrEmpty(artikelnummer)) return;

                int kSprache = (int)(type.GetProperty("kSprache")?.GetValue(row.Item) ?? 1);
                int kPlattform = (int)(type.GetProperty("kPlattform")?.GetValue(row.Item) ?? 1);
                int kShop = (int)(type.GetProperty("kShop")?.GetValue(row.Item) ?? 0);

                string key = BuildCleanedKey(artikelnummer, kSprache, kPlattform, kShop);
                row.Background = cleanedArticles.Contains(key) ? CleanedRowBrush : null;
            }
            catch { }
        }
    }
}
