/*
 * Runs the internal-linking step for the current article's long text, from one button click
 * handler. It picks the source text and collects link candidates, either from the manual selection
 * or from an automatic search run off the UI thread. `LinkingService` then inserts the links and
 * validates them, with one repair attempt if validation fails. The result is written back to the
 * generated text box, and link usage and consumed words are recorded. The shared `_isBusy` flag
 * blocks overlapping runs and decides whether the progress overlay may be hidden afterwards.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace BelnoTo.WawiCutWrite
{
    public partial class ProductTextEinzelTab : UserControl
    {
        /// <summary>
        /// Being `async void`, this handler has no caller to receive exceptions, so all failures
        /// inside the try block end up in the error overlay.
        /// </summary>
        private async void GenerateProductLinksButton_Click(object? sender, RoutedEventArgs e)
        {
            // Returns silently, with no overlay or log, while a run is active or when no article
            // is loaded.
            if (_isBusy || currentKArtikel == 0) return;

            // Prefers the already generated long text, so links are added on top of earlier
            // output; the current HTML text is used only when that box is blank.
            var sourceText = !string.IsNullOrWhiteSpace(GeneratedLongTextBox.Text)
                ? GeneratedLongTextBox.Text : CurrentLongHtmlTextBox.Text;
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                main?.ShowGlobalProgressWarning("Kein Text", new[] { "Kein Langtext vorhanden." });
                return;
            }

            // Set before the try block so the finally block resets it on every exit path,
            // including the early returns for an empty manual selection or no candidates.
            _isBusy = true;
            GenerateProductLinksButton.IsEnabled = false;
            LinkLogExpander.Visibility = Visibility.Visible;
            LinkLogExpander.IsExpanded = true;

            ClearLinkLog();
            AppendLinkLog("Starte interne Verlinkung...");
            main?.ShowGlobalProgressCustom(true, "Interne Verlinkung",
                "Bitte warten – die KI fuegt interne Links ein.",
                new[] { "1. Kandidaten", "2. Links einbauen", "3. Validierung" });
            main?.SetGlobalProgressStep(1);
            main?.SetGlobalProgressLabel("Suche passende Artikel");

            try
            {
                int linkCount = GetSelectedLinkCount();
                bool replaceExisting = ReplaceExistingLinksCheckBox.IsChecked == true;
                List<LinkCandidate> candidates;

                if (ManualLinkModeRadio?.IsChecked == true)
                {
                    candidates = ConvertManualSelectionToLinkCandidates();
                    if (candidates.Count == 0)
                    { main?.ShowGlobalProgressWarning("Keine Auswahl", new[] { "Bitte mindestens einen Artikel auswaehlen." }); return; }
                }
                else
                {
                    // The automatic search runs on the thread pool so the UI stays responsive
                    // while candidates are scored.
                    candidates = await Task.Run(() => FindLinkCandidates(currentKArtikel, 10));
                }

                if (candidates.Count == 0)
                {
                    AppendLinkLog("Keine passenden Artikel gefunden.");
                    main?.ShowGlobalProgressInfo("Keine Kandidaten", new[] { "Keine passenden Artikel fuer Verlinkung gefunden." });
                    return;
                }

                AppendLinkLog($"{candidates.Count} Kandidaten gefunden:");
                // Only the first five candidates are logged, but all of them are sent to the
                // linking service.
                foreach (var c in candidates.Take(5))
                    AppendLinkLog($"   {c.Name} (Score: {c.Score:F1})");

                main?.SetGlobalProgressStep(2);
                main?.SetGlobalProgressLabel($"KI verlinkt {linkCount} Artikel");
                AppendLinkLog($"Sende an KI ({linkCount} Links)...");

                string? result = await LinkingService.GenerateLinksForExistingText(
                    sourceText, candidates, linkCount, replaceExisting);

                if (!string.IsNullOrEmpty(result))
                {
                    main?.SetGlobalProgressStep(3);
                    main?.SetGlobalProgressLabel("Links werden validiert");
                    // The error text from validation is passed on to the repair call as its
                    // reason.
                    var (valid, error) = LinkingService.ValidateGeneratedLinks(result, candidates, linkCount);
                    if (!valid)
                    {
                        main?.SetGlobalProgressLabel("Repariere Links");
                        var repaired = await LinkingService.RepairLinkedText(result, candidates, linkCount, error);
                        // If the repair returns nothing, the unvalidated result is still written
                        // to the text box.
                        if (!string.IsNullOrEmpty(repaired)) result = repaired;
                    }
                    GeneratedLongTextBox.Text = result;
                    // Usage is counted only for candidates whose exact `href="<ShopUrl>"`
                    // attribute appears in the result, so a URL written in any other form is not
                    // counted.
                    LinkingService.IncrementLinkUsageBatch(candidates.Where(c => result.Contains("href=\"" + c.ShopUrl + "\"")).Select(c => c.KArtikel).ToList(), currentKSprache, currentKPlattform, currentKShop);
                    // Sums the words of all candidates, linked or not, and divides by three with
                    // integer division: two candidates with 30 + 60 words each give 180 / 3 = 60.
                    // A total below 3 yields 0, and nothing is reported.
                    int builtWords = candidates.Sum(c => WordCountHelper.CountWords(c.KurzBeschreibung ?? "") + WordCountHelper.CountWords(c.LangBeschreibung ?? "")) / 3;
                    if (builtWords > 0) { main?.licenseTab?.ReportUsedWords(builtWords); main?.UpdateFooterStatus(); }
                    AppendLinkLog("Verlinkung erfolgreich!");
                    main?.ShowGlobalProgressSuccess("Interne Verlinkung erfolgreich",
                        new[] { $"{candidates.Count} Kandidaten verarbeitet", $"{linkCount} Links eingefügt" });
                }
                else
                {
                    main?.ShowGlobalProgressWarning("Fehler", new[] { "Verlinkung fehlgeschlagen." });
                }
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler", new[] { ex.Message });
            }
            finally
            {
                _isBusy = false;
                // The button is re-enabled only while internal linking is switched on, not simply
                // restored to enabled.
                GenerateProductLinksButton.IsEnabled = InternalLinkingCheckBox.IsChecked == true;
                main?.SetGlobalProgressDone();
                // Leaves the finished progress state visible for 800 ms before the overlay is
                // hidden, unless a new run has started meanwhile.
                await Task.Delay(800);
                if (!_isBusy) main?.ShowGlobalProgressCustom(false, "", "");
            }
        }
    }
}
