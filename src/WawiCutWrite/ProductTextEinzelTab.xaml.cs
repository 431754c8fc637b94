/*
 * Lets the user choose one article and work on its product texts. Choosing it loads the texts into
 * the current boxes and clears the generated boxes, the checks and the manual link list. It also
 * saves the loaded texts as a version and refills the version dropdown. Picking a version copies
 * its texts into the generated boxes and reruns the quality check. The _gen* fields carry a
 * generation run's context into ExtractVariablesFromContext and RefreshPostGenFilterDisplay and
 * are emptied on each article change. While _isBusy is set, article choices are ignored and the
 * FAQ and link buttons stay off.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// "Produkttexte": choose an article, see its texts, generate new ones, a FAQ block and internal
    /// links; every generation is kept as a version.
    /// </summary>
    public partial class ProductTextEinzelTab : UserControl
    {
        private readonly MainWindow main;
        private bool _isBusy;
        /// <summary>
        /// Set while the version list is rebuilt, so the resulting SelectionChanged does not
        /// overwrite the generated boxes.
        /// </summary>
        private bool _isPopulatingVersions;

        /// <summary>
        /// 0 means no article has been chosen yet; the link features require a value above 0.
        /// </summary>
        private int currentKArtikel;
        private string currentArtikelnummer = "";
        /// <summary>
        /// Overwritten from the picker on each article choice.
        /// </summary>
        private int currentKSprache = 1;
        private int currentKPlattform = 1;
        private int currentKShop;
        /// <summary>
        /// The short and long texts as loaded. They are the fallback for the FAQ check and part of
        /// the quality check's input.
        /// </summary>
        private string dbShort = "";
        private string dbLong = "";

        // Context of the running generation (set per run).
        private string _genArtName = "";
        private string _genKurzBeschr = "";
        private string _genBeschr = "";
        /// <summary>
        /// Category paths joined by "; ", each with " &gt; " between levels, in the form
        /// GetKategorienStrukturiert builds.
        /// </summary>
        private string _genKategorien = "";
        private string _genHersteller = "";

        public ProductTextEinzelTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void EnableButtons()
        {
            Dispatcher.Invoke(() => ArticlePicker.Load(main));
        }

        private void ArticlePicker_ArticleChosen(object sender, ProductScanResult article)
        {
            // Ignoring the choice while busy keeps the article and context of a running generation
            // from changing.
            if (_isBusy) return;
            try
            {
                currentKArtikel = article.KArtikel;
                currentArtikelnummer = article.ArtNr;
                currentKSprache = ArticlePicker.KSprache;
                currentKPlattform = ArticlePicker.KPlattform;
                currentKShop = ArticlePicker.KShop;
                var texts = ErpData.LoadArticleTexts(main.settingsTab.DbConnection, currentKArtikel, currentKSprache, currentKPlattform, currentKShop);
                dbShort = texts.Kurzbeschreibung;
                dbLong = texts.Beschreibung;
                // The generation context belongs to the previous article, so it is emptied.
                _genArtName = _genKurzBeschr = _genBeschr = _genKategorien = _genHersteller = "";
                CurrentNameTextBox.Text = string.IsNullOrEmpty(texts.Name) ? article.Name : texts.Name;
                CurrentTitleTextBox.Text = texts.TitleTag;
                CurrentMetaTextBox.Text = texts.MetaDescription;
                CurrentShortTextBox.Text = dbShort;
                CurrentLongHtmlTextBox.Text = dbLong;
                foreach (var box in new[] { GeneratedLongTextBox, GeneratedShortTextBox, GeneratedTitleTextBox, GeneratedMetaTextBox })
                    box.Text = "";
                // Null sources let ManualLinkModeRadio_Checked load candidates for the new
                // article.
                PostGenFilterList.ItemsSource = null;
                PostGenScoreText.Text = "";
                ManualLinkList.ItemsSource = null;

                // The texts as loaded are the "Original" version of this article.
                OriginalTextBackupManager.SaveBackup(currentArtikelnummer, currentKSprache, currentKPlattform, currentKShop,
                    dbShort, dbLong, texts.TitleTag, texts.MetaDescription);
                // Refilled after the backup so that the version just saved is listed.
                PopulateVersionDropdown();
                AutoWorkflowButton.IsEnabled = true;
                GenerateProductLinksButton.IsEnabled = InternalLinkingCheckBox.IsChecked == true;
                // In manual mode the candidate list is reloaded now, since it was just cleared.
                if (ManualLinkModeRadio.IsChecked == true) ManualLinkModeRadio_Checked(null, null);
                UpdateFaqStatus();
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Laden des Artikels", ex.Message);
                Logger.WriteLog("Fehler beim Laden des Artikels: " + ex.Message, 1, "", ex, "Methode: ArticlePicker_ArticleChosen", "Klasse: ProductTextEinzelTab");
            }
        }

        /// <summary>
        /// Turns HTML into plain text with line breaks. For example,
        /// "&lt;p&gt;A&amp;amp;B&lt;/p&gt;&lt;p&gt;C&lt;/p&gt;" first becomes
        /// "&lt;p&gt;A&amp;amp;B\n&lt;p&gt;C\n", then "A&amp;B\nC\n", and after trimming
        /// "A&amp;B\nC".
        /// </summary>
        public static string StripHtml(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            // br tags and closing p, li and heading tags become newlines, so block boundaries
            // survive when the tags are removed.
            var text = Regex.Replace(html, @"<(br|/p|/li|/h\d)[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
            // Drops spaces and tabs before a newline and all whitespace after it, so runs of blank
            // lines shrink to one newline.
            return Regex.Replace(text, @"[ \t]*\n\s*", "\n").Trim();
        }

        /// <summary>The article's category paths, joined by "; ".</summary>
        private string GetKategorienStrukturiert(int kArtikel, int kSprache, int kPlattform)
        {
            var conn = main.settingsTab.DbConnection;
            // Platform 1 loads categories for shop 0; any other platform uses currentKShop rather
            // than a parameter.
            return string.Join("; ", ErpData.GetCategoryPaths(conn, kArtikel, ErpData.LoadCategories(conn, kSprache, kPlattform == 1 ? 0 : currentKShop)));
        }

        private string GetHersteller(int kArtikel) => ErpData.GetHersteller(main.settingsTab.DbConnection, kArtikel);

        /// <summary>The product profiles' variables for the article of the running generation.</summary>
        private Dictionary<string, string> ExtractVariablesFromContext()
        {
            // Splits the string back into single category names and drops repeats, e.g. "Garten >
            // Werkzeug; Garten > Pflanzen" gives Garten, Werkzeug, Pflanzen.
            var kategorien = _genKategorien.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(p => p.Split('>', StringSplitOptions.TrimEntries)).Distinct().ToList();
            // Settings are read from JSON on every call, so the latest saved profiles apply.
            return JsonConfigManager.LoadPromptSettingsFromJson()
                .ToProductVariables(_genArtName, _genHersteller, kategorien, _genKurzBeschr, _genBeschr);
        }

        private (bool doLong, bool doShort, bool doTitle, bool doMeta) LoadGenerateFlags()
        {
            var s = JsonConfigManager.LoadPromptSettingsFromJson();
            return (s.GenerateLongDesc, s.GenerateShortDesc, s.GenerateTitleTag, s.GenerateMetaDesc);
        }

        private string ResolveShortDescProfile() => JsonConfigManager.ResolveShortDescProfile(JsonConfigManager.LoadPromptSettingsFromJson());

        private void PopulateVersionDropdown()
        {
            _isPopulatingVersions = true;
            VersionDropdown.ItemsSource = OriginalTextBackupManager.GetVersions(currentArtikelnummer, currentKSprache, currentKPlattform, currentKShop)
                .Select(v => new ComboBoxItem { Content = $"{v.VersionLabel} ({v.Timestamp:dd.MM.yyyy HH:mm})", Tag = v }).ToList();
            // No entry is preselected, so refilling the list does not replace the generated texts.
            VersionDropdown.SelectedIndex = -1;
            _isPopulatingVersions = false;
        }

        /// <summary>Restoring a version puts its texts back into the generated boxes.</summary>
        private void VersionDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while the list is being refilled, or when the selection carries no version.
            if (_isPopulatingVersions || (VersionDropdown.SelectedItem as ComboBoxItem)?.Tag is not OriginalTextVersion v) return;
            GeneratedShortTextBox.Text = v.ShortDescription;
            GeneratedLongTextBox.Text = v.LongDescription;
            GeneratedTitleTextBox.Text = v.TitleTag;
            GeneratedMetaTextBox.Text = v.MetaDescription;
            // Reruns the quality check on the restored texts.
            RefreshPostGenFilterDisplay(v.LongDescription, v.ShortDescription);
        }

        /// <summary>Shows the post-generation checks of the new texts against the article's data.</summary>
        private void RefreshPostGenFilterDisplay(string longText, string shortText)
        {
            // With both texts empty nothing runs, and the previous result stays on screen.
            if (string.IsNullOrWhiteSpace(longText) && string.IsNullOrWhiteSpace(shortText)) return;
            // The filters compare the new texts with this pool of known article data: name,
            // manufacturer, categories and the loaded texts without HTML.
            var inputPool = string.Join("\n", _genArtName, _genHersteller, _genKategorien, StripHtml(dbShort), StripHtml(dbLong));
            var result = PostGenFilterHelper.RunFilters(longText ?? "", shortText ?? "", inputPool);
            PostGenScoreText.Text = $"Qualitätsprüfung: {result.Score}/100";
            PostGenFilterList.ItemsSource = result.Criteria;
        }

        /// <summary>
        /// Defaults to 5 questions when no entry is chosen or the entry is not a number; the link
        /// count below likewise defaults to 2.
        /// </summary>
        private int GetSelectedFaqCount() => int.TryParse((FaqCountComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var n) ? n : 5;

        private int GetSelectedLinkCount() => int.TryParse((LinkCountComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var n) ? n : 2;

        private void ClearFaqLog() => FaqLogTextBox.Clear();

        private void AppendFaqLog(string line) => FaqLogTextBox.AppendText(line + Environment.NewLine);

        private void ClearLinkLog() => LinkLogTextBox.Clear();

        private void AppendLinkLog(string line) => LinkLogTextBox.AppendText(line + Environment.NewLine);

        /// <summary>The FAQ button works once there is a long text; the status says whether it has a FAQ block.</summary>
        private void UpdateFaqStatus()
        {
            // The generated long text is preferred; the loaded one is used while the generated box
            // is blank.
            var text = !string.IsNullOrWhiteSpace(GeneratedLongTextBox.Text) ? GeneratedLongTextBox.Text : dbLong;
            bool canGenerate = !_isBusy && !string.IsNullOrWhiteSpace(text);
            GenerateFaqButton.IsEnabled = canGenerate;
            GenerateFaqButtonBorder.Opacity = canGenerate ? 1.0 : 0.5;
            // The FAQ marker is matched case-insensitively.
            FaqStatusText.Text = text?.Contains("<!--WCS_FAQ_START-->", StringComparison.OrdinalIgnoreCase) == true
                ? "Der Text enthält bereits einen FAQ-Block (wird ersetzt)." : "";
        }

        private void GeneratedLongTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skipped while busy, so text changes during a run do not toggle the FAQ button.
            if (!_isBusy) UpdateFaqStatus();
        }

        /// <summary>
        /// Requires the checkbox to be checked, an article to be chosen and no work to be running.
        /// </summary>
        private void InternalLinkingCheckBox_Changed(object sender, RoutedEventArgs e) =>
            GenerateProductLinksButton.IsEnabled = InternalLinkingCheckBox.IsChecked == true && currentKArtikel > 0 && !_isBusy;

        /// <summary>Manual mode lists the candidates of the article to choose from.</summary>
        private void ManualLinkModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            bool manual = ManualLinkModeRadio.IsChecked == true;
            ManualLinkList.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
            // Candidates load once per article, while ItemsSource is null, up to 30 of them.
            if (manual && currentKArtikel > 0 && ManualLinkList.ItemsSource == null)
            {
                try { ManualLinkList.ItemsSource = FindLinkCandidates(currentKArtikel, 30); }
                catch (Exception ex) { main?.ShowGlobalProgressError("Fehler beim Laden der Artikel", ex.Message); }
            }
        }

        private List<LinkCandidate> ConvertManualSelectionToLinkCandidates() => ManualLinkList.SelectedItems.OfType<LinkCandidate>().ToList();

        /// <summary>
        /// Articles from the same categories with their shop URLs, best first, lowered by how often
        /// LinkingService's usage counter says each was linked (counted once a link is built).
        /// </summary>
        private List<LinkCandidate> FindLinkCandidates(int kArtikel, int max)
        {
            // Reads the URL through the Dispatcher, so this method may run on a background thread.
            string shopUrl = Dispatcher.Invoke(() => ArticlePicker.ShopBaseUrl);
            return ErpData.FindLinkCandidates(main.settingsTab.DbConnection, kArtikel, currentKSprache, currentKPlattform, currentKShop, shopUrl, max);
        }
    }
}
