/*
 * Generates product texts for the articles chosen in ArticlePicker and keeps each outcome as a
 * BatchGenerationResult row in the grid. For each article the run loads the current texts, builds
 * prompt variables and optional link candidates, awaits BatchTextGenerator.GenerateAsync and
 * reports the words used to licenseTab. The loop runs on the UI thread, so pause and cancel from
 * the global progress window take effect only between articles. Rows with Status "done" start
 * accepted, and the user can toggle that. Saving backs up the current texts, stores the new ones
 * as a version, writes them to the database and marks the rows "saved".
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// "Produkttexte – Batch": generates the texts of several articles one after another, lets the
    /// user review, accept or reject them, and writes the accepted ones to the Wawi.
    /// </summary>
    public partial class ProductTextBatchTab : UserControl
    {
        private readonly MainWindow main;
        /// <summary>
        /// Bound to the grid and cleared when a run starts, so unsaved rows of an earlier run are
        /// dropped.
        /// </summary>
        private readonly ObservableCollection<BatchGenerationResult> results = new();
        /// <summary>
        /// Created fresh for each run and cancelled by the progress window's cancel callback. After
        /// the loop it still tells whether the run was cancelled.
        /// </summary>
        private CancellationTokenSource cancel;
        /// <summary>
        /// Toggled by the pause callback and polled every 200 ms before the next article. An
        /// article that is already generating is not interrupted.
        /// </summary>
        private volatile bool paused;

        public ProductTextBatchTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
            ArticlePicker.MultiSelect = true;
            ResultsGrid.ItemsSource = results;
        }

        public void EnableButtons()
        {
            // Marshals to the UI thread, so callers on any thread may use it.
            Dispatcher.Invoke(() =>
            {
                ArticlePicker.Load(main);
                StartBatchButton.IsEnabled = true;
            });
        }

        /// <summary>
        /// A valid licence never exhausts the quota; otherwise the trial words must stay above
        /// zero. This is checked only before an article, so the last article may use more words
        /// than were left.
        /// </summary>
        private bool QuotaExhausted => !main.licenseTab.LizenzGueltig && main.licenseTab.WoerterVerfuegbarTrial <= 0;

        private async void StartBatchButton_Click(object sender, RoutedEventArgs e)
        {
            var articles = ArticlePicker.SelectedArticles;
            if (articles.Count == 0)
            {
                main?.ShowGlobalProgressWarning("Keine Artikel", new[] { "Bitte links einen oder mehrere Artikel auswählen." });
                return;
            }
            if (QuotaExhausted)
            {
                main?.ShowGlobalProgressWarning("Kontingent", new[] { "Wortkontingent aufgebraucht." });
                return;
            }

            // Settings, connection and the picker's language, platform, shop and URL are read
            // once, so changes made during the run do not reach later articles.
            var settings = JsonConfigManager.LoadPromptSettingsFromJson();
            var conn = main.settingsTab.DbConnection;
            var (kSprache, kPlattform, kShop, shopUrl) = (ArticlePicker.KSprache, ArticlePicker.KPlattform, ArticlePicker.KShop, ArticlePicker.ShopBaseUrl);
            bool withLinks = InternalLinkingCheckBox.IsChecked == true;
            // Falls back to 2 links when no entry is chosen or its content is not a number.
            int linkCount = int.TryParse((LinkCountComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var n) ? n : 2;

            results.Clear();
            cancel = new CancellationTokenSource();
            paused = false;
            // Disabling Start keeps a second run from starting while this one awaits.
            StartBatchButton.IsEnabled = false;
            main.ShowGlobalProgressBatch(true, "Produkttexte werden erstellt", "Die Artikel werden nacheinander bearbeitet.", articles.Count,
                onPause: () => { paused = !paused; main.SetGlobalProgressBatchPauseText(paused ? "▶ Weiter" : "⏸ Pause"); },
                onCancel: () => cancel.Cancel());
            int done = 0, words = 0;
            try
            {
                var categories = ErpData.LoadCategories(conn, kSprache, kShop);
                for (int i = 0; i < articles.Count && !cancel.IsCancellationRequested; i++)
                {
                    while (paused && !cancel.IsCancellationRequested) await Task.Delay(200);
                    // Cancellation is checked again after a pause, and the quota is checked again
                    // after the previous article's word count was reported.
                    if (cancel.IsCancellationRequested || QuotaExhausted) break;
                    var article = articles[i];
                    // Reports i, the number of finished articles, before this one starts.
                    main.UpdateGlobalProgressBatch(i, articles.Count, $"{article.ArtNr} – {article.Name}");

                    var texts = ErpData.LoadArticleTexts(conn, article.KArtikel, kSprache, kPlattform, kShop);
                    var item = new BatchGenerationResult
                    {
                        kArtikel = article.KArtikel, kSprache = kSprache, kPlattform = kPlattform, kShop = kShop,
                        Artikelnummer = article.ArtNr, ArtikelName = string.IsNullOrEmpty(texts.Name) ? article.Name : texts.Name,
                        CurrentShortDesc = texts.Kurzbeschreibung, CurrentLongDesc = texts.Beschreibung,
                        CurrentTitleTag = texts.TitleTag, CurrentMetaDesc = texts.MetaDescription
                    };
                    // Added before generating, so the row is visible while its text is being
                    // produced.
                    results.Add(item);
                    // Category paths are split at " > " and merged: "Garten > Werkzeug" and
                    // "Garten > Pflanzen" give Garten, Werkzeug, Pflanzen. The current texts go in
                    // without HTML.
                    var variables = settings.ToProductVariables(item.ArtikelName, ErpData.GetHersteller(conn, article.KArtikel),
                        ErpData.GetCategoryPaths(conn, article.KArtikel, categories).SelectMany(p => p.Split(" > ")).Distinct().ToList(),
                        ProductTextEinzelTab.StripHtml(texts.Kurzbeschreibung), ProductTextEinzelTab.StripHtml(texts.Beschreibung));
                    // At most 10 candidates, or null when internal linking is off.
                    var candidates = withLinks ? ErpData.FindLinkCandidates(conn, article.KArtikel, kSprache, kPlattform, kShop, shopUrl, 10) : null;

                    await BatchTextGenerator.GenerateAsync(item, settings, variables, candidates, linkCount, cancel.Token);
                    item.IsAccepted = item.Status == "done";
                    // Words are charged whenever some were produced, even if the status is not
                    // "done".
                    if (item.WordCount > 0)
                    {
                        main.licenseTab.ReportUsedWords(item.WordCount);
                        words += item.WordCount;
                    }
                    if (item.Status == "done") done++;
                    // Re-reads the rows so that changed status and acceptance show in the grid.
                    ResultsGrid.Items.Refresh();
                }
                // Shows the bar as full even when the loop stopped early.
                main.UpdateGlobalProgressBatch(articles.Count, articles.Count);
            }
            catch (Exception ex)
            {
                // On an exception the run ends with an error message and the success message below
                // is skipped. The finally block still re-enables Start.
                Logger.WriteLog("Fehler im Batch: " + ex.Message, 1, "", ex, "Methode: StartBatchButton_Click", "Klasse: ProductTextBatchTab");
                main.ShowGlobalProgressBatch(false);
                main.ShowGlobalProgressError("Fehler im Batch", ex.Message);
                return;
            }
            finally
            {
                StartBatchButton.IsEnabled = true;
                // Saving is offered only when at least one row is "done".
                SaveAcceptedButton.IsEnabled = results.Any(r => r.Status == "done");
            }
            main.ShowGlobalProgressBatch(false);
            // A run stopped by the quota is not cancelled, so it is reported as completed.
            main.ShowGlobalProgressSuccess(cancel.IsCancellationRequested ? "Batch abgebrochen" : "Batch abgeschlossen",
                $"{done} von {articles.Count} Artikeln erstellt", $"Wörter: {words}", "Bitte die Vorschläge prüfen und die angenommenen speichern.");
        }

        private void ResultsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selected row, r is null and every box is set to null.
            var r = ResultsGrid.SelectedItem as BatchGenerationResult;
            (CurrentTitleBox.Text, GeneratedTitleBox.Text) = (r?.CurrentTitleTag, r?.GeneratedTitleTag);
            (CurrentMetaBox.Text, GeneratedMetaBox.Text) = (r?.CurrentMetaDesc, r?.GeneratedMetaDesc);
            (CurrentShortBox.Text, GeneratedShortBox.Text) = (r?.CurrentShortDesc, r?.GeneratedShortDesc);
            (CurrentLongBox.Text, GeneratedLongBox.Text) = (r?.CurrentLongDesc, r?.GeneratedLongDesc);
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e) => SetAccepted(true);

        private void RejectButton_Click(object sender, RoutedEventArgs e) => SetAccepted(false);

        private void SetAccepted(bool accepted)
        {
            // Only "done" rows can be accepted or rejected; rows in any other state, including
            // "saved", keep their acceptance.
            if (ResultsGrid.SelectedItem is not BatchGenerationResult r || r.Status != "done") return;
            r.IsAccepted = accepted;
            ResultsGrid.Items.Refresh();
        }

        /// <summary>Writes the accepted texts (an empty generated field keeps the current one) after saving a version.</summary>
        private void SaveAcceptedButton_Click(object sender, RoutedEventArgs e)
        {
            int saved = 0;
            var failed = new List<string>();
            // Rows turn "saved" on success, so a second click does not write them again.
            foreach (var r in results.Where(r => r.Status == "done" && r.IsAccepted))
            {
                try
                {
                    var texts = new ArticleTexts
                    {
                        Kurzbeschreibung = Pick(r.GeneratedShortDesc, r.CurrentShortDesc), Beschreibung = Pick(r.GeneratedLongDesc, r.CurrentLongDesc),
                        TitleTag = Pick(r.GeneratedTitleTag, r.CurrentTitleTag), MetaDescription = Pick(r.GeneratedMetaDesc, r.CurrentMetaDesc)
                    };
                    // The backup of the current texts and the new version are stored before the
                    // database write, so both exist even if the write fails.
                    OriginalTextBackupManager.SaveBackup(r.Artikelnummer, r.kSprache, r.kPlattform, r.kShop, r.CurrentShortDesc, r.CurrentLongDesc, r.CurrentTitleTag, r.CurrentMetaDesc);
                    OriginalTextBackupManager.SaveKiVersion(r.Artikelnummer, r.kSprache, r.kPlattform, r.kShop, texts.Kurzbeschreibung, texts.Beschreibung, texts.TitleTag, texts.MetaDescription);
                    // False means the update touched no row.
                    if (ErpData.SaveArticleTexts(main.settingsTab.DbConnection, r.kArtikel, r.kSprache, r.kPlattform, r.kShop, texts))
                    {
                        r.Status = "saved";
                        saved++;
                    }
                    else failed.Add($"{r.Artikelnummer}: keine Zeile betroffen");
                }
                catch (Exception ex)
                {
                    // A failed article is listed and logged, and the remaining articles are still
                    // saved.
                    failed.Add($"{r.Artikelnummer}: {ex.Message}");
                    Logger.WriteLog("Fehler beim Speichern: " + ex.Message, 1, "", ex, "Methode: SaveAcceptedButton_Click", "Klasse: ProductTextBatchTab");
                }
            }
            ResultsGrid.Items.Refresh();
            if (failed.Count == 0)
                main.ShowGlobalProgressSuccess("Gespeichert", $"{saved} Artikel in die Wawi geschrieben.");
            else
                main.ShowGlobalProgressWarning("Teilweise gespeichert", new[] { $"{saved} Artikel gespeichert." }.Concat(failed).ToArray());
        }

        /// <summary>
        /// Whitespace-only counts as empty, so a generated "  " writes the current text back.
        /// </summary>
        private static string Pick(string generated, string current) => string.IsNullOrWhiteSpace(generated) ? current : generated;
    }
}
