/*
 * Loads an article's texts, runs a 10-criteria AI analysis, shows it, and stores it both in the
 * analysis store and against a saved text version. Choosing an article refreshes the db fields,
 * clears the suggestion boxes, backs up the original texts and refills the version dropdown.
 * Picking a version copies its texts into the suggestion boxes and, when its stored analysis JSON
 * parses, shows that analysis as well. _isBusy keeps a new article or a second analysis from
 * starting mid-run. _isPopulatingVersions hides the selection events raised while the dropdown
 * refills. ShowAnalysis enables the improvement button only while an analysis is shown.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Article readiness: choose an article, run the 10-criteria analysis of its texts, and improve
    /// the texts from that analysis; each improvement is kept as a version.
    /// </summary>
    public partial class WawiReadinessArticleTab : UserControl
    {
        private readonly MainWindow main;
        /// <summary>
        /// Set only during an analysis run. Article choice and analysis start both check it, so the
        /// article context cannot change under a running analysis.
        /// </summary>
        private bool _isBusy;
        private bool _isPopulatingVersions;

        /// <summary>
        /// The article and its language, platform and shop, captured when the article is chosen.
        /// They key the backup, the versions and the analysis store, so they must stay in step with
        /// the db text fields.
        /// </summary>
        private string currentArtikelnummer = "";
        private int currentKSprache = 1;
        private int currentKPlattform = 1;
        private int currentKShop;
        /// <summary>
        /// Texts as loaded from the database. Backup and version saving use these values, not what
        /// the text boxes currently hold.
        /// </summary>
        private string dbName = "";
        private string dbTitle = "";
        private string dbMeta = "";
        private string dbShort = "";
        private string dbLong = "";

        /// <summary>
        /// The last analysis reply and its total, from either a fresh run or a stored version.
        /// Before either, they are "" and 0.
        /// </summary>
        private string lastAiContentFindingsJson = "";
        private int lastAiContentGesamtScore;

        public WawiReadinessArticleTab(MainWindow mainWindow)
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
            if (_isBusy) return;
            try
            {
                currentArtikelnummer = article.ArtNr;
                currentKSprache = ArticlePicker.KSprache;
                currentKPlattform = ArticlePicker.KPlattform;
                currentKShop = ArticlePicker.KShop;
                var texts = ErpData.LoadArticleTexts(main.settingsTab.DbConnection, article.KArtikel, currentKSprache, currentKPlattform, currentKShop);
                // Falls back to the picker's name when the loaded name is null or empty.
                dbName = string.IsNullOrEmpty(texts.Name) ? article.Name : texts.Name;
                (dbTitle, dbMeta, dbShort, dbLong) = (texts.TitleTag, texts.MetaDescription, texts.Kurzbeschreibung, texts.Beschreibung);
                ArticleHeaderText.Text = $"{currentArtikelnummer} – {dbName}";
                CurrentTitleTextBox.Text = dbTitle;
                CurrentMetaTextBox.Text = dbMeta;
                CurrentShortTextBox.Text = dbShort;
                CurrentLongTextBox.Text = dbLong;
                foreach (var box in new[] { SuggestedTitleTextBox, SuggestedMetaTextBox, SuggestedShortTextBox, SuggestedLongTextBox })
                    box.Text = "";
                // Clears the previous article's analysis and disables improvement until a new
                // analysis is shown.
                ShowAnalysis(null, 0);
                // The backup is written before the dropdown is refilled, so GetVersions runs after
                // it.
                OriginalTextBackupManager.SaveBackup(currentArtikelnummer, currentKSprache, currentKPlattform, currentKShop, dbShort, dbLong, dbTitle, dbMeta);
                PopulateReadinessArticleVersionDropdown();
                RunAnalysisButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Laden des Artikels", ex.Message);
                Logger.WriteLog("Fehler beim Laden des Artikels: " + ex.Message, 1, "", ex, "Methode: ArticlePicker_ArticleChosen", "Klasse: WawiReadinessArticleTab");
            }
        }

        /// <summary>Runs the 10-criteria analysis, shows it, stores it and reports the words of the reply.</summary>
        private async void RunAnalysisButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            // Only the long description is required; an article without one cannot be analysed,
            // whatever title or meta it has.
            if (string.IsNullOrWhiteSpace(dbLong))
            {
                main?.ShowGlobalProgressWarning("Kein Text", new[] { "Der Artikel hat keine Langbeschreibung zum Analysieren." });
                return;
            }
            // Same quota rule as elsewhere: without a licence, only a trial remainder at or below
            // zero blocks the run.
            if (!main.licenseTab.LizenzGueltig && main.licenseTab.WoerterVerfuegbarTrial <= 0)
            {
                main?.ShowGlobalProgressWarning("Kontingent", new[] { "Wortkontingent aufgebraucht." });
                return;
            }

            try
            {
                // Set inside the try so the finally block always clears it. The early returns
                // above never set it.
                _isBusy = true;
                RunAnalysisButton.IsEnabled = false;
                RunAnalysisButtonText.Text = "⏳ Analysiere...";
                main?.ShowGlobalProgressCustom(true, "Text wird analysiert", "Bitte warten – die KI bewertet den Text nach 10 Kriterien.", "Analyse");
                main?.SetGlobalProgressStep(1);

                var (result, raw) = await RunAiExpertenAnalysisAsync();
                // A null result, or one without kriterien, counts as a failure: nothing is stored
                // or charged, and the finally block still resets the button and the overlay.
                if (result?.kriterien == null)
                {
                    main?.ShowGlobalProgressWarning("Fehler", new[] { "Die Analyse konnte nicht ausgewertet werden. Bitte erneut versuchen." });
                    return;
                }

                lastAiContentFindingsJson = raw;
                lastAiContentGesamtScore = result.GesamtScore();
                ShowAnalysis(result, lastAiContentGesamtScore);
                // Each criterion's score out of 10 is mapped to a status, with a missing score
                // treated as 0. A score of 8 or more is OK ✅, 5 to 7 is a warning ⚠️, and below 5
                // is ❌. For example, a score of 6 gives IsOk false, IsWarning true and ⚠️.
                SeoAnalysisManager.UpdateAiContent(currentArtikelnummer, result.SystemScore(), lastAiContentGesamtScore, raw, false,
                    result.Alle().Select(k => new SeoAnalysisCriterion
                    {
                        Text = $"{k.Label}: {k.Kriterium?.kommentar}",
                        IsOk = (k.Kriterium?.score ?? 0) >= 8,
                        IsWarning = (k.Kriterium?.score ?? 0) is >= 5 and < 8,
                        Icon = (k.Kriterium?.score ?? 0) >= 8 ? "✅" : (k.Kriterium?.score ?? 0) >= 5 ? "⚠️" : "❌"
                    }).ToList());
                // The analysis is stored together with the db texts it judged, not with any
                // suggestion text.
                OriginalTextBackupManager.SaveAnalysisToVersion(currentArtikelnummer, currentKSprache, currentKPlattform, currentKShop,
                    dbShort, dbLong, dbTitle, dbMeta, raw, lastAiContentGesamtScore);

                // Words are counted on the raw AI reply, not on the article text.
                int words = CountWords(raw);
                if (words > 0) main.licenseTab.ReportUsedWords(words);
                main?.ShowGlobalProgressSuccess("Analyse abgeschlossen", $"Gesamtscore: {lastAiContentGesamtScore}/100", $"Wörter: {words}");
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler bei der Analyse", new[] { ex.Message });
                Logger.WriteLog("Fehler bei der Analyse: " + ex.Message, 1, "", ex, "Methode: RunAnalysisButton_Click", "Klasse: WawiReadinessArticleTab");
            }
            finally
            {
                _isBusy = false;
                RunAnalysisButton.IsEnabled = true;
                RunAnalysisButtonText.Text = "🔍 10-Kriterien-Analyse starten";
                main?.SetGlobalProgressDone();
                // The busy flag and the button are reset before this 800 ms wait, so a new run can
                // already start during it.
                await Task.Delay(800);
                main?.ShowGlobalProgressCustom(false, "", "");
            }
        }

        private void ShowAnalysis(AiContentExpertenResult result, int gesamtScore)
        {
            // A null result sets ItemsSource to null and empties the list. A missing score shows
            // "–". A blank quote stays empty; any other quote is wrapped in German quotation
            // marks.
            AnalysisCriteriaList.ItemsSource = result?.Alle().Select(k => new
            {
                k.Label,
                Score = k.Kriterium?.score is int s ? $"{s}/10" : "–",
                Kommentar = k.Kriterium?.kommentar ?? "",
                Zitat = string.IsNullOrWhiteSpace(k.Kriterium?.zitat) ? "" : $"„{k.Kriterium.zitat}“"
            }).ToList();
            AnalysisTotalText.Text = result == null ? "" : $"Gesamtscore: {gesamtScore}/100";
            RunImprovementButton.IsEnabled = result != null;
        }

        private static string StripHtml(string html) => ProductTextEinzelTab.StripHtml(html);

        private static int CountWords(string text) => WordCountHelper.CountWords(text);

        private static string StripCodeFences(string response)
        {
            // For "```json\n{..}\n```", the text up to the first newline is dropped, then the
            // trailing three backticks, then the rest is trimmed, leaving "{..}". If there is no
            // newline, IndexOf gives -1 and Substring(0) keeps the whole string.
            if (string.IsNullOrWhiteSpace(response)) return response;
            response = response.Trim();
            if (response.StartsWith("```"))
                response = response.Substring(response.IndexOf('\n') + 1);
            if (response.EndsWith("```"))
                response = response.Substring(0, response.Length - 3);
            return response.Trim();
        }

        /// <summary>Sends one prompt to the AI; the reply text, or "" when the call failed.</summary>
        private static async Task<string> CallChatGptApi(string prompt)
        {
            // A reply with Success false becomes "", so callers have to treat an empty string as a
            // failure.
            var result = await AiApiService.CallStandard(
                "Du bist ein erfahrener Qualitaetspruefer und Chefredakteur fuer E-Commerce-Produkttexte. Antworte ausschliesslich mit validem JSON.",
                prompt, AiApiService.ModelStandard, "medium", 3);
            return result.Success ? result.Content : "";
        }

        private void PopulateReadinessArticleVersionDropdown()
        {
            // The flag is raised while ItemsSource is replaced, so the selection handler ignores
            // the events this raises. SelectedIndex -1 leaves nothing selected and the suggestion
            // boxes untouched. A score is shown only for versions that have an AnalysisTimestamp.
            _isPopulatingVersions = true;
            ReadinessVersionDropdown.ItemsSource = OriginalTextBackupManager.GetVersions(currentArtikelnummer, currentKSprache, currentKPlattform, currentKShop)
                .Select(v => new ComboBoxItem
                {
                    Content = $"{v.VersionLabel} ({v.Timestamp:dd.MM.yyyy HH:mm})" + (v.AnalysisTimestamp != null ? $" – Score {v.AnalysisGesamtScore}" : ""),
                    Tag = v
                }).ToList();
            ReadinessVersionDropdown.SelectedIndex = -1;
            _isPopulatingVersions = false;
        }

        /// <summary>A chosen version fills the suggestion boxes and, when it was analysed, shows that analysis.</summary>
        private void ReadinessVersionDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns during a refill, and for items whose Tag is not a version.
            if (_isPopulatingVersions || (ReadinessVersionDropdown.SelectedItem as ComboBoxItem)?.Tag is not OriginalTextVersion v) return;
            SuggestedTitleTextBox.Text = v.TitleTag;
            SuggestedMetaTextBox.Text = v.MetaDescription;
            SuggestedShortTextBox.Text = v.ShortDescription;
            SuggestedLongTextBox.Text = v.LongDescription;
            if (string.IsNullOrWhiteSpace(v.AnalysisJson)) return;
            try
            {
                // Property names match case-insensitively. The last fields change only after
                // parsing succeeds; on a JsonException the texts stay filled and the previous
                // analysis remains shown.
                var result = JsonSerializer.Deserialize<AiContentExpertenResult>(v.AnalysisJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                lastAiContentFindingsJson = v.AnalysisJson;
                lastAiContentGesamtScore = v.AnalysisGesamtScore;
                ShowAnalysis(result, v.AnalysisGesamtScore);
            }
            catch (JsonException)
            {
                // A stored analysis that no longer parses is not shown.
            }
        }
    }
}
