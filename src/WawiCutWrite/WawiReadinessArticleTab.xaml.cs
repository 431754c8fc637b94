/*
 * Asks a chat API to grade a product's name, title tag, meta description, short and long
 * description against ten criteria, then parses the JSON reply into an AiContentExpertenResult.
 * The prompt comes from PromptBuilder's "quality_10criteria" template, filled from a variables
 * dictionary, or from a built-in German prompt when the builder returns null or empty. The reply
 * is logged, passed through StripCodeFences and deserialized. An empty reply and a parse failure
 * both give a null Result with an empty RawResponse, so callers must test Result for null. The
 * product text is read from the control's dbName, dbTitle, dbMeta, dbShort and dbLong.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCutWrite.Logging;
using BelnoTo.WawiCreatorSuite;
using BelnoTo.WawiCreatorSuite.Manager;




namespace BelnoTo.WawiCutWrite
{
    public partial class WawiReadinessArticleTab : UserControl
    {
        /// <summary>
        /// The tuple pairs the parsed analysis with the text it was parsed from. RawResponse is
        /// non-empty only when deserialization did not throw, and then it holds the reply after
        /// StripCodeFences, not the unmodified reply.
        /// </summary>
        private async Task<(AiContentExpertenResult? Result, string RawResponse)> RunAiExpertenAnalysisAsync()
        {
            // The keys are the placeholder names handed to the template. The values are nullable,
            // so unset fields pass through as null. dbShort goes through StripHtml and dbLong is
            // passed as is, the same as in the fallback prompt, which labels the long description
            // as HTML.
            var variables = new System.Collections.Generic.Dictionary<string, string?>
            {
                ["db_name"] = dbName,
                ["db_title"] = dbTitle,
                ["db_meta"] = dbMeta,
                ["db_short"] = StripHtml(dbShort),
                ["db_long"] = dbLong
            };
            string prompt = PromptBuilder.Instance.BuildCall2UserPrompt("quality_10criteria", variables);
            // Only a null or empty string triggers the fallback. A whitespace-only prompt from the
            // builder would be sent to the API unchanged.
            if (string.IsNullOrEmpty(prompt))
            {
                // In this verbatim interpolated string, a doubled quote yields one quote and a
                // doubled brace yields a literal brace. The model therefore sees a plain JSON
                // skeleton {"kriterien": {...}} with ten keys from experience to redaktionsreife,
                // each holding zitat, kommentar and score. Single braces are interpolation holes
                // that fill the EINGABEDATEN block with the same five fields as the variables
                // dictionary. Those skeleton keys are what the deserialization below has to map
                // onto AiContentExpertenResult.
                prompt = $@"Du bist ein unabhaengiger Qualitaetspruefer fuer E-Commerce-Produkttexte. Du bewertest streng, ehrlich und ohne Wohlwollen. Dein Urteil muss so ausfallen, wie es ein erfahrener Chefredakteur faellen wuerde, der entscheidet: Geht der Text so live oder nicht?

Du bewertest nach ZWEI getrennten Scores mit insgesamt 10 Kriterien.

=== SYSTEM-SCORE (fachlich, strukturell, SEO/GEO, E-E-A-T) ===

A. EXPERIENCE (0-10)
Wird praktische Relevanz sichtbar, ohne erfundene Erfahrung zu behaupten?
Pruefen: Werden Merkmale in reale Nutzung uebersetzt? Wird erklaert, wann ein Merkmal praktisch relevant wird? Gibt es konkrete Anwendungs- oder Einsatzkontexte? Gibt es echte Auswahlhilfe statt blosser Datenwiedergabe?
Abwertung bei: Nur Daten runtererzaehlt, kuenstlich behauptete Praxiserfahrung, allgemein klingende in-der-Praxis-Saetze ohne Grundlage, kein Bezug zum realen Einsatz.
10/10 = praktische Relevanz klar, differenzierend, ohne Halluzination. 5/10 = ein paar Anwendungshinweise, ueberwiegend Katalogstil. 0-3/10 = blosse Datenwiedergabe oder erfundene Erfahrung.

B. EXPERTISE (0-10)
Wirkt der Text fachlich belastbar und versteht die Produktklasse?
Pruefen: Technische oder sachliche Merkmale werden korrekt eingeordnet, Unterschiede innerhalb der Produktklasse werden verstanden, Auswahlachsen werden erkannt, keine Pseudo-Fachwoerter nur fuers Hochglanzgefuehl.
Abwertung bei: Fachsprache ohne Substanz, unpraezise Vergleiche, falsche oder zu freie Ableitungen, technisch klingende aber leere Aussagen.
10/10 = klare Fachlichkeit, trennscharf, praezise, ohne Fuelltechniksprech.

C. AUTHORITATIVENESS (0-10)
Hat der Text Gewicht und Orientierungskraft?
Pruefen: Klare Einordnung, klare Auswahlhilfe, souveraene Struktur, kein Herumlavieren, keine weichgespuelte Haendlerprosa.
Abwertung bei: Klingt wie ein austauschbarer Shoptext, keine klare Position, keine Priorisierung wichtiger Merkmale.
10/10 = wirkt wie ein belastbarer Fachtext mit echter Orientierung.

D. TRUST (0-10)
Ist der Text glaubwuerdig, sauber und nicht halluziniert?
Pruefen: Keine erfundenen Eigenschaften, keine unbelegten Material-/Qualitaets-/Sicherheits-/Praxisaussagen, saubere Trennung zwischen Fakt und Einordnung, Konsistenz zwischen Fliesstext FAQ und Tech-Block, keine falschen Implikationen.
Abwertung bei: robust/hochwertig/professionell ohne Beleg, Schutzart Material Qualitaet oder Praxiserfolg suggeriert, Widersprueche im Text, Zubehoer wird mit Produkteigenschaft vermischt.
10/10 = komplett sauber, diszipliniert, belastbar.

E. SEO (0-10)
Ist der Text suchlogisch stark?
Pruefen: Klare Hauptentitaet, gute H2-Struktur, semantische Breite ohne Keyword-Stuffing, Suchintention getroffen, gute FAQ, gute interne Verlinkung, Meta-Struktur mitgedacht, kein SEO-Meta-Geschwaetz im Fliesstext.
Abwertung bei: Generische Ueberschriften, Suchintention nicht sauber getroffen, Keywords mechanisch, FAQ schwach oder redundant.
10/10 = klare Suchlogik, starkes semantisches Geruest, hohe Auffindbarkeit.

F. GEO/AI-TAUGLICHKEIT (0-10)
Ist der Text fuer AI-Systeme gut extrahierbar und zitierbar?
Pruefen: Direkte Kernaussagen, gute Entitaetserkennung, starke FAQ-Erstsaetze, harter Datenblock, klare Negativabgrenzung, Alternativen mit konkreten Unterschieden, einzelne Saetze lassen sich gut extrahieren.
Abwertung bei: Zu viel Fliesstext ohne extrahierbare Kernaussagen, Datenblock weich formuliert, FAQ zu indirekt, kein klarer Vergleichswert.
10/10 = sehr gut extrahierbar, zitierfaehig, maschinenlesbar stark.

G. ORIGINALITAET / NICHT-COMMODITY (0-10)
Ist der Text mehr als sauber formulierte Standardware?
Pruefen: Echte Auswahlhilfe, spuerbare Differenzierung, nicht nur Herstellerdaten in schoen, nicht austauschbar mit 100 aehnlichen Texten, Merkmale werden intelligent priorisiert.
Abwertung bei: Bloss gut formulierte Standardbeschreibung, allgemeine Formulierungen ohne Trennschaerfe, Linkeinbau ohne echte Auswahlhilfe.
10/10 = klar ueber Commodity-Niveau, differenzierend und substanziell.

=== PUBLISH-SCORE (sprachlich, redaktionell, live-tauglich) ===

H. SPRACHLICHE NATUERLICHKEIT (0-10)
Klingt der Text wirklich natuerlich oder nach Maschinenlogik?
Pruefen: Idiomatische Sprache, keine steifen Konstruktionen, keine auffaelligen Wiederholungen, keine nominalen Ketten, keine Formulierungen die formal korrekt aber unnatuerlich sind.
Red Flags: diese Ausfuehrung in Schleife, Grundausrichtung dieses Modells, ueber die Schnittstelle USB festgelegt, damit ist eingeordnet, schwerfaellige Verknuepfungen.
10/10 = natuerlich, souveraen, direkt, ohne KI-Holpern.

I. LESEFLUSS (0-10)
Liest sich der Text fluessig und ohne Reibungsverluste?
Pruefen: Sinnvolle Satzlaengen, gute Uebergaenge, keine unnuetzen Satzdopplungen, kein Absatz der nur nochmal anders dasselbe sagt.
Abwertung bei: Sperrige Uebergaenge, zu viele gleich gebaute Saetze, gedankliche Spruenge, unnoetige Wiederholungen.

J. REDAKTIONSREIFE / VEROEFFENTLICHUNGSREIFE (0-10)
Wuerde ein erfahrener Shopbetreiber den Text ohne Zoegern live stellen?
Das ist die haerteste Frage. Wenn an mehreren Stellen gilt: das muesste ich noch glaetten, das klingt komisch, das wuerde ich so nicht freischalten – dann ist der Score automatisch nicht hoch genug.
10/10 = ohne sprachliche Nacharbeit live schaltbar. 7/10 = guter Text aber noch sichtbar nachbearbeitungsbeduerftig. unter 6/10 = nicht publish-ready.

=== HARTE RED FLAGS ===
Diese Dinge druecken einen Text sofort runter, egal wie gut der Rest ist:
- Unbelegte Qualitaetsaussagen
- Weich-generische Verkaeuferprosa
- Sprachlich steife Maschinenformulierungen
- Alternativen ohne klaren Unterschied
- FAQ ohne echten Suchnutzen
- Weicher Tech-Block
- Wiederholungen von diese Ausfuehrung, dieses Modell, damit
- Saetze die auch in 100 anderen Artikeln stehen koennten

=== BEWERTUNGSREGELN ===
1. Bewerte JEDEN der 10 Punkte (A-J) einzeln mit Score 0-10
2. Nenne bei Score unter 9 die EXAKTEN Textstellen die den Abzug verursachen - zitiere den Satz
3. Sei STRENG. Nicht wohlwollend. Bewerte wie ein Chefredakteur der ueber Live-Schaltung entscheidet.
4. Wenn du unsicher bist ob ein Satz problematisch ist: er ist es.

=== AUSGABEFORMAT ===
Antworte AUSSCHLIESSLICH mit validem JSON. Kein Markdown, keine Erklaerungen.

DATENTYPEN:
- ""zitat"": String oder null (relevantes Textzitat oder problematische Stelle)
- ""kommentar"": String, maximal 2 Saetze auf Deutsch, KONKRET mit Textbezug
- ""score"": Ganzzahl 0 bis 10

{{
  ""kriterien"": {{
    ""experience"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 7 }},
    ""expertise"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 8 }},
    ""authority"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 6 }},
    ""trust"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 8 }},
    ""seo"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 7 }},
    ""geo_ai"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 7 }},
    ""originalitaet"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 5 }},
    ""natuerlichkeit"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 6 }},
    ""lesefluss"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 7 }},
    ""redaktionsreife"": {{ ""zitat"": ""..."", ""kommentar"": ""..."", ""score"": 7 }}
  }}
}}

<EINGABEDATEN>
Produktname: {dbName}
Title Tag: {dbTitle}
Meta Description: {dbMeta}
Kurzbeschreibung: {StripHtml(dbShort)}
Langbeschreibung (HTML):
{dbLong}
</EINGABEDATEN>";
            }

            // The built prompt is the whole request sent here. Whatever this call returns is the
            // only input to the checks and parsing that follow.
            string rawText = await CallChatGptApi(prompt);
            
            // The response is logged before any check, so empty or malformed replies still appear
            // in the log in their unmodified form.
            Logger.WriteLog($"AI Content Analysis v5 Response: {rawText}");

            if (string.IsNullOrWhiteSpace(rawText))
            {
                // Level 1 is used for both failure paths of this method, here and in the catch
                // block.
                Logger.WriteLog("AI Content Analysis v5: Leere Antwort von API", 1);
                // An empty string is returned rather than rawText. This is the same result as the
                // parse-failure path, so callers cannot tell the two cases apart from the tuple.
                return (null, "");
            }

            // Parsing runs on the output of StripCodeFences, and this processed text is also what
            // the success path returns as RawResponse.
            rawText = StripCodeFences(rawText);

            try
            {
                // With case-insensitive matching, JSON keys bind to properties regardless of
                // letter case. A new options instance is built on every call.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // System.Text.Json throws a JsonException on malformed input and returns null when
                // the text is the JSON literal null. In the null case the tuple carries a null
                // Result together with a non-empty RawResponse. Keys without a matching property
                // are ignored under the default settings.
                var result = JsonSerializer.Deserialize<AiContentExpertenResult>(rawText, options);
                
                return (result, rawText);
            }
            catch (Exception ex)
            {
                // Any exception is caught here, not only JSON errors. The log entry includes the
                // message, the text that failed to parse and the exception object itself.
                Logger.WriteLog($"AI Content Analysis v5 JSON Parse Error: {ex.Message}\nResponse was: {rawText}", 1, "", ex);
                // The failed text is kept only in the log. The caller gets the same (null, "")
                // pair as for an empty reply.
                return (null, "");
            }
        }
    }

}
