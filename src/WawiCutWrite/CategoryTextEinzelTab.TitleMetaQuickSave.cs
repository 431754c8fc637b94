/*
 * Produces SEO texts for a category page and saves the category text with a quick-save button. The
 * two generator methods read the same shared state: the selected AI language, the prompt settings,
 * the current analysis result and the category name. Each generator builds a system prompt and a
 * detailed German task prompt, then sends both to AiApiService. Each one returns the trimmed
 * answer, or an empty string on any failure, so it never throws. The click handler checks the HTML
 * text and the selected category first, then awaits SaveCategoryTextToDatabase and reports the
 * outcome through main.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Logging;
using static BelnoTo.WawiCreatorSuite.Manager.JsonConfigManager;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;

namespace BelnoTo.WawiCutWrite
{
    public partial class CategoryTextEinzelTab : UserControl
    {
        /// <summary>
        /// Builds and sends a prompt for a category meta description. It returns an empty string
        /// both when the service reports failure and when an exception is caught, so callers see ""
        /// as "no description" with no way to tell the two cases apart.
        /// </summary>
        private async Task<string> GenerateMetaDescription()
        {
            try
            {
                // If no item is selected, or the item is not a ComboBoxItem, the cast or member
                // access throws and the catch below returns "". The "Deutsch" fallback applies
                // only when ToString itself yields null.
                string aiLanguage = ((ComboBoxItem)AiLanguageComboBox.SelectedItem).Content.ToString() ?? "Deutsch";
                // promptSettings.Branche is used twice: in the system prompt as expertise and in
                // the task prompt as the shop type the category must be read against.
                var promptSettings = LoadPromptSettingsFromJson();

                // Subkategorie-Namen, Nebenkeywords und Top-Hersteller aus der Analyse extrahieren
                string subcategoryNames = this.currentAnalysisResult?.SubcategoryNames?.Any() == true
                    ? string.Join(", ", this.currentAnalysisResult.SubcategoryNames)
                    : "";
                // A null analysis result or an empty list gives "", which later suppresses the
                // matching prompt line. Otherwise the entries are joined with ", ".
                string nebenKeywords = this.currentAnalysisResult?.NebenKeywords?.Any() == true
                    ? string.Join(", ", this.currentAnalysisResult.NebenKeywords)
                    : "";
                // Only the first three manufacturers are passed, in list order. For example,
                // ["A","B","C","D"] becomes "A, B, C".
                string topHersteller = this.currentAnalysisResult?.TopHersteller?.Any() == true
                    ? string.Join(", ", this.currentAnalysisResult.TopHersteller.Take(3))
                    : "";

                // Fallback: Hersteller aus Artikeln aggregieren wenn KI keine generiert hat
                if (string.IsNullOrEmpty(topHersteller) && this.allCategoryArticles?.Count > 0)
                {
                    // Counts articles per trimmed manufacturer name, skipping blank ones, and
                    // keeps the three most frequent. For example, "A"×4, "B "×2, "B"×1 and "C"×1
                    // give the groups A=4, B=3 and C=1, which becomes "A, B, C". Grouping uses the
                    // default case-sensitive comparison, and ties keep the order in which each
                    // group was first found.
                    var topHerstellerFromArticles = this.allCategoryArticles
                        .Where(a => !string.IsNullOrWhiteSpace(a.Hersteller))
                        .GroupBy(a => a.Hersteller.Trim())
                        .OrderByDescending(g => g.Count())
                        .Take(3)
                        .Select(g => g.Key)
                        .ToList();

                    // If every article has a blank manufacturer, the list is empty and
                    // topHersteller stays "", so the prompt has no manufacturer line.
                    if (topHerstellerFromArticles.Count > 0)
                    {
                        // This result has the same format as the analysis path, so the prompt
                        // cannot tell which source produced the names.
                        topHersteller = string.Join(", ", topHerstellerFromArticles);
                    }
                }

                // System-Prompt aus dem PromptBuilder laden
                string systemPrompt = PromptBuilder.Instance.BuildSystemPrompt(
                    "product_meta");
                // Appended after the built prompt, so industry and language come after whatever
                // the "product_meta" template contains.
                systemPrompt += $"\nBranchenexpertise: {promptSettings.Branche}. Sprache: {aiLanguage}.";
                systemPrompt += "\nWICHTIG: Du erstellst Meta-Descriptions fuer KATEGORIESEITEN, nicht fuer einzelne Produkte. Die Beschreibung soll die gesamte Produktkategorie beschreiben.";

                // Verbatim interpolated string: doubled quotes become literal quotes in the
                // prompt. Each optional section evaluates to an empty string when its data is
                // empty, which leaves a blank line instead of a label with no value. The 140–155
                // character limit is only asked of the model and is not checked after the
                // response.
                string prompt = $@"AUFGABE: Erstelle eine klickstarke Meta Description fuer diese Kategorie-Seite.

KATEGORIE: {this.currentKategorieName}
SHOP-TYP: {promptSettings.Branche}
SPRACHE: {aiLanguage}
{(subcategoryNames.Length > 0 ? $"SUBKATEGORIEN: {subcategoryNames}" : "")}
{(nebenKeywords.Length > 0 ? $"NEBENKEYWORDS (aus Artikelnamen extrahiert): {nebenKeywords}" : "")}
{(topHersteller.Length > 0 ? $"TOP-HERSTELLER IM SORTIMENT: {topHersteller}" : "")}

HARTE REGELN:
1. Exakt 140-155 Zeichen (nicht kuerzer, nicht laenger)
2. Hauptkeyword im ersten Drittel
3. MUSS einen konkreten Grund liefern warum der User HIER klicken soll
4. Endet mit einem klaren, natuerlichen Call-to-Action
5. Interpretiere die Kategorie im Kontext des Shop-Typs ""{promptSettings.Branche}""
6. Die Meta Description MUSS in {aiLanguage} sein!
7. Wenn Top-Hersteller vorhanden: Baue 2-3 der wichtigsten Markennamen ein — sie schaffen Vertrauen und erhoehen die Klickrate
8. KEIN Shop-Name — Google zeigt die Domain bereits ueber dem Snippet an

VERBOTEN:
- Konkrete Produktanzahlen (""146 Modelle"", ""50+ Artikel"") — Sortiment aendert sich
- Generische CTAs: ""Jetzt entdecken"", ""Hier finden Sie"", ""Besuchen Sie uns""
- Imperativ-Kaskaden: ""Vergleichen Sie"", ""Ueberzeugen Sie sich""
- Wiederholung des Title Tags
- Aufzaehlungen ohne Kontext
- Unbelegte Versprechen: ""beste Qualitaet"", ""guenstigste Preise""
- UWG/HWG-widrige Aussagen: Keine unbelegten Nutzenversprechen oder Superlative
- Shop-Name oder Domain-Name

STATTDESSEN:
- Markennamen der Top-Hersteller einbauen (schafft sofort Vertrauen und Klickanreiz)
- Konkrete Technologien, Materialien oder Einsatzbereiche benennen
- Orientierungshilfe: Was unterscheidet diese Kategorie?
- Natuerlicher CTA: ""Jetzt beraten lassen"", ""Passenden [Produkt] finden""

GEO/AI-OPTIMIERUNG (Google AI Overviews + ChatGPT/Perplexity):
- Muss als eigenstaendiger Informationssatz funktionieren (AI Overviews extrahieren Meta Descriptions als Zitatblock)
- Entitaeten und Fakten statt Marketing-Sprache
- Zitierfaehig: Ein AI-System sollte diesen Satz als Antwort verwenden koennen
- Google ueberschreibt 62% aller Meta Descriptions — je praeziser und inhaltsreicher, desto wahrscheinlicher bleibt sie unveraendert

WICHTIG ZU DEN BEISPIELEN:
Die folgenden Beispiele stammen aus verschiedenen Branchen und dienen nur zur Veranschaulichung des MUSTERS und der QUALITAET. Uebernimm NICHT die Begriffe oder Branchen aus den Beispielen. Orientiere dich ausschliesslich an der tatsaechlichen Kategorie, dem Shop-Typ und dem Sortiment des Nutzers. Verwende die branchenspezifische Fachsprache die zum jeweiligen Sortiment passt.

GUTE BEISPIELE:
- ""Industriedrucker von Zebra, Citizen und Honeywell — Thermodirekt und Thermotransfer fuer Lager, Logistik und Produktion. Fachberatung inklusive."" (IT/POS)
- ""Aktenvernichter mit Partikelschnitt fuer DSGVO-konforme Datenvernichtung. Geraete fuer Einzelplatz bis Abteilung, mit Dauerbetrieb-Funktion."" (Buero)
- ""Bosch Professional Akkuschrauber im 12V- und 18V-System. Brushless-Motoren, ProCore-Akkus und L-Boxx-kompatibel. Passenden Schrauber finden."" (Werkzeug)
- ""Winterjacken fuer Damen aus Daune, Stepp und Softshell. Wasserabweisend, atmungsaktiv und in Groessen von XS bis XXL verfuegbar."" (Mode)
- ""Kaltgepresstes Bio-Olivenoel aus griechischen Kleinplantagen. Sortenrein, naturtrueb und mit Erntedatum — direkt vom Erzeuger."" (Feinkost)
- ""Hochbeete aus Cortenstahl und Laerchenholz in verschiedenen Hoehen. Rostoptik mit Patina-Effekt, langlebig und ohne Anstrich."" (Garten)
- ""Gusseisen-Braeter von Le Creuset, Staub und Skeppshult. Fuer Induktion, Gas und Backofen — Schmoren, Braten und Brotbacken."" (Haushalt)
- ""Plattenspieler mit integriertem Phono-Vorverstaerker von Pro-Ject, Dual und Audio-Technica. Riemenantrieb, USB-Ausgang und Staubschutzhaube."" (Elektronik)

SCHLECHTE BEISPIELE:
- ""146 Industriedrucker mit verschiedenen Drucktechnologien. Vergleichen Sie Spezifikationen und finden Sie das passende Modell."" (Zahl veraltet, Datenblatt-Ton)
- ""Grosse Auswahl an Aktenvernichtern. Bestellen Sie jetzt guenstig online. Schnelle Lieferung!"" (generisch, Spam)
- ""Entdecken Sie unsere Akkuschrauber. Top-Qualitaet zum besten Preis. Jetzt zugreifen!"" (leere Versprechen)
- ""Winterjacken fuer Damen kaufen. Viele Modelle verfuegbar. Jetzt stoebern und bestellen."" (kein Inhalt)
- ""Bio-Olivenoel in unserem Shop. Ueberzeugen Sie sich von unserer Qualitaet. Jetzt entdecken!"" (Marketing-Sprech)
- ""Hochbeete online kaufen. Grosse Auswahl, kleine Preise. Besuchen Sie uns jetzt!"" (Spam-Signale)
- ""Braeter in vielen Varianten. Finden Sie den perfekten Braeter fuer Ihre Kueche."" (generisch)
- ""50+ Plattenspieler sofort lieferbar. Entdecken Sie jetzt unser Sortiment!"" (Zahl veraltet, generisch)

OUTPUT: Nur die Meta Description in {aiLanguage}. Keine Erklaerung.";

                // The system prompt and the task prompt go to the standard call with a preferred
                // model name. Whether another model is used when that one is unavailable is
                // decided inside AiApiService.
                var response = await AiApiService.CallStandard(systemPrompt, prompt, preferredModel: "claude-haiku");

                // A failed response returns "" without logging, unlike the exception path below.
                if (!response.Success)
                {
                    return "";
                }

                // Trim removes surrounding whitespace and line breaks. The text is not shortened
                // or validated, so an overlong answer is passed through as is.
                return response.Content.Trim();
            }
            catch (Exception ex)
            {
                // Logs with level 1 and the method and class context, then returns "" so the
                // caller continues normally.
                Logger.WriteLog($"GenerateMetaDescription() Exception: {ex.Message}", 1, exception: ex, technicalContext: $"Methode: GenerateMetaDescription", klasse: $"Klasse: {nameof(CategoryTextEinzelTab)}");
                return "";
            }
        }

        /// <summary>
        /// Generiert einen Title Tag für Kategorie-Seiten (50-60 Zeichen).
        /// KATEGORIE-FOKUS: Der Title beschreibt die gesamte Kategorie, nicht einzelne Produkte!
        /// </summary>
        private async Task<string> GenerateTitleTag()
        {
            // Follows the same steps as GenerateMetaDescription, but uses the "product_title"
            // template and a title-specific task prompt.
            try
            {
                // Has the same selection requirement as the meta description: with no ComboBoxItem
                // selected, this throws into the catch and the result is "".
                string aiLanguage = ((ComboBoxItem)AiLanguageComboBox.SelectedItem).Content.ToString() ?? "Deutsch";
                var promptSettings = LoadPromptSettingsFromJson();

                // Subkategorie-Namen, Nebenkeywords und Top-Hersteller aus der Analyse extrahieren
                string subcategoryNames = this.currentAnalysisResult?.SubcategoryNames?.Any() == true
                    ? string.Join(", ", this.currentAnalysisResult.SubcategoryNames)
                    : "";
                string nebenKeywords = this.currentAnalysisResult?.NebenKeywords?.Any() == true
                    ? string.Join(", ", this.currentAnalysisResult.NebenKeywords)
                    : "";
                // Unlike the meta description, all manufacturers are joined with no limit of
                // three. There is also no fallback from the article list, so with no analysis
                // result the prompt has no manufacturer line.
                string topHersteller = this.currentAnalysisResult?.TopHersteller?.Any() == true
                    ? string.Join(", ", this.currentAnalysisResult.TopHersteller)
                    : "";

                // System-Prompt + dynamische Branchen-Daten
                string systemPrompt = PromptBuilder.Instance.BuildSystemPrompt(
                    "product_title");
                // Adds the industry and language after the template text, which mirrors the
                // meta-description system prompt.
                systemPrompt += $"\nBranchenexpertise: {promptSettings.Branche}. Sprache: {aiLanguage}.";
                systemPrompt += "\nWICHTIG: Du erstellst Title Tags fuer KATEGORIESEITEN, nicht fuer einzelne Produkte. Der Titel soll die gesamte Produktkategorie beschreiben.";

                // The optional section lines work as in the meta prompt. The 50–60 character rule
                // and the requirement to start with the keyword are requests to the model only,
                // and nothing here enforces them.
                string prompt = $@"AUFGABE: Erstelle einen SEO- und AI-optimierten Title Tag fuer diese Kategorie-Seite.

KATEGORIE: {this.currentKategorieName}
SHOP-TYP: {promptSettings.Branche}
SPRACHE: {aiLanguage}
{(subcategoryNames.Length > 0 ? $"SUBKATEGORIEN: {subcategoryNames}" : "")}
{(nebenKeywords.Length > 0 ? $"NEBENKEYWORDS (aus Artikelnamen extrahiert): {nebenKeywords}" : "")}
{(topHersteller.Length > 0 ? $"TOP-HERSTELLER IM SORTIMENT: {topHersteller}" : "")}

HARTE REGELN:
1. Exakt 50-60 Zeichen (nicht kuerzer, nicht laenger)
2. Hauptkeyword (= Kategoriename) steht am ANFANG
3. Nach dem Keyword: konkreter Nutzen, Anwendung oder Differenzierung
4. Struktur: [Keyword]: [Kontext/Nutzen] ODER [Keyword] — [Spezifizierung]
5. Wenn Markenname in der Kategorie enthalten → MUSS im Title vorkommen
6. Interpretiere die Kategorie im Kontext des Shop-Typs ""{promptSettings.Branche}""
7. Der Title Tag MUSS in {aiLanguage} sein!
8. KEIN Shop-Name am Ende — Google zeigt die Domain bereits ueber dem Snippet an

VERBOTEN:
- Generische Fuellwoerter: ""kaufen"", ""bestellen"", ""online"", ""guenstig"", ""Shop""
- Nichtssagende Phrasen: ""Loesungen fuer"", ""Produkte fuer"", ""fuer Betrieb"", ""fuer Unternehmen""
- Superlative ohne Beleg: ""beste"", ""fuehrende"", ""Top""
- Doppelte Keywords oder Keyword-Stuffing
- Shop-Name oder Domain-Name im Title

GEO/AI-OPTIMIERUNG (Google AI Overviews + ChatGPT/Perplexity):
- Title muss als eigenstaendige Aussage funktionieren (zitierfaehig fuer AI Overviews)
- Entitaeten klar benennen (Produktklasse, Technologie, Einsatzbereich)
- Praezise Begriffe statt Oberbegriffe (z.B. ""Thermodrucker"" statt ""Druckloesungen"")
- Google ueberschreibt 76% aller Title Tags — je praeziser und inhaltsreicher dein Title ist, desto wahrscheinlicher bleibt er unveraendert

WICHTIG ZU DEN BEISPIELEN:
Die folgenden Beispiele stammen aus verschiedenen Branchen und dienen nur zur Veranschaulichung des MUSTERS und der QUALITAET. Uebernimm NICHT die Begriffe oder Branchen aus den Beispielen. Orientiere dich ausschliesslich an der tatsaechlichen Kategorie, dem Shop-Typ und dem Sortiment des Nutzers. Verwende die branchenspezifische Fachsprache die zum jeweiligen Sortiment passt.

GUTE BEISPIELE:
- ""Industriedrucker: Thermodirekt & Thermotransfer fuer Logistik"" (IT/POS — konkrete Technologien + Einsatzbereich)
- ""Aktenvernichter Sicherheitsstufe P-4 bis P-7 — DSGVO-konform"" (Buero — konkreter Standard + Nutzen)
- ""Bosch Professional Akkuschrauber — 12V und 18V Systeme"" (Werkzeug — Marke + konkrete Specs)
- ""Damen Winterjacken: Daunen, Stepp & Softshell"" (Mode — Materialien als Differenzierung)
- ""Bio-Olivenoel aus Griechenland — kaltgepresst, sortenrein"" (Feinkost — Herkunft + Qualitaetsmerkmal)
- ""Hochbeete aus Cortenstahl und Laerchenholz"" (Garten — Material als USP)
- ""Gusseisen-Braeter fuer Induktion, Gas & Backofen"" (Haushalt — Kompatibilitaet als Nutzen)
- ""Plattenspieler mit Phono-Vorverstaerker — HiFi & Vinyl"" (Elektronik — Feature + Zielgruppe)

SCHLECHTE BEISPIELE:
- ""Industriedrucker kaufen - Druckloesungen fuer Betrieb"" (generisch, ""kaufen"", nichtssagend)
- ""Aktenvernichter online bestellen — guenstig & schnell"" (Spam-Signale)
- ""Beste Akkuschrauber 2024 - Top 10 Angebote"" (Superlativ, veraltet)
- ""Winterjacken fuer Damen - Jetzt entdecken"" (nichtssagend, kein Inhalt)
- ""Olivenoel kaufen - Grosse Auswahl im Shop"" (generisch, ""kaufen"")
- ""Hochbeete - Produkte fuer Ihren Garten"" (nichtssagend)
- ""Braeter guenstig kaufen | Online Shop"" (Spam, Shop-Name verschwendet Platz)
- ""Plattenspieler - die besten Loesungen fuer Sie"" (leer, Superlativ)

OUTPUT: Nur der Title Tag in {aiLanguage}. Keine Erklaerung.";

                // Uses the same service call and preferred model as the meta description, so both
                // texts come from the same model choice.
                var response = await AiApiService.CallStandard(systemPrompt, prompt, preferredModel: "claude-haiku");

                // Failure gives "" silently. Only exceptions are logged.
                if (!response.Success)
                {
                    return "";
                }

                // Only surrounding whitespace is removed. Quotes or extra text the model might add
                // stay in the result.
                return response.Content.Trim();
            }
            catch (Exception ex)
            {
                // Logged with this method's name as context, then "" is returned so title
                // generation never propagates an exception.
                Logger.WriteLog($"GenerateTitleTag() Exception: {ex.Message}", 1, exception: ex, technicalContext: $"Methode: GenerateTitleTag", klasse: $"Klasse: {nameof(CategoryTextEinzelTab)}");
                return "";
            }
        }

        /// <summary>
        /// An async void event handler: every exception from the awaited save must be caught here,
        /// because nothing can observe it after the method returns. The guards run before the
        /// button is disabled, so their early returns leave it enabled.
        /// </summary>
        private async void QuickSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Text that is empty or only whitespace is rejected before any database work.
            if (string.IsNullOrWhiteSpace(HtmlTextBox.Text))
            {
                main?.ShowGlobalProgressWarning("Kein Text", new[] { "Es gibt keinen Text zum Speichern." });
                return;
            }

            // A category id of 0 is treated as "no category selected" and blocks the save.
            if (currentKKategorie == 0)
            {
                main?.ShowGlobalProgressWarning("Keine Kategorie", new[] { "Keine Kategorie ausgewählt." });
                return;
            }

            try
            {
                // Disabling the button during the await blocks a second click from starting a
                // parallel save of the same text.
                QuickSaveButton.IsEnabled = false;
                // The handler has two failure paths. A false return leads to a warning, and a
                // thrown exception leads to an error message with the exception text.
                bool success = await SaveCategoryTextToDatabase();

                if (success)
                {
                    // The unsaved-changes hint is cleared only after a confirmed save. On failure
                    // it stays visible.
                    ShowUnsavedChangesHint(false);
                    // The success message tells the user that the category must still be opened
                    // and saved in the merchandise management system and that a shop sync must be
                    // run before the change appears in the shop. Because of the null-conditional
                    // call, no message is shown when main is null.
                    main?.ShowGlobalProgressSuccess(
                        "Erfolgreich gespeichert",
                        new[] { $"Kategorie: {currentKategorieName}", "",
                            "⚠️ WICHTIG: Damit die Änderungen im Shop sichtbar werden,",
                            "müssen Sie in JTL-Wawi:",
                            "1. Die Kategorie öffnen und speichern",
                            "2. Einen Shop-Abgleich durchführen" });
                }
                else
                {
                    // Shown when the save method reports false without throwing. No details are
                    // available at this point.
                    main?.ShowGlobalProgressWarning("Speichern fehlgeschlagen", new[] { "Der Text konnte nicht gespeichert werden." });
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with level 1 and also shown to the user with their raw
                // message.
                Logger.WriteLog($"Fehler beim Quick-Speichern: {ex.Message}", 1, exception: ex, technicalContext: $"Methode: QuickSaveButton_Click", klasse: $"Klasse: {nameof(CategoryTextEinzelTab)}");
                main?.ShowGlobalProgressError("Fehler beim Speichern", new[] { ex.Message });
            }
            finally
            {
                // Runs after success, failure or exception alike, so the button is always usable
                // again once a save attempt ends.
                QuickSaveButton.IsEnabled = true;
            }
        }
    }
}
