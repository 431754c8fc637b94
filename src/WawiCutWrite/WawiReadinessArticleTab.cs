/*
 * Runs an AI rewrite of the current article texts in a readiness tab, steered by a stored content
 * analysis. After checks and a confirmation dialog, it turns each criterion scored below 9 into a
 * weakness line. It fills a prompt template with those lines and the four texts (title, meta,
 * short, long), or uses an inline fallback prompt if the template is empty. It sends the prompt
 * and writes the JSON answer into the suggestion boxes. When an article number is set, it stores
 * the analysed texts and the new version in the history, reports the words produced to the license
 * tab, and restores the button and progress overlay in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using BelnoTo.WawiCreatorSuite.Manager;

namespace BelnoTo.WawiCutWrite
{
    public partial class WawiReadinessArticleTab : UserControl
    {
        /// <summary>
        /// Click handler for the improve button; it is async void, so every exception must be
        /// caught here, which the outer try/catch does for everything after the dialog.
        /// </summary>
        private async void RunImprovementButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second click while a run is still awaiting the API; _isBusy is only
            // set once the dialog is confirmed.
            if (_isBusy)
            {
                return;
            }
            // Without a long text there is nothing to rewrite and the word count below would be
            // zero.
            if (string.IsNullOrWhiteSpace(dbLong))
            {
                main?.ShowGlobalProgressWarning("Kein Text", new[] { "Kein Text vorhanden zum Verbessern." });
                return;
            }
            // The weaknesses come only from the stored findings JSON, so a prior analysis is
            // required; an empty string is treated like no analysis.
            if (string.IsNullOrWhiteSpace(lastAiContentFindingsJson))
            {
                main?.ShowGlobalProgressWarning("Keine Analyse", new[] { "Bitte zuerst eine Analyse durchführen (Spalte 3)." });
                return;
            }

            // The output is estimated at the same size as the input, so both dialog rows carry the
            // same count; a 400-word long text shows 400 in and about 400 out.
            int inputWordsForConfirm = WordCountHelper.CountWords(dbLong);
            var breakdownItems = new System.Collections.Generic.List<PreGenDialogItem>
            {
                new PreGenDialogItem { Label = "Text-Input fuer die KI", Value = $"{inputWordsForConfirm} Woerter (gesamter Langtext)", WordsForSum = inputWordsForConfirm },
                new PreGenDialogItem { Label = "Output (ueberarbeiteter Text)", Value = $"ca. {inputWordsForConfirm} Woerter", WordsForSum = inputWordsForConfirm }
            };

            // Show returning false means the user cancelled; the handler then leaves without
            // touching _isBusy or the UI state.
            if (!PreGenerationDialog.Show(new PreGenDialogConfig
            {
                WindowTitle = "Text verbessern",
                Headline = "KI verbessert Produkttext",
                Intro = @"Der aktuelle Langtext wird zusammen mit den Schwaechen der 10-Kriterien-Analyse an die KI gesendet. Die KI schreibt die kritischen Stellen um und gibt den ueberarbeiteten Text zurueck.

Ablauf:
  1. Text + Schwaechen aus Analyse werden an die KI geschickt.
  2. KI ueberarbeitet gezielt die kritischen Stellen.
  3. Neue Version wird in die Historie gespeichert.",
                Breakdown = breakdownItems,
                Footer = @"Dauer: etwa 30-60 Sekunden (je nach Textlaenge).
Waehrend dieser Zeit kann keine andere Aktion ausgefuehrt werden.",
                ConfirmButtonText = "Text verbessern",
                RememberKey = "readiness_article_improve"
            }, System.Windows.Window.GetWindow(this)))
            {
                return;
            }

            // From here on, the finally block always resets the busy flag, button and overlay,
            // whether the run succeeds, fails or throws.
            try
            {
                _isBusy = true;
                RunImprovementButton.IsEnabled = false;
                RunImprovementButtonText.Text = "⏳ Verbessere Text...";
                main?.ShowGlobalProgressCustom(true,
                    "Text wird verbessert",
                    "Bitte warten – die KI ueberarbeitet den Text basierend auf der Analyse.",
                    new[] { "Textverbesserung" });
                // The overlay was opened with a single step, "Textverbesserung", and this marks it
                // as the active one.
                main?.SetGlobalProgressStep(1);

                var weaknessPerCriterion = new List<string>();
                // Any parse error in the findings JSON is swallowed and leaves the list empty, so
                // the prompt then uses the generic fallback weakness text.
                try
                {
                    // Case-insensitive matching lets the lower-case result properties bind
                    // regardless of the casing in the stored JSON.
                    var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var parsed = JsonSerializer.Deserialize<AiContentExpertenResult>(lastAiContentFindingsJson, jsonOpts);
                    if (parsed?.kriterien != null)
                    {
                        // The ten criteria are walked in a fixed order with display labels, so the
                        // weakness lines always appear in this order in the prompt.
                        foreach (var (name, crit) in new[]
                        {
                            ("Experience", parsed.kriterien.experience),
                            ("Expertise", parsed.kriterien.expertise),
                            ("Authority", parsed.kriterien.authority),
                            ("Trust", parsed.kriterien.trust),
                            ("SEO", parsed.kriterien.seo),
                            ("GEO/AI", parsed.kriterien.geo_ai),
                            ("Originalität", parsed.kriterien.originalitaet),
                            ("Natürlichkeit", parsed.kriterien.natuerlichkeit),
                            ("Lesefluss", parsed.kriterien.lesefluss),
                            ("Redaktionsreife", parsed.kriterien.redaktionsreife)
                        })
                        {
                            // A missing criterion or a missing score is skipped rather than
                            // counted as weak.
                            if (crit is null) continue;
                            if (!crit.score.HasValue) continue;
                            int score = crit.score.Value;
                            // Only scores below 9 that come with a comment count as weaknesses; 9
                            // and 10 are treated as already good, and a low score without a
                            // comment adds nothing.
                            if (score < 9 && !string.IsNullOrWhiteSpace(crit.kommentar))
                            {
                                // Example: Trust with score 6, comment "Materialangabe unbelegt"
                                // and quote "aus Edelstahl" gives the line - Trust: Materialangabe
                                // unbelegt (Stelle: "aus Edelstahl"); without a quote the bracket
                                // part is omitted.
                                weaknessPerCriterion.Add($"- {name}: {crit.kommentar}{(!string.IsNullOrWhiteSpace(crit.zitat) ? $" (Stelle: \"{crit.zitat}\")" : "")}");
                            }
                        }
                    }
                }
                catch { }

                string weaknessText = weaknessPerCriterion.Count > 0
                    ? string.Join("\n", weaknessPerCriterion)
                    : "Allgemeine Verbesserung der sprachlichen Qualitaet.";

                var promptBuilder = PromptBuilder.Instance;
                // These keys are the placeholders the "quality_improvement" template receives; the
                // short text has its HTML stripped, while the long text is passed as HTML.
                var qiValues = new Dictionary<string, string>
                {
                    { "weakness_text", weaknessText },
                    { "db_title", dbTitle },
                    { "db_meta", dbMeta },
                    { "db_short", StripHtml(dbShort) },
                    { "db_long", dbLong }
                };
                var prompt = promptBuilder.BuildCall2UserPrompt("quality_improvement", qiValues);
                // A null or empty template result falls back to the inline prompt, which embeds
                // the same five values directly.
                if (string.IsNullOrEmpty(prompt))
                {
                    // Verbatim interpolated string: the doubled braces at the end become literal
                    // braces, so the model sees a JSON example with title, meta, short and long
                    // keys.
                    prompt = @$"Du bist ein erfahrener Chefredakteur fuer E-Commerce-Produkttexte. Du ueberarbeitest Produkttexte so, dass sie ohne Nacharbeit live geschaltet werden koennen.

=== DEIN ZIEL ===
Ueberarbeite den Text so, dass er bei einer strengen 10-Kriterien-Analyse auf 9-10/10 kommt.
Das bedeutet: Der Text muss wie von einem erfahrenen Fachredakteur klingen, nicht wie von einer KI.

=== DIE 10 BEWERTUNGSKRITERIEN (wogegen du optimierst) ===

SYSTEM-SCORE (fachlich):
A. EXPERIENCE: Werden Merkmale in reale Nutzung uebersetzt? Konkrete Anwendungs- und Einsatzkontexte statt blosser Datenwiedergabe.
B. EXPERTISE: Fachlich belastbar? Technische Merkmale korrekt eingeordnet, Unterschiede innerhalb der Produktklasse verstanden, keine Pseudo-Fachwoerter.
C. AUTHORITY: Hat der Text Gewicht? Klare Einordnung, klare Auswahlhilfe, souveraene Struktur, kein Herumlavieren.
D. TRUST: Keine erfundenen Eigenschaften, keine unbelegten Material-/Qualitaets-/Sicherheitsaussagen. Konsistenz zwischen Fliesstext, FAQ und Tech-Block.
E. SEO: Klare Hauptentitaet, gute H2-Struktur, semantische Breite, Suchintention getroffen, starke FAQ, kein SEO-Geschwaetz im Fliesstext.
F. GEO/AI: Direkte Kernaussagen, gute Entitaetserkennung, starke FAQ-Erstsaetze, harter Datenblock, klare Negativabgrenzung, einzelne Saetze gut extrahierbar.
G. ORIGINALITAET: Echte Auswahlhilfe, spuerbare Differenzierung, nicht nur Herstellerdaten in schoen, Merkmale intelligent priorisiert.

PUBLISH-SCORE (sprachlich):
H. NATUERLICHKEIT: Idiomatische Sprache, keine steifen Konstruktionen, keine nominalen Ketten, keine Formulierungen die formal korrekt aber unnatuerlich sind.
I. LESEFLUSS: Variierende Satzlaengen, gute Uebergaenge, keine Satzdopplungen, kein Absatz der nur nochmal anders dasselbe sagt.
J. REDAKTIONSREIFE: 10/10 = ohne sprachliche Nacharbeit live schaltbar. Kein Satz bei dem man denkt: das klingt komisch.

=== ANTI-PATTERNS (sofort eliminieren) ===
- Nominale Ketten und schwerfaellige Verknuepfungen (diese Ausfuehrung, Grundausrichtung dieses Modells, ueber die Schnittstelle USB festgelegt)
- Generische Verkaeuferprosa: robust, hochwertig, professionell ohne Beleg
- Imperativ-Kaskaden (Pruefen Sie, Klaeren Sie, Beachten Sie) - maximal 1 pro Abschnitt
- Generische H2 wie Vielseitige Einsatzmoeglichkeiten oder Qualitaet die ueberzeugt
- Saetze die auch in 100 anderen Produkttexten stehen koennten (Commodity-Sprache)
- Englische Woerter in deutschen Texten
- Erfundene Fachbegriffe oder Pseudo-Techniksprech
- Wiederholungen von diese Ausfuehrung, dieses Modell, damit
- FAQ ohne echten Suchnutzen oder mit zu indirekten Antworten
- Weicher Tech-Block mit vagen statt harten Daten

=== WAS 10/10 KONKRET BEDEUTET ===
- Jeder Satz hat harten Informationswert: Fakt, Einordnung oder Auswahlhilfe
- Merkmale werden in reale Nutzung uebersetzt, nicht nur aufgelistet
- FAQ-Erstsaetze beantworten die Frage direkt und konkret
- Tech-Block enthaelt harte Daten, keine weichen Umschreibungen
- Text liest sich fluessig, natuerlich, souveraen — wie ein Fachmagazin-Artikel
- Keine einzige Stelle bei der ein Redakteur sagen wuerde: das muss ich noch glaetten

=== UEBERARBEITUNGSREGELN ===
- Fokussiere auf die identifizierten Schwaechen, aber pruefe den GESAMTEN Text auf Anti-Patterns
- Behalte die Grundstruktur bei (H2-Ueberschriften, FAQ, Tech-Block)
- ALLE bestehenden internen Links (<a href=...>...</a>) MUESSEN vollstaendig erhalten bleiben. Keine Links entfernen, keine URLs aendern, keine Ankertexte aendern.
- Erfinde KEINE neuen Fakten, Spezifikationen oder Zertifizierungen
- Wenn Saetze keinen Informationswert haben: umschreiben oder streichen
- Wenn ein Absatz nur wiederholt was schon gesagt wurde: komplett neu formulieren mit neuem Inhalt
- Nicht-thematische Inhalte (Chat-Nachrichten, Meta-Kommentare): sofort entfernen
- Abgeschnittene Woerter oder Zeilenumbrueche mitten in Woertern: korrigieren

=== IDENTIFIZIERTE SCHWAECHEN AUS DER ANALYSE ===
{weaknessText}

=== AKTUELLER TITLE TAG ===
{dbTitle}

=== AKTUELLE META DESCRIPTION ===
{dbMeta}

=== AKTUELLE KURZBESCHREIBUNG ===
{StripHtml(dbShort)}

=== AKTUELLE LANGBESCHREIBUNG (HTML) ===
{dbLong}

=== AUSGABE ===
Gib die verbesserten Texte als JSON zurueck:
{{
  ""title"": ""Verbesserter Title Tag"",
  ""meta"": ""Verbesserte Meta Description"",
  ""short"": ""Verbesserte Kurzbeschreibung"",
  ""long"": ""Verbesserte Langbeschreibung (HTML)""
}}";
                }

                // A null or blank reply is treated as failure below.
                var apiResult = await CallChatGptApi(prompt);

                if (!string.IsNullOrWhiteSpace(apiResult))
                {
                    // Code fences are removed first so that a reply wrapped in a fenced JSON block
                    // can still be parsed.
                    apiResult = StripCodeFences(apiResult);
                    try
                    {
                        // A key missing from the reply, or one with a null value, sets its box to
                        // an empty string rather than keeping the old text.
                        var root = JsonDocument.Parse(apiResult).RootElement;
                        SuggestedTitleTextBox.Text = root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                        SuggestedMetaTextBox.Text = root.TryGetProperty("meta", out var m) ? m.GetString() ?? "" : "";
                        SuggestedShortTextBox.Text = root.TryGetProperty("short", out var s) ? s.GetString() ?? "" : "";
                        SuggestedLongTextBox.Text = root.TryGetProperty("long", out var l) ? l.GetString() ?? "" : "";
                    }
                    catch
                    {
                        // If the reply is not valid JSON, the whole raw reply goes into the long
                        // box and the other three boxes are left as they were.
                        SuggestedLongTextBox.Text = apiResult;
                    }

                    // History entries are keyed by article number, language, platform and shop, so
                    // nothing is saved when no article number is set.
                    if (!string.IsNullOrWhiteSpace(currentArtikelnummer))
                    {
                        if (!string.IsNullOrWhiteSpace(lastAiContentFindingsJson))
                        {
                            // This stores the texts that were analysed, together with the findings
                            // and total score, before the new version is added.
                            OriginalTextBackupManager.SaveAnalysisToVersion(
                                currentArtikelnummer, currentKSprache, currentKPlattform, currentKShop,
                                dbShort, dbLong,
                                dbTitle, dbMeta,
                                lastAiContentFindingsJson, lastAiContentGesamtScore);
                        }

                        // The boxes and analysis fields are captured here and written back after
                        // the dropdown refresh, so they show exactly the new suggestion and its
                        // analysis once the refresh is done.
                        var suggestedTitle = SuggestedTitleTextBox.Text ?? "";
                        var suggestedMeta = SuggestedMetaTextBox.Text ?? "";
                        var suggestedShort = SuggestedShortTextBox.Text ?? "";
                        var suggestedLong = SuggestedLongTextBox.Text ?? "";
                        var analysedJson = lastAiContentFindingsJson;
                        var analysedScore = lastAiContentGesamtScore;
                        // Saves the AI suggestion as its own version; the dropdown is rebuilt
                        // afterwards so the new entry can be picked.
                        OriginalTextBackupManager.SaveKiVersion(
                            currentArtikelnummer, currentKSprache, currentKPlattform, currentKShop,
                            suggestedShort, suggestedLong,
                            suggestedTitle, suggestedMeta);
                        PopulateReadinessArticleVersionDropdown();

                        SuggestedTitleTextBox.Text = suggestedTitle;
                        SuggestedMetaTextBox.Text = suggestedMeta;
                        SuggestedShortTextBox.Text = suggestedShort;
                        SuggestedLongTextBox.Text = suggestedLong;
                        lastAiContentFindingsJson = analysedJson;
                        lastAiContentGesamtScore = analysedScore;
                    }
                }
                else
                {
                    // The previous suggestion boxes are not cleared on failure.
                    main?.ShowGlobalProgressWarning("Fehler", new[] { "Verbesserung fehlgeschlagen. Bitte erneut versuchen." });
                }
                // === COUNT TOTAL WORDS USED IN THIS SESSION ===
                // A failed call produced nothing; the boxes still hold the previous run's text.
                int totalWordsThisSession = string.IsNullOrWhiteSpace(apiResult) ? 0 : CountWords(SuggestedTitleTextBox.Text)
                                          + CountWords(SuggestedMetaTextBox.Text)
                                          + CountWords(SuggestedShortTextBox.Text)
                                          + CountWords(SuggestedLongTextBox.Text);

                // Usage is counted on the output boxes only. For example, 8 title words, 22 meta,
                // 35 short and 480 long report 545 words; a failed call reports nothing.
                if (totalWordsThisSession > 0)
                {
                    // Usage is reported only when a license tab exists, and the footer is
                    // refreshed right after so it shows the new total.
                    if (main?.licenseTab != null)
                    {
                        int wordsForLicense = totalWordsThisSession;
                        main.licenseTab.ReportUsedWords(wordsForLicense);
                        main.UpdateFooterStatus();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the boxes keep whatever they held when the
                // error occurred.
                main?.ShowGlobalProgressError("Fehler bei Textverbesserung", new[] { ex.Message });
            }
            finally
            {
                // The reset runs before the delay, so the button is usable again while the overlay
                // still shows the finished state.
                _isBusy = false;
                RunImprovementButton.IsEnabled = true;
                RunImprovementButtonText.Text = "✨ Text verbessern";
                main?.SetGlobalProgressDone();
                // Keeps the completed progress visible for 800 ms before the overlay is hidden
                // with empty texts.
                await Task.Delay(800);
                main?.ShowGlobalProgressCustom(false, "", "");
            }
        }
    }
}
