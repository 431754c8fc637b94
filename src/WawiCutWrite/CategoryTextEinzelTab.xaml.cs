/*
 * Runs the two AI actions of the category text tab: one generates category text, title tag and
 * meta description, and the other builds internal article links into the existing text. Both
 * handlers first check the trial word quota, then drive the shared progress overlay on main and
 * hide PreviewViewer while they work. They report consumed words to licenseTab and store the
 * result as a new version under the key "KAT_" plus currentKKategorie. Afterwards they refresh the
 * version dropdown and the link state fields existingLinksInText and hasExistingLinks. Each
 * finally block restores the button, waits 800 ms, closes the overlay and shows the preview again,
 * including after early returns inside try.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Interaktionslogik für CategoryTextEinzelTab.xaml
    /// </summary>
    public partial class CategoryTextEinzelTab : UserControl
    {
        /// <summary>
        /// Führt den kompletten KI-Workflow automatisch durch.
        /// </summary>
        private async void AutoWorkflowButton_Click(object sender, RoutedEventArgs e)
        {
            // ─── Kontingent-Block (Trial ohne Wörter) ──────────────────────────────
            if (!main.licenseTab.LizenzGueltig && main.licenseTab.WoerterVerfuegbarTrial <= 0)
            {
                // Only unlicensed users with no remaining trial words are stopped; a valid license
                // skips the quota check entirely.
                main?.ShowGlobalProgressWarning(
                    "Kontingent aufgebraucht",
                    "Ihr taegliches kostenfreies Worterstellungskontingent ist aufgebraucht.",
                    $"Verfuegbar: {main.licenseTab.WoerterVerfuegbarTrial}/{main.licenseTab.WoerterTrial} Woerter");
                return;
            }

            // ─── Voraussetzung prüfen ──────────────────────────────────────────────
            if (currentAnalysisResult == null)
            {
                // The workflow depends on a prior category analysis, but only checks that a result
                // object exists.
                main?.ShowGlobalProgressWarning(
                    "Analyse fehlt",
                    "Bitte fuehren Sie zuerst eine Kategorie-Analyse durch.");
                return;
            }

            // The slider value is the target length, falling back to 400 without a slider, and the
            // shown range is ±10 % truncated to int, e.g. 450 gives 405 to 495 words.
            int slideVal            = TextLengthSlider != null ? (int)TextLengthSlider.Value : 400;
            int estimatedMinTotal   = (int)(slideVal * 0.9);
            int estimatedMaxTotal   = (int)(slideVal * 1.1);
            bool isGenCategoryText  = GenerateCategoryTextCheckBox?.IsChecked == true;
            bool isGenTitleTag      = GenerateTitleTagCheckBox?.IsChecked == true;
            bool isGenMetaDesc      = GenerateMetaDescriptionCheckBox?.IsChecked == true;

            // Pre-Generierungs-Dialog: einheitliche Vorschau mit Woerter-Aufschluesselung.
            var preItems = new List<PreGenDialogItem>();
            // These breakdown items only feed the confirmation dialog; the real word count
            // reported later is measured from the output.
            if (isGenCategoryText)
                preItems.Add(new PreGenDialogItem
                {
                    Label = "Textgenerierung",
                    Value = $"ca. {estimatedMinTotal}-{estimatedMaxTotal} Woerter",
                    WordsForSum = estimatedMinTotal,
                    WordsUpperForSum = estimatedMaxTotal
                });
            // Title and meta are flat estimates (10, 20, or 30 together), independent of the
            // slider.
            if (isGenTitleTag && isGenMetaDesc)
                preItems.Add(new PreGenDialogItem
                {
                    Label = "Title-Tag und Meta-Description",
                    Value = "ca. 30 Woerter",
                    WordsForSum = 30
                });
            else if (isGenTitleTag)
                preItems.Add(new PreGenDialogItem
                {
                    Label = "Title-Tag",
                    Value = "ca. 10 Woerter",
                    WordsForSum = 10
                });
            else if (isGenMetaDesc)
                preItems.Add(new PreGenDialogItem
                {
                    Label = "Meta-Description",
                    Value = "ca. 20 Woerter",
                    WordsForSum = 20
                });

            var preDialogConfig = new PreGenDialogConfig
            {
                WindowTitle   = "KI-Text automatisch erstellen",
                Headline      = "KI-Text wird automatisch erstellt",
                Intro         = "Das System erstellt automatisch einen Kategorietext inkl. Title-Tag und Meta-Description.\n\n" +
                                "Ablauf:\n" +
                                "  1. Langer Kategorietext wird geschrieben.\n" +
                                "  2. Title-Tag und Meta-Description werden parallel erzeugt (brauchen den Text als Kontext).\n" +
                                "  3. Der Text wird in die Versionshistorie gespeichert und angezeigt.\n\n" +
                                "Die deterministischen Checks (Struktur, Floskeln, Halluzinationen) in Spalte 4 sind kostenlos und immer sichtbar.",
                Breakdown     = preItems,
                Footer        = "Dauer: etwa 20 bis 40 Sekunden.\nWaehrend dieser Zeit kann keine andere Aktion ausgefuehrt werden.",
                RememberKey   = "category_auto_workflow"
            };
            // A false result aborts before any busy state or UI change, so nothing needs undoing.
            bool preConfirmed = PreGenerationDialog.Show(preDialogConfig, Window.GetWindow(this));

            if (!preConfirmed)
                return;

            try
            {
                // Set before the first await so the flag covers the whole run; the finally block
                // always clears it again.
                _isBusy = true;
                AutoWorkflowButton.IsEnabled = false;
                AutoWorkflowButtonText.Text = "Auto-Workflow laeuft...";

                // Vorschau waehrend der Generierung ausblenden; muss auf dem UI-Thread geschehen
                Dispatcher.Invoke(() => PreviewViewer.Visibility = Visibility.Hidden);

                // Welche Generierungen sind aktiv?
                bool doTitle = GenerateTitleTagCheckBox?.IsChecked == true;
                // The checkboxes are read again after the dialog, so these values, not the earlier
                // isGen flags, decide what is generated.
                bool doMeta = GenerateMetaDescriptionCheckBox?.IsChecked == true;
                bool doText = GenerateCategoryTextCheckBox?.IsChecked == true;

                // Reaching this return still runs finally, which re-enables the button and closes
                // the progress overlay.
                if (!doText && !doTitle && !doMeta)
                {
                    main?.ShowGlobalProgressWarning(
                        "Nichts zu tun",
                        "Keine Generierung aktiviert.",
                        "Bitte mindestens eine Checkbox in Spalte 2 (KI-Generierung aktivieren) aktivieren.");
                    return;
                }

                // ─── Schritt 1: Kategorietext generieren ───────────────────────────
                bool combined = doText && (doTitle || doMeta);
                // The two-step overlay is only used when text and at least one of title or meta
                // are requested; otherwise a single step is shown.
                if (combined)
                    main?.ShowGlobalProgressCustom(true, "Kategorietext wird erstellt", "Bitte warten – die KI generiert Text, Title und Meta.", "1. Kategorietext", "2. Title & Meta");
                else
                {
                    string stepTitle = doText ? "Kategorietext" : "Title & Meta";
                    main?.ShowGlobalProgressCustom(true, $"{stepTitle} wird erstellt", "Bitte warten – die KI generiert den Text.", stepTitle);
                }
                main?.SetGlobalProgressStep(1);

                // Progress<string> mit No-Op
                var progress = new Progress<string>(partialText => { });
                string generierterText = "";
                if (doText)
                {
                    // A null result becomes an empty string, so a failed call and an empty answer
                    // are both caught by the whitespace check below.
                    generierterText = await GenerateCategoryText(progress) ?? "";

                    if (string.IsNullOrWhiteSpace(generierterText))
                    {
                        main?.ShowGlobalProgressError(
                            "Fehler",
                            "Textgenerierung fehlgeschlagen. Bitte erneut versuchen.");
                        return;
                    }
                }

                // ─── Schritt 2: Title-Tag und Meta-Description parallel generieren (je nach Checkbox) ─────
                if (doTitle || doMeta)
                {
                    if (combined)
                    {
                        main?.SetGlobalProgressStep(2);
                        main?.SetGlobalProgressLabel("Title & Meta werden erstellt");
                    }
                    // Inactive parts get an already completed empty task, so WhenAll only waits
                    // for the requested calls, which run concurrently.
                    var titleTask = doTitle ? GenerateTitleTag() : Task.FromResult<string>("");
                    var metaTask = doMeta ? GenerateMetaDescription() : Task.FromResult<string>("");
                    await Task.WhenAll(titleTask, metaTask);

                    // Reading Result is non-blocking here because WhenAll has finished; only the
                    // requested fields are overwritten, and null becomes an empty string.
                    if (doTitle)
                        generatedTitleTag = titleTask.Result ?? "";
                    if (doMeta)
                        generatedMetaDescription = metaTask.Result ?? "";

                    UpdateGeneratedMetadata();
                }

                // ─── Wortzaehler: nur tatsaechlich erzeugten Text zaehlen ──────────
                int erzeugt = 0;
                // Title and meta are counted from the text boxes rather than the fields, e.g. text
                // 420 words plus title 8 words reports 428.
                if (doText) erzeugt += CountWords(generierterText);
                if (doTitle) erzeugt += CountWords(GeneratedTitleTagTextBox.Text);
                if (doMeta) erzeugt += CountWords(GeneratedMetaDescriptionTextBox.Text);
                // Words are reported before display and backup, so an exception in the later steps
                // does not undo the charge.
                main.licenseTab.ReportUsedWords(erzeugt);

                // ─── Anzeige (immer vollstaendig) ──────────────────────────────────
                if (doText)
                    DisplayGeneratedText(generierterText);

                // ─── Aktionen aktivieren ───────────────────────────────────────────
                EnableTextActions();

                // ─── Backup für Versionshistorie erstellen ─────────────────────────
                if (doText && !string.IsNullOrWhiteSpace(generierterText))
                {
                    // Category versions are stored with the "KAT_" prefix plus the category id as
                    // key.
                    string artnum = $"KAT_{currentKKategorie}";
                    // Title und Meta: die KI-Ergebnisse, falls vorhanden, sonst die DB-Werte.
                    string versionTitle = !string.IsNullOrWhiteSpace(GeneratedTitleTagTextBox.Text)
                        ? GeneratedTitleTagTextBox.Text : dbTitleTag;
                    string versionMeta = !string.IsNullOrWhiteSpace(GeneratedMetaDescriptionTextBox.Text)
                        ? GeneratedMetaDescriptionTextBox.Text : dbMetaDescription;

                    // Only runs that produced category text create a version; title/meta-only runs
                    // leave the history unchanged.
                    OriginalTextBackupManager.SaveKiVersion(artnum, 1, 1, 0, "", generierterText,
                        versionTitle,
                        versionMeta);

                    // Kontrollanzeigen aktualisieren
                    PopulateCatVersionDropdown(preserveSelection: false);
                    // Link state is recomputed from the new text, so the link status reflects
                    // links contained in the generated HTML.
                    hasExistingCategoryText = true;
                    existingLinksInText = ExtractLinksFromHtml(generierterText);
                    hasExistingLinks = existingLinksInText.Count > 0;
                    UpdateLinkStatusDisplay();
                }
                // The unsaved hint is shown for every successful run, including title/meta-only
                // ones.
                ShowUnsavedChangesHint(true);

                // ─── Fortschritt: Erfolg anzeigen ──────────────────────────────────
                var resultDetails = new List<string>
                {
                    $"Woerter generiert: {erzeugt}"
                };
                // Parts that came back empty are left out of the detail list, while the total
                // above still includes every requested part.
                if (doText && !string.IsNullOrWhiteSpace(generierterText))
                    resultDetails.Add($"Kategorietext: {CountWords(generierterText)} W.");
                if (doTitle && !string.IsNullOrWhiteSpace(GeneratedTitleTagTextBox.Text))
                    resultDetails.Add($"Title Tag: {CountWords(GeneratedTitleTagTextBox.Text)} W.");
                if (doMeta && !string.IsNullOrWhiteSpace(GeneratedMetaDescriptionTextBox.Text))
                    resultDetails.Add($"Meta Description: {CountWords(GeneratedMetaDescriptionTextBox.Text)} W.");

                main?.ShowGlobalProgressSuccess("Kategorietext erfolgreich generiert", resultDetails.ToArray());
            }
            catch (Exception ex)
            {
                // Any exception from generation, counting or backup lands here; the finally block
                // still restores the UI.
                Logger.WriteLog($"Fehler bei AutoWorkflowButton_Click: {ex.Message}", 1, "", ex,
                    "Methode: AutoWorkflowButton_Click", "Klasse: CategoryTextEinzelTab");
                main?.ShowGlobalProgressError("Fehler im Auto-Workflow", ex.Message);
            }
            finally
            {
                // The button is re-enabled before the 800 ms delay, after which the overlay is
                // hidden and the preview shown again.
                _isBusy = false;
                AutoWorkflowButton.IsEnabled = true;
                AutoWorkflowButtonText.Text = "✨ KI-Text automatisch erstellen";
                main?.SetGlobalProgressDone();
                // Balken kurz vollfuellen sehen, dann sauber ausblenden — Vorschau/Textfeld frei.
                await Task.Delay(800);
                main?.ShowGlobalProgressCustom(false, "", "");
                Dispatcher.Invoke(() => PreviewViewer.Visibility = Visibility.Visible);
            }
        }

        /// <summary>
        /// Generiert Links automatisch zwischen Kategorie und Artikeln (Button 2)
        /// WICHTIG: Fügt Links in den bestehenden Text ein, ohne Preis/Verfügbarkeit hinzuzufügen
        /// UNTERSCHEIDUNG zu Variablenersetzung: Hier werden NUR Links eingefügt
        /// </summary>
        private async void GenerateLinksOnlyButton_Click(object sender, RoutedEventArgs e)
        {
            // Kontingent-Block für Trial-Lizenzen ohne Wörter
            if (!main.licenseTab.LizenzGueltig && main.licenseTab.WoerterVerfuegbarTrial <= 0)
            {
                // Same quota rule as the auto workflow: only unlicensed users without trial words
                // are blocked.
                main?.ShowGlobalProgressWarning(
                    "Kontingent aufgebraucht",
                    "Ihr tägliches kostenfreies Worterstellungskontingent ist aufgebraucht.",
                    $"Verfügbar: {main.licenseTab.WoerterVerfuegbarTrial}/{main.licenseTab.WoerterTrial} Wörter");
                return;
            }

            // Prüfe, ob überhaupt Text vorhanden ist
            if (string.IsNullOrWhiteSpace(HtmlTextBox.Text))
            {
                // Versuche, dbBeschreibung zu nutzen
                if (!string.IsNullOrWhiteSpace(dbBeschreibung))
                {
                    HtmlTextBox.Text = dbBeschreibung;
                }
                else
                {
                    main?.ShowGlobalProgressWarning("Kein Text vorhanden",
                        "Es ist kein Kategorietext vorhanden.",
                        "Bitte generieren Sie zuerst einen Kategorietext oder verwenden Sie 'Alles generieren'."
                    );
                    return;
                }
            }

            // === VERLINKUNG: NUR die per Checkbox markierten Artikel ===
            var selected = allCategoryArticles.Where(a => a.IsSelected).ToList();

            // Only ticked articles are linked; the method stops before touching the UI if none are
            // ticked.
            if (selected.Count == 0)
            {
                main?.ShowGlobalProgressWarning("Keine Artikel ausgewählt",
                    "Bitte wählen Sie mindestens einen Artikel für die Verlinkung aus.");
                return;
            }

            try
            {
                // Unlike the auto workflow, this handler does not set _isBusy, only disables its
                // own button.
                GenerateLinksOnlyButton.IsEnabled = false;
                main?.ShowGlobalProgressCustom(true, "Links werden eingebaut",
                    "Bitte warten – die KI fuegt interne Links ein.",
                    "1. Links einbauen", "2. Validierung");
                main?.SetGlobalProgressStep(1);
                Dispatcher.Invoke(() => PreviewViewer.Visibility = Visibility.Hidden);

                // Link-Block aus dem bestehenden Text entfernen
                string cleanedExistingText = RemoveLinkBlockFromHtml(HtmlTextBox.Text);

                // Shop-Basis-URL für die Artikel-Links
                string shopBaseUrl = GetCatShopBaseUrl();

                // Artikel-Daten für LinkingService vorbereiten (höchstens 2 Artikel)
                var articlesForLinking = selected.Take(MAX_LINK_ARTICLES).Select(a => new LinkCandidate
                {
                    KArtikel = a.KArtikel,
                    Artikelnummer = a.Artikelnummer,
                    Name = a.Name,
                    KurzBeschreibung = a.Kurzbeschreibung,
                    Hersteller = a.Hersteller,
                    ShopUrl = GetArticleSeoUrl(shopBaseUrl, a.KArtikel, a.Name)
                }).ToList();

                // The same count is passed to generation, validation and repair so all three work
                // against the same candidate set.
                int totalCandidateCount = articlesForLinking.Count;

                string? linkedText = await LinkingService.GenerateLinksForExistingText(
                    cleanedExistingText,
                    articlesForLinking,
                    totalCandidateCount,
                    false);

                // A null or empty answer skips all saving and only shows a warning.
                if (!string.IsNullOrEmpty(linkedText))
                {
                    main?.SetGlobalProgressStep(2);
                    main?.SetGlobalProgressLabel("Links werden validiert");
                    // Validation reports the first problem it finds. A single repair attempt is
                    // given that error.
                    var (linksOk, error) = LinkingService.ValidateGeneratedLinks(linkedText, articlesForLinking, totalCandidateCount);
                    // One repair attempt is made; if it returns nothing, the unvalidated linked
                    // text is kept, and a repaired text is not validated again.
                    if (!linksOk)
                    {
                        string? repaired = await LinkingService.RepairLinkedText(linkedText, articlesForLinking, totalCandidateCount, error);
                        if (!string.IsNullOrEmpty(repaired)) linkedText = repaired;
                    }

                    // The null-forgiving operator is backed by the non-empty check above; repair
                    // only replaces the text with a non-empty string.
                    string trimmedText = linkedText!.Trim();
                    // Charged words are one tenth of the base text plus the short descriptions,
                    // truncated, e.g. 400 + 30 + 20 = 450 gives 45.
                    int usedWords = CountWords(cleanedExistingText);
                    foreach (var art in articlesForLinking)
                        usedWords += CountWords(art.KurzBeschreibung ?? "");
                    usedWords = usedWords / 10;
                    DisplayGeneratedText(trimmedText);
                    EnableTextActions();
                    main.licenseTab.ReportUsedWords(usedWords);

                    // Neue Version in OriginalText schreiben (Links UND Meta-Daten)
                    string? linkedTitle = !string.IsNullOrWhiteSpace(GeneratedTitleTagTextBox.Text) ? GeneratedTitleTagTextBox.Text : dbTitleTag;
                    string? linkedMeta  = !string.IsNullOrWhiteSpace(GeneratedMetaDescriptionTextBox.Text) ? GeneratedMetaDescriptionTextBox.Text : dbMetaDescription;
                    // Each successful link run creates a new version, with title and meta taken
                    // from the boxes or the database values.
                    OriginalTextBackupManager.SaveKiVersion(
                        $"KAT_{currentKKategorie}", 1, 1, 0, "", trimmedText,
                        linkedTitle,
                        linkedMeta
                    );
                    PopulateCatVersionDropdown(preserveSelection: false);

                    // Link state is read from the trimmed text that was displayed and saved, so
                    // all three stay consistent.
                    existingLinksInText = ExtractLinksFromHtml(trimmedText);
                    hasExistingLinks = existingLinksInText.Count > 0;
                    UpdateLinkStatusDisplay();
                    ShowUnsavedChangesHint(true);

                    // The success message reports the articles passed to linking, at most two of
                    // the ticked ones.
                    main?.ShowGlobalProgressSuccess("Links erfolgreich eingefügt",
                        $"{articlesForLinking.Count} Artikel verlinkt",
                        "Neue Version in Spalte 3 erstellt"
                    );
                }
                else
                {
                    // The prior text stays in the editor unchanged when no linked text came back.
                    main?.ShowGlobalProgressWarning("Fehler", "Links konnten nicht eingefügt werden. Bitte versuchen Sie es erneut.");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Fehler bei GenerateLinksOnlyButton_Click: {ex.Message}", 1, "", ex, "Methode: GenerateLinksOnlyButton_Click", "Klasse: CategoryTextEinzelTab");
                main?.ShowGlobalProgressError("Fehler bei der Link-Generierung", ex.Message);
            }
            finally
            {
                // Runs after every path inside try, including the failure warning, so the preview
                // and button are always restored.
                GenerateLinksOnlyButton.IsEnabled = true;
                main?.SetGlobalProgressDone();
                // Balken kurz vollfuellen sehen, dann sauber ausblenden — Vorschau/Textfeld frei
                await Task.Delay(800);
                main?.ShowGlobalProgressCustom(false, "", "");
                Dispatcher.Invoke(() => PreviewViewer.Visibility = Visibility.Visible);
            }
        }
    }
}
