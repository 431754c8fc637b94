/*
 * Drives the category text tab. It fills the category tree for the current language and shop, and
 * on a selection loads the category's stored texts, articles and analysis into the fields the rest
 * of the tab reads. Every text shown, whether stored, generated, restored or the example, goes
 * through DisplayGeneratedText into the HTML box, the preview and the checks. Saving writes back
 * to exactly the row the texts were loaded from. Versions are kept per category under "KAT_" plus
 * its id, and a restore arrives through UndoButtonBehavior's event.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Behaviors;
using BelnoTo.WawiCutWrite.Controls;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Category choice, analysis, long text, display, links, versions and saving of the
    /// "Kategorietexte" tab.
    /// </summary>
    public partial class CategoryTextEinzelTab : UserControl
    {
        /// <summary>Fills the tree with the categories of the channel and language (does nothing before the database is connected).</summary>
        private void LoadKategorien()
        {
            // Before a database connection exists, main or settingsTab yields null and the tree is
            // simply left as it is.
            var conn = main?.settingsTab?.DbConnection;
            if (conn == null || CategoryTree == null) return;
            try
            {
                CategoryTreeFiller.Fill(CategoryTree, ErpData.LoadCategories(conn, currentKSprache, currentKShop), CreateCategoryHeader);
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Laden der Kategorien", ex.Message);
                Logger.WriteLog("Fehler beim Laden der Kategorien: " + ex.Message, 1, "", ex, "Methode: LoadKategorien", "Klasse: CategoryTextEinzelTab");
            }
        }

        /// <summary>
        /// Choosing a category loads its texts for the language and channel (the JTL-Wawi row when the
        /// shop has none), its articles, and runs the category analysis the auto workflow needs.
        /// </summary>
        private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selections made while busy are ignored, as are nodes whose Tag is not an (id, name)
            // tuple.
            if (_isBusy || (CategoryTree.SelectedItem as TreeViewItem)?.Tag is not ValueTuple<int, string> tag) return;
            var conn = main?.settingsTab?.DbConnection;
            if (conn == null) return;
            try
            {
                (currentKKategorie, currentKategorieName) = tag;
                LoadCategoryTexts(conn);
                allCategoryArticles = ErpData.LoadCategoryArticles(conn, currentKKategorie, currentKSprache);
                linkableArticles = new(allCategoryArticles);
                LinkableArticlesList.ItemsSource = linkableArticles;

                // Subcategory names come from the direct child nodes only, and their Tags are cast
                // to the same tuple.
                var subcategories = ((TreeViewItem)CategoryTree.SelectedItem).Items.OfType<TreeViewItem>()
                    .Select(i => ((ValueTuple<int, string>)i.Tag).Item2);
                currentAnalysisResult = CategoryAnalysisResult.Analyse(currentKategorieName, subcategories, allCategoryArticles);
                AnalysisSubcategoriesText.Text = string.Join(", ", currentAnalysisResult.SubcategoryNames);
                AnalysisKeywordsText.Text = string.Join(", ", currentAnalysisResult.NebenKeywords);
                AnalysisHerstellerText.Text = string.Join(", ", currentAnalysisResult.TopHersteller);

                CategoryHeaderText.Text = currentKategorieName;
                DbTitleTagText.Text = dbTitleTag;
                DbMetaDescriptionText.Text = dbMetaDescription;
                DbBeschreibungTextBox.Text = dbBeschreibung;
                hasExistingCategoryText = !string.IsNullOrWhiteSpace(dbBeschreibung);
                // Title and meta generated for the previously selected category are cleared so
                // they cannot be saved to this one.
                generatedTitleTag = generatedMetaDescription = "";
                UpdateGeneratedMetadata();
                ResetAllScores();
                DisplayGeneratedText(dbBeschreibung);
                existingLinksInText = ExtractLinksFromHtml(dbBeschreibung);
                hasExistingLinks = existingLinksInText.Count > 0;
                UpdateLinkStatusDisplay();
                // A backup of the stored texts is written on every selection, with the same fixed
                // arguments that the version list and restore use, so it appears in the dropdown.
                OriginalTextBackupManager.SaveBackup($"KAT_{currentKKategorie}", 1, 1, 0, "", dbBeschreibung, dbTitleTag, dbMetaDescription);
                PopulateCatVersionDropdown(false);
                NoSelectionPanel.Visibility = Visibility.Collapsed;
                AutoWorkflowButton.IsEnabled = true;
                EnableTextActions();
                // A freshly loaded category counts as having no unsaved changes.
                ShowUnsavedChangesHint(false);
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Laden der Kategorie", ex.Message);
                Logger.WriteLog("Fehler beim Laden der Kategorie: " + ex.Message, 1, "", ex, "Methode: CategoryTree_SelectedItemChanged", "Klasse: CategoryTextEinzelTab");
            }
        }

        private void LoadCategoryTexts(SqlConnection conn)
        {
            // The second OR branch falls back to the platform 1 / shop 0 row, and the ORDER BY
            // puts an exact shop match first. For example, shop 3 with no row of its own loads the
            // 1/0 row, and the later save also targets 1/0.
            using var cmd = new SqlCommand(@"
SELECT TOP 1 ISNULL(cBeschreibung, ''), ISNULL(cTitleTag, ''), ISNULL(cMetaDescription, ''), kPlattform, kShop
FROM tKategorieSprache
WHERE kKategorie = @kKategorie AND kSprache = @kSprache
  AND ((kPlattform = @kPlattform AND kShop = @kShop) OR (kPlattform = 1 AND kShop = 0))
ORDER BY CASE WHEN kPlattform = @kPlattform AND kShop = @kShop THEN 0 ELSE 1 END", conn);
            cmd.Parameters.AddWithValue("@kKategorie", currentKKategorie);
            cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
            cmd.Parameters.AddWithValue("@kPlattform", currentKPlattform);
            cmd.Parameters.AddWithValue("@kShop", currentKShop);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                (dbBeschreibung, dbTitleTag, dbMetaDescription, dbKPlattform, dbKShop) =
                    (reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetInt32(4));
            else
                (dbBeschreibung, dbTitleTag, dbMetaDescription, dbKPlattform, dbKShop) = ("", "", "", currentKPlattform, currentKShop);
        }

        private void ShowNoSelectionPanel()
        {
            // The panel reappears only while no category is chosen (id 0).
            if (currentKKategorie == 0) NoSelectionPanel.Visibility = Visibility.Visible;
        }

        private void ResetAllScores()
        {
            // -1 marks a score as not computed.
            lastSeoTextScore = lastSeoWebsiteScore = lastAiTechnicalScore = -1;
            ScoresText.Text = "";
            TextChecksList.ItemsSource = null;
        }

        /// <summary>The long category text through the AI ("category" profile), its length from the slider.</summary>
        private async Task<string> GenerateCategoryText(IProgress<string> progress)
        {
            // A missing analysis yields empty lists. The description comes from the stored text
            // with HTML removed, not from the edited box. The slider value is truncated, so 450.7
            // becomes "450".
            var variables = new Dictionary<string, string>
            {
                ["kategorie"] = currentKategorieName,
                ["branche"] = JsonConfigManager.LoadPromptSettingsFromJson().Branche,
                ["sprache"] = (AiLanguageComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Deutsch",
                ["unterkategorien"] = string.Join(", ", currentAnalysisResult?.SubcategoryNames ?? new()),
                ["keywords"] = string.Join(", ", currentAnalysisResult?.NebenKeywords ?? new()),
                ["hersteller"] = string.Join(", ", currentAnalysisResult?.TopHersteller ?? new()),
                ["beschreibung"] = ProductTextEinzelTab.StripHtml(dbBeschreibung),
                ["wortanzahl"] = ((int)TextLengthSlider.Value).ToString()
            };
            var result = await AiApiService.Generate("category", variables, progress);
            // On failure the error is dropped and an empty string is returned.
            return result.Success ? result.Content : "";
        }

        private void UpdateGeneratedMetadata()
        {
            GeneratedTitleTagTextBox.Text = generatedTitleTag;
            GeneratedMetaDescriptionTextBox.Text = generatedMetaDescription;
        }

        private static int CountWords(string text) => WordCountHelper.CountWords(text);

        /// <summary>Shows a text in the HTML box and the preview, with the deterministic checks beneath.</summary>
        private void DisplayGeneratedText(string html)
        {
            HtmlTextBox.Text = html ?? "";
            // The preview runs without being awaited; its failures are logged inside
            // RefreshPreviewAsync.
            _ = RefreshPreviewAsync();
            if (string.IsNullOrWhiteSpace(html)) return;
            // The checks compare the text with a reference made of the category name, each
            // article's name, manufacturer and short description, and the stored description,
            // joined by line breaks.
            var checks = PostGenFilterHelper.RunFilters(html, "", string.Join("\n", currentKategorieName,
                string.Join(" ", allCategoryArticles.Select(a => a.Name + " " + a.Hersteller + " " + a.Kurzbeschreibung)), ProductTextEinzelTab.StripHtml(dbBeschreibung)));
            lastSeoTextScore = checks.Score;
            TextChecksList.ItemsSource = checks.Criteria;
            ScoresText.Text = $"Text-Checks: {lastSeoTextScore}/100";
        }

        private async Task RefreshPreviewAsync()
        {
            try
            {
                // WebView2 is initialised only once; the first call awaits it before navigating.
                if (!isPreviewInitialized)
                {
                    await PreviewViewer.EnsureCoreWebView2Async();
                    isPreviewInitialized = true;
                }
                // The box's HTML is inserted into the page body exactly as typed.
                PreviewViewer.NavigateToString($"<html><head><meta charset=\"utf-8\"></head><body style=\"font-family:Segoe UI,Arial;font-size:14px\">{HtmlTextBox.Text}</body></html>");
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Vorschau nicht verfügbar: " + ex.Message, 2, "", ex, "Methode: RefreshPreviewAsync", "Klasse: CategoryTextEinzelTab");
            }
        }

        /// <summary>Switching from the HTML tab back to the preview shows the edited HTML.</summary>
        private void ResultTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, so only events
            // raised by ResultTabs itself are handled.
            if (e.Source != ResultTabs || isUpdatingSyncTabs) return;
            // Index 1 is the HTML tab and index 0 the preview, so the page is rebuilt only on that
            // switch.
            if (previousTabIndex == 1 && ResultTabs.SelectedIndex == 0) _ = RefreshPreviewAsync();
            previousTabIndex = ResultTabs.SelectedIndex;
        }

        private void HtmlTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only edits made while the box has keyboard focus count; text set from code does not
            // show the hint.
            if (HtmlTextBox.IsKeyboardFocusWithin) ShowUnsavedChangesHint(true);
        }

        private void EnableTextActions()
        {
            bool loaded = currentKKategorie > 0;
            GenerateLinksOnlyButton.IsEnabled = loaded;
            QuickSaveButton.IsEnabled = loaded;
            SaveToDbButton.IsEnabled = loaded;
        }

        private static List<ExistingLinkInfo> ExtractLinksFromHtml(string html) => ContentTools.ExtractLinks(html);

        private void UpdateLinkStatusDisplay()
        {
            LinkStatusText.Text = hasExistingLinks
                ? $"{existingLinksInText.Count} Link(s) im Text: " + string.Join(", ", existingLinksInText.Select(l => l.AnchorText))
                : "Keine Links im Text.";
        }

        private void ShowUnsavedChangesHint(bool show)
        {
            hasUnsavedChanges = show;
            UnsavedChangesHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string RemoveLinkBlockFromHtml(string html) => ContentTools.RemoveLinkBlock(html);

        /// <summary>
        /// The tab's own base URL wins; otherwise the one from the settings is used, or an empty
        /// string.
        /// </summary>
        private string GetCatShopBaseUrl() => !string.IsNullOrWhiteSpace(currentShopBaseUrl) ? currentShopBaseUrl : main?.settingsTab?.GetShopUrl() ?? "";

        /// <summary>
        /// The URL is built from the base and the name alone.
        /// </summary>
        private static string GetArticleSeoUrl(string shopBaseUrl, int kArtikel, string name) => ErpData.ArticleUrl(shopBaseUrl, name);

        /// <summary>Writes the text, title tag and meta description into the loaded language/platform/shop row.</summary>
        private async Task<bool> SaveCategoryTextToDatabase()
        {
            var conn = main.settingsTab.DbConnection;
            string text = HtmlTextBox.Text;
            // Blank generated boxes keep the stored title tag and meta description.
            string title = !string.IsNullOrWhiteSpace(GeneratedTitleTagTextBox.Text) ? GeneratedTitleTagTextBox.Text : dbTitleTag;
            string meta = !string.IsNullOrWhiteSpace(GeneratedMetaDescriptionTextBox.Text) ? GeneratedMetaDescriptionTextBox.Text : dbMetaDescription;
            // All values are read on the UI thread before Task.Run, so the background query
            // touches no controls or changing fields.
            var (kKategorie, kSprache, kPlattform, kShop) = (currentKKategorie, currentKSprache, dbKPlattform, dbKShop);
            int rows = await Task.Run(() =>
            {
                // This only updates; it never inserts. It targets the platform and shop of the
                // loaded row.
                using var cmd = new SqlCommand(@"UPDATE tKategorieSprache SET cBeschreibung = @text, cTitleTag = @title, cMetaDescription = @meta
WHERE kKategorie = @kKategorie AND kSprache = @kSprache AND kPlattform = @kPlattform AND kShop = @kShop", conn);
                cmd.Parameters.AddWithValue("@text", text);
                cmd.Parameters.AddWithValue("@title", title);
                cmd.Parameters.AddWithValue("@meta", meta);
                cmd.Parameters.AddWithValue("@kKategorie", kKategorie);
                cmd.Parameters.AddWithValue("@kSprache", kSprache);
                cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
                cmd.Parameters.AddWithValue("@kShop", kShop);
                return cmd.ExecuteNonQuery();
            });
            // After a successful update the stored copies hold the saved texts, so later fallbacks
            // and checks use them.
            if (rows > 0) (dbBeschreibung, dbTitleTag, dbMetaDescription) = (text, title, meta);
            return rows > 0;
        }

        private void PopulateCatVersionDropdown(bool preserveSelection)
        {
            // This flag stops the SelectionChanged handler from reacting while ItemsSource is
            // replaced.
            _isPopulatingVersionDropdown = true;
            int selected = CatVersionDropdown.SelectedIndex;
            CatVersionDropdown.ItemsSource = OriginalTextBackupManager.GetVersions($"KAT_{currentKKategorie}", 1, 1, 0)
                .Select(v => new ComboBoxItem { Content = $"{v.VersionLabel} ({v.Timestamp:dd.MM.yyyy HH:mm})", Tag = v.VersionLabel }).ToList();
            // The old index is kept only if it still exists in the new list; otherwise nothing is
            // selected.
            CatVersionDropdown.SelectedIndex = preserveSelection && selected < CatVersionDropdown.Items.Count ? selected : -1;
            RestoreVersionButton.IsEnabled = CatVersionDropdown.SelectedIndex >= 0;
            _isPopulatingVersionDropdown = false;
        }

        /// <summary>The chosen version becomes the one the restore button asks for.</summary>
        private void CatVersionDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tag holds the bare version label, while Content holds the label with its time stamp
            // for display.
            if (_isPopulatingVersionDropdown || (CatVersionDropdown.SelectedItem as ComboBoxItem)?.Tag is not string label) return;
            // The first label set on the button attaches its click handler. Later sets only change
            // the label that handler reads at click time.
            UndoButtonBehavior.SetVersionLabel(RestoreVersionButton, label);
            RestoreVersionButton.IsEnabled = true;
        }

        /// <summary>Loads the requested version of the current category into the result column.</summary>
        private void OnVersionRestoreRequested(object sender, string versionLabel)
        {
            // The versions are read again and matched by label. Nothing happens while the tab is
            // busy or when the label is not found.
            var version = OriginalTextBackupManager.GetVersions($"KAT_{currentKKategorie}", 1, 1, 0).FirstOrDefault(v => v.VersionLabel == versionLabel);
            if (version == null || _isBusy) return;
            DisplayGeneratedText(version.LongDescription);
            generatedTitleTag = version.TitleTag;
            generatedMetaDescription = version.MetaDescription;
            UpdateGeneratedMetadata();
            existingLinksInText = ExtractLinksFromHtml(version.LongDescription);
            hasExistingLinks = existingLinksInText.Count > 0;
            UpdateLinkStatusDisplay();
            // A restored version is not yet in the database, so it counts as an unsaved change.
            ShowUnsavedChangesHint(true);
        }

        /// <summary>
        /// The example text runs through the same display and checks as generated text.
        /// </summary>
        private void ShowGoldStandardButton_Click(object sender, RoutedEventArgs e) => DisplayGeneratedText(GOLD_STANDARD_CATEGORY_TEXT);
    }
}
