/*
 * Two click handlers on a product-text tab run AI text generation for the selected article and
 * write the results into the tab's generated-text boxes. Both share the _isBusy flag so that
 * neither can start while the other runs. Both check the word quota first, then drive the main
 * window's global progress overlay through a show, step, done and hide sequence. The automatic
 * workflow generates up to four text types chosen by configuration flags, then stores a KI version
 * and refreshes the version dropdown. The FAQ handler replaces any existing FAQ block in the long
 * text with a new, marker-wrapped one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Border = System.Windows.Controls.Border;
using Panel = System.Windows.Controls.Panel;
using BelnoTo.WawiCreatorSuite.Manager;
using WebViewControl = Microsoft.Web.WebView2.Wpf.WebView2;
using System.Text.Json;
using System.Net.Http;
using BelnoTo.WawiCutWrite.Logging;
using System.Windows.Threading;

namespace BelnoTo.WawiCutWrite
{
    public partial class ProductTextEinzelTab : UserControl
    {
        /// <summary>
        /// Runs the multi-step generation: validation and a confirmation dialog come first, then
        /// each enabled text type is requested in a fixed order (long, short, title, meta), and
        /// billed words are summed across the steps and reported once at the end.
        /// </summary>
        private async void AutoWorkflowButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard; _isBusy is set only after the dialog is confirmed, so a second click
            // during generation returns here.
            if (_isBusy)
                return;
            // A zero article key means no article is selected, so there is nothing to generate
            // for.
            if (currentKArtikel == 0)
            {
                main?.ShowGlobalProgressWarning("Kein Artikel", new[] { "Bitte zuerst einen Artikel auswaehlen." });
                return;
            }

            // Session-1: Kontingent-Check (duerfen Langbeschreibung, Kurzbeschreibung, Title, Meta generieren?)
            if (main?.licenseTab != null && !main.licenseTab.LizenzGueltig && main.licenseTab.WoerterVerfuegbarTrial <= 0)
            {
                // The quota block applies only when the license is not valid and the trial word
                // balance is zero or below; a valid license or a null licenseTab skips it.
                main?.ShowGlobalProgressWarning("Kontingent", new[] { "Wortkontingent aufgebraucht." });
                return;
            }

            // Konfiguration laden - welche 4 Flags sind aktiv?
            var (doLong, doShort, doTitle, doMeta) = LoadGenerateFlags();

            // Wenn kein einziges Flag aktiv ist -> Abbruch
            if (!doLong && !doShort && !doTitle && !doMeta)
            {
                // Reached only when all four flags from LoadGenerateFlags are false; it returns
                // before any busy state is set.
                main?.ShowGlobalProgressInfo(
                    "Nichts zu generieren",
                    new[]
                    {
                        "In den Einstellungen (Prompt Maker) ist keine Textart zum Generieren aktiviert.",
                        "Bitte aktiviere mindestens eine der Checkboxen (Langbeschreibung, Kurzbeschreibung, Title Tag, Meta Description)."
                    });
                return;
            }

            // Pre-Generation-Dialog: Schritt-Liste wird aus Flags generiert
            var stepsToShow = new List<PreGenDialogItem>();
            // Each enabled flag adds one dialog row with lower and upper word estimates; title and
            // meta set only a lower value.
            if (doLong) stepsToShow.Add(new PreGenDialogItem { Label = "Langbeschreibung", Value = "ca. 250-400 Woerter", WordsForSum = 250, WordsUpperForSum = 400 });
            if (doShort) stepsToShow.Add(new PreGenDialogItem { Label = "Kurzbeschreibung", Value = "ca. 60-100 Woerter", WordsForSum = 60, WordsUpperForSum = 100 });
            if (doTitle) stepsToShow.Add(new PreGenDialogItem { Label = "Title-Tag", Value = "ca. 10 Woerter", WordsForSum = 10 });
            if (doMeta) stepsToShow.Add(new PreGenDialogItem { Label = "Meta-Description", Value = "ca. 20 Woerter", WordsForSum = 20 });

            // The step count feeds both the intro text and the duration estimate, e.g. three
            // enabled steps give a footer of 45-90 seconds.
            int stepCount = stepsToShow.Count;

            var preGenConfig = new PreGenDialogConfig
            {
                WindowTitle = "Produkttext automatisch erstellen",
                Headline = "KI-Produkttext wird automatisch erstellt",
                Intro =
                    $"Das System erstellt automatisch {stepCount} Textart(en) fuer den ausgewaehlten Artikel.\n\n" +
                    "Ablauf:\n" +
                    (doLong ? "  - Langbeschreibung wird geschrieben.\n" : "") +
                    (doShort ? "  - Kurzbeschreibung wird als Intro + USP-Bullets erzeugt.\n" : "") +
                    (doTitle ? "  - Title-Tag wird SEO-optimiert erstellt.\n" : "") +
                    (doMeta ? "  - Meta-Description wird auf 155 Zeichen ausgerichtet.\n" : "") +
                    "\nWelche Textarten erstellt werden, richtet sich nach den Prompt-Maker-Checkboxen in den Einstellungen.",
                Breakdown = stepsToShow,
                Footer =
                    $"Dauer: etwa {stepCount * 15}-{stepCount * 30} Sekunden.\nWaehrend dieser Zeit kann keine andere Aktion ausgefuehrt werden.",
                RememberKey = "product_auto_workflow"
            };

            // Cancelling returns before _isBusy or the button is touched, so no cleanup is needed
            // on this path.
            if (!PreGenerationDialog.Show(preGenConfig, System.Windows.Window.GetWindow(this)))
                return;

            // Workflow
            _isBusy = true;
            AutoWorkflowButton.IsEnabled = false;
            AutoWorkflowButtonText.Text = "Generierung laeuft...";

            try
            {
                try
                {
                    // The reporter discards every message and exists only to satisfy the Generate
                    // signature.
                    var progress = new Progress<string>(_ => { });
                    // The fallback to the article number applies only when Text is null, not when
                    // it is empty; these _gen fields are filled before ExtractVariablesFromContext
                    // runs and are reused by the strong-tag step for the long text.
                    _genArtName = CurrentNameTextBox.Text ?? currentArtikelnummer;
                    _genKurzBeschr = StripHtml(dbShort);
                    _genBeschr = StripHtml(dbLong);
                    _genKategorien = GetKategorienStrukturiert(currentKArtikel, currentKSprache, currentKPlattform);
                    _genHersteller = GetHersteller(currentKArtikel);

                    var variables = ExtractVariablesFromContext();

                    // Sums billed words over all steps and also serves as the success test after
                    // the last step.
                    int totalUsedWords = 0;

                    // Label-Liste fuer Progress (nur fuer aktivierte Steps)
                    var progressLabels = new List<string>();
                    // Numbers come from the current list count, so labels stay consecutive over
                    // enabled steps only, e.g. short and meta alone give "1. Kurztext" and "2.
                    // Meta".
                    if (doLong) progressLabels.Add($"{progressLabels.Count + 1}. Langtext");
                    if (doShort) progressLabels.Add($"{progressLabels.Count + 1}. Kurztext");
                    if (doTitle) progressLabels.Add($"{progressLabels.Count + 1}. Title");
                    if (doMeta) progressLabels.Add($"{progressLabels.Count + 1}. Meta");

                    main?.ShowGlobalProgressCustom(
                        true,
                        "Produkttexte werden erstellt",
                        "Bitte warten – die KI generiert die aktivierten Textarten.",
                        progressLabels.ToArray());

                    // Pre-incremented before each enabled step, so step numbers 1..n line up with
                    // the labels built above.
                    int currentStep = 0;

                    if (doLong)
                    {
                        main?.SetGlobalProgressStep(++currentStep);
                        main?.SetGlobalProgressLabel("Langbeschreibung wird erstellt");
                        // A failed or blank result leaves the textbox unchanged and adds no words;
                        // the workflow continues with the next step rather than aborting.
                        var longResult = await AiApiService.Generate("product_long", variables, progress);
                        if (longResult.Success && !string.IsNullOrWhiteSpace(longResult.Content))
                        {
                            string longText = longResult.Content;
                            // Strong tags are added before counting, so the billed word count is
                            // taken from the tagged text that is shown.
                            longText = SeoStrongTagHelper.ApplySeoStrongTags(longText, _genArtName, _genKategorien, _genHersteller);
                            GeneratedLongTextBox.Text = longText;
                            totalUsedWords += AiApiService.CalculateBilledWords(WordCountHelper.CountWords(longText), longResult);
                        }
                    }

                    if (doShort)
                    {
                        main?.SetGlobalProgressStep(++currentStep);
                        main?.SetGlobalProgressLabel("Kurzbeschreibung wird erstellt");
                        // The short-description profile name is resolved at call time rather than
                        // being a fixed string like the other three.
                        var shortResult = await AiApiService.Generate(ResolveShortDescProfile(), variables, progress);
                        if (shortResult.Success && !string.IsNullOrWhiteSpace(shortResult.Content))
                        {
                            GeneratedShortTextBox.Text = shortResult.Content;
                            totalUsedWords += AiApiService.CalculateBilledWords(WordCountHelper.CountWords(shortResult.Content), shortResult);
                        }
                    }

                    if (doTitle)
                    {
                        main?.SetGlobalProgressStep(++currentStep);
                        main?.SetGlobalProgressLabel("Title Tag wird erstellt");
                        var titleResult = await AiApiService.Generate("product_title", variables, progress);
                        if (titleResult.Success && !string.IsNullOrWhiteSpace(titleResult.Content))
                        {
                            // Strips any HTML tags, trims whitespace, then trims surrounding quote
                            // characters, e.g. "\"<b>Foo</b>\"" becomes Foo.
                            string cleanedTitle = System.Text.RegularExpressions.Regex.Replace(titleResult.Content, @"<[^>]+>", "").Trim().Trim('"', '\'');
                            GeneratedTitleTextBox.Text = cleanedTitle;
                            totalUsedWords += AiApiService.CalculateBilledWords(WordCountHelper.CountWords(cleanedTitle), titleResult);
                        }
                    }

                    if (doMeta)
                    {
                        main?.SetGlobalProgressStep(++currentStep);
                        main?.SetGlobalProgressLabel("Meta Description wird erstellt");
                        var metaResult = await AiApiService.Generate("product_meta", variables, progress);
                        if (metaResult.Success && !string.IsNullOrWhiteSpace(metaResult.Content))
                        {
                            // Meta output is cleaned the same way as the title before it is
                            // counted.
                            string cleanedMeta = System.Text.RegularExpressions.Regex.Replace(metaResult.Content, @"<[^>]+>", "").Trim().Trim('"', '\'');
                            GeneratedMetaTextBox.Text = cleanedMeta;
                            totalUsedWords += AiApiService.CalculateBilledWords(WordCountHelper.CountWords(cleanedMeta), metaResult);
                        }
                    }

                    // Zero means no step produced billable text; the return still runs the finally
                    // block, which resets the button and hides the overlay.
                    if (totalUsedWords == 0)
                    {
                        main?.ShowGlobalProgressWarning("Fehler", new[] { "Generierung fehlgeschlagen. Bitte erneut versuchen." });
                        return;
                    }

                    // Sync server a single time at the very end instead of after every prompt
                    main?.licenseTab?.ReportUsedWords(totalUsedWords);
                    // Runs after the single usage report so the footer shows the updated balance.
                    main?.UpdateFooterStatus();

                    // A version is saved only when an article number exists; it stores all four
                    // textbox contents, including any left over from earlier runs that were not
                    // regenerated now.
                    if (!string.IsNullOrWhiteSpace(currentArtikelnummer))
                    {
                        OriginalTextBackupManager.SaveKiVersion(
                            currentArtikelnummer,
                            currentKSprache,
                            currentKPlattform,
                            currentKShop,
                            GeneratedShortTextBox.Text ?? "",
                            GeneratedLongTextBox.Text ?? "",
                            GeneratedTitleTextBox.Text ?? "",
                            GeneratedMetaTextBox.Text ?? "");
                        // After repopulating, the last entry in the dropdown is selected.
                        PopulateVersionDropdown();
                        if (VersionDropdown.Items.Count > 0)
                            VersionDropdown.SelectedIndex = VersionDropdown.Items.Count - 1;
                    }

                    // Refreshes the filter display from the final long and short texts.
                    RefreshPostGenFilterDisplay(GeneratedLongTextBox.Text, GeneratedShortTextBox.Text);

                    // Success-Details fuer Toast-Chips bauen
                    var successDetails = new List<string>();
                    // The per-field counts below recount the current textbox contents, so they can
                    // include untouched fields and differ from the billed total.
                    successDetails.Add($"Woerter generiert: {totalUsedWords}");
                    if (!string.IsNullOrWhiteSpace(GeneratedLongTextBox.Text)) successDetails.Add($"Langbeschreibung: {WordCountHelper.CountWords(GeneratedLongTextBox.Text)} W.");
                    if (!string.IsNullOrWhiteSpace(GeneratedShortTextBox.Text)) successDetails.Add($"Kurzbeschreibung: {WordCountHelper.CountWords(GeneratedShortTextBox.Text)} W.");
                    if (!string.IsNullOrWhiteSpace(GeneratedTitleTextBox.Text)) successDetails.Add($"Title Tag: {WordCountHelper.CountWords(GeneratedTitleTextBox.Text)} W.");
                    if (!string.IsNullOrWhiteSpace(GeneratedMetaTextBox.Text)) successDetails.Add($"Meta Description: {WordCountHelper.CountWords(GeneratedMetaTextBox.Text)} W.");

                    main?.ShowGlobalProgressSuccess("KI-Texte erfolgreich generiert", successDetails.ToArray());
                }
                catch (Exception ex)
                {
                    // The error is shown in the overlay and logged with its exception; the finally
                    // block still restores the UI.
                    main?.ShowGlobalProgressError("Fehler bei der Generierung", new[] { ex.Message });
                    BelnoTo.WawiCutWrite.Logging.Logger.WriteLog($"Fehler bei AutoWorkflowButton_Click: {ex.Message}", logLevel: 1,
                        exception: ex, logHeader: "Methode: AutoWorkflowButton_Click", logHeader2: "Klasse: ProductTextEinzelTab");
                }
            }
            finally
            {
                // Busy is cleared before UpdateFaqStatus runs, then the button and its caption are
                // restored.
                _isBusy = false;
                UpdateFaqStatus();
                AutoWorkflowButton.IsEnabled = true;
                AutoWorkflowButtonText.Text = "✨ KI-Text automatisch erstellen";
                main?.SetGlobalProgressDone();
                // The 800 ms pause keeps the done state visible before the overlay is hidden.
                await Task.Delay(800);
                main?.ShowGlobalProgressCustom(false, "", "", Array.Empty<string>());
            }
        }

        /// <summary>
        /// Generates a FAQ section for the current long text and appends it, replacing any earlier
        /// FAQ that sits after the start marker.
        /// </summary>
        private async void GenerateFaqButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            // A long text is required either from the database or from a previous generation.
            if (string.IsNullOrWhiteSpace(dbLong) && string.IsNullOrWhiteSpace(GeneratedLongTextBox.Text))
            {
                main?.ShowGlobalProgressWarning("Kein Text", new[] { "Kein Langtext vorhanden. Bitte zuerst einen Text laden oder generieren." });
                return;
            }

            // Session-1: Kontingent-Check
            if (main?.licenseTab != null && !main.licenseTab.LizenzGueltig && main.licenseTab.WoerterVerfuegbarTrial <= 0)
            {
                main?.ShowGlobalProgressWarning("Kontingent", new[] { "Wortkontingent aufgebraucht." });
                return;
            }

            int anzahlFragen = GetSelectedFaqCount();
            // A generated long text takes precedence over the database text, so the FAQ matches
            // what is currently in the editor.
            string beschreibung = !string.IsNullOrWhiteSpace(GeneratedLongTextBox.Text)
                ? GeneratedLongTextBox.Text
                : dbLong;
            string kurzBeschr = ProductTextEinzelTab.StripHtml(dbShort);
            string artName = CurrentNameTextBox.Text ?? currentArtikelnummer;

            // Busy is set before the UI changes; unlike the auto workflow there is no confirmation
            // dialog.
            _isBusy = true;
            GenerateFaqButton.IsEnabled = false;
            GenerateFaqButtonBorder.Opacity = 0.5;

            // The log expander is shown and cleared on every run, so it shows only the current
            // attempt.
            FaqLogExpander.Visibility = Visibility.Visible;
            FaqLogExpander.IsExpanded = true;
            ClearFaqLog();
            AppendFaqLog($"FAQ-Generierung gestartet fuer: {artName}");
            AppendFaqLog($"   Anzahl Fragen: {anzahlFragen}");

            main?.ShowGlobalProgressCustom(
                true,
                "FAQ wird generiert",
                $"Bitte warten – {anzahlFragen} Fragen werden erstellt.",
                new[] { "FAQ" });
            main?.SetGlobalProgressStep(1);

            try
            {
                try
                {
                    string longTextWithoutFaq = beschreibung;
                    // The text is cut at the first start marker, matched case-insensitively, so
                    // regenerating replaces the old FAQ instead of stacking another one;
                    // everything after the marker is dropped, e.g. "Text\n<!--WCS_FAQ_START-->..."
                    // becomes "Text".
                    int existingFaqPos = longTextWithoutFaq.IndexOf("<!--WCS_FAQ_START-->", StringComparison.OrdinalIgnoreCase);
                    if (existingFaqPos >= 0)
                    {
                        longTextWithoutFaq = longTextWithoutFaq.Substring(0, existingFaqPos).TrimEnd();
                    }

                    var promptBuilder = PromptBuilder.Instance;
                    var faqValues = new Dictionary<string, string>
                    {
                        ["faq_count"] = anzahlFragen.ToString(),
                        ["artikel_name"] = artName,
                        ["short_desc"] = kurzBeschr,
                        ["text_ohne_faq"] = longTextWithoutFaq
                    };

                    // Prompts come from the post_faq_generate template; each falls back to a
                    // built-in German prompt when the builder returns null or empty.
                    string faqSystemPrompt = promptBuilder.BuildCall2SystemPrompt("post_faq_generate");
                    string faqPrompt = promptBuilder.BuildCall2UserPrompt("post_faq_generate", faqValues);
                    if (string.IsNullOrEmpty(faqSystemPrompt))
                        faqSystemPrompt = "Du bist ein SEO-Experte fuer E-Commerce-Produktbeschreibungen. Erstelle FAQ-Sektionen.";
                    if (string.IsNullOrEmpty(faqPrompt))
                        faqPrompt = $"Erstelle FAQ mit {anzahlFragen} Fragen fuer: {artName}\n\nKurzbeschreibung:\n{kurzBeschr}\n\nLangbeschreibung:\n{longTextWithoutFaq}\n\nAUSGABE: Nur HTML mit <!--WCS_FAQ_START--> und <!--WCS_FAQ_END--> Markern.";

                    AppendFaqLog("Sende Anfrage an KI...");

                    // A single standard call with up to two retries; the model and level are
                    // passed as fixed strings.
                    var aiResult = await AiApiService.CallStandard(
                        faqSystemPrompt,
                        faqPrompt,
                        "claude-haiku",
                        "medium",
                        maxRetries: 2);

                    // A failed call yields null, which falls through to the warning branch below.
                    string? faqContent = aiResult.Success ? aiResult.Content?.Trim() : null;

                    // Removes a leading code fence (optionally tagged html) and a trailing fence
                    // when the model wraps its answer in one.
                    if (!string.IsNullOrEmpty(faqContent) && faqContent.Contains("```"))
                    {
                        faqContent = System.Text.RegularExpressions.Regex.Replace(faqContent, @"^```(?:html)?\s*", "");
                        faqContent = System.Text.RegularExpressions.Regex.Replace(faqContent, @"\s*```\s*$", "");
                        faqContent = faqContent.Trim();
                    }

                    if (string.IsNullOrWhiteSpace(faqContent))
                    {
                        AppendFaqLog("KI konnte keine FAQ generieren.");
                        main?.ShowGlobalProgressWarning("Fehler", new[] { "FAQ-Generierung fehlgeschlagen." });
                    }
                    else
                    {
                        AppendFaqLog("FAQ empfangen!");

                        // These marker checks are case-sensitive, unlike the search above, and add
                        // a missing start or end marker so a later run can find and cut the block.
                        if (!faqContent.Contains("<!--WCS_FAQ_START-->"))
                            faqContent = "<!--WCS_FAQ_START-->\n" + faqContent;
                        if (!faqContent.Contains("<!--WCS_FAQ_END-->"))
                            faqContent = faqContent.TrimEnd() + "\n<!--WCS_FAQ_END-->";

                        // The new FAQ is appended after the trimmed text that had the old FAQ
                        // removed.
                        GeneratedLongTextBox.Text = longTextWithoutFaq.TrimEnd() + "\n" + faqContent;

                        // Billing uses the local word count of the whole FAQ block, without the
                        // CalculateBilledWords step the auto workflow uses, and reports only when
                        // the count is above zero.
                        int faqUsedWords = WordCountHelper.CountWords(faqContent);
                        if (faqUsedWords > 0)
                        {
                            main?.licenseTab?.ReportUsedWords(faqUsedWords);
                            main?.UpdateFooterStatus(); // Session-1
                        }
                        AppendFaqLog($"Abrechnung: {faqUsedWords} Woerter");
                        AppendFaqLog("FAQ erfolgreich angehaengt!");
                        main?.ShowGlobalProgressSuccess("FAQ erfolgreich generiert", new[] { $"{anzahlFragen} Fragen erstellt", $"Wörter: {faqUsedWords}" });
                    }
                }
                catch (Exception ex)
                {
                    // Errors here are shown in the overlay but not written to the log.
                    main?.ShowGlobalProgressError("Fehler bei FAQ-Generierung", new[] { ex.Message });
                }
            }
            finally
            {
                // Busy is cleared before UpdateFaqStatus, then the overlay shows its done state
                // for 800 ms before it is hidden.
                _isBusy = false;
                UpdateFaqStatus();
                main?.SetGlobalProgressDone();
                await Task.Delay(800);
                main?.ShowGlobalProgressCustom(false, "", "", Array.Empty<string>());
            }
        }
    }
}
