/*
 * Turns a named prompt profile plus variables into generated text through one HTTP proxy. Generate
 * fills defaults into the caller's dictionary in place, gets the profile's model from WcsSettings
 * and both prompts from PromptBuilder, calls CallStandard, then cleans the reply to plain text for
 * title and meta or to HTML otherwise. CallStandard posts through SendRequest, whose body
 * ExtractContent reads in either of two response shapes. Failures in that chain return as an
 * AiResult with Success false rather than as exceptions, and the UsedSonnet flag that Generate
 * sets drives CalculateBilledWords.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    /// <summary>
    /// Zentrale Service-Klasse für alle KI-API-Aufrufe über den Proxy.
    /// </summary>
    public class AiApiService
    {
        /// <summary>
        /// Read once when the class is first used; setting the environment variable later in the
        /// process has no effect.
        /// </summary>
        public static readonly string ProxyUrl = Environment.GetEnvironmentVariable("WCS_PROXY_URL") ?? "https://www.creator-proxy.example/api/claude-proxy-wcw.php";

        // Model-Konstanten
        public const string ModelStandard = "claude-haiku";   // Standard: 1 Wort = 1 Credit
        public const string ModelProfessional = "claude-sonnet";  // Professional: 1 Wort = 3 Credits
        public const int ProfiWortFaktor = 3;      // Credit-Multiplikator bei Professional

        /// <summary>
        /// On failure Success is false, Content stays empty and Error holds the exception message;
        /// only Generate sets UsedSonnet.
        /// </summary>
        public class AiResult
        {
            public bool Success { get; set; }
            public string Content { get; set; } = "";
            public string Error { get; set; } = "";
            public bool UsedSonnet { get; set; }
        }

        /// <summary>
        /// Berechnet die abzurechnenden Wörter basierend auf dem verwendeten Modell.
        /// Professional = Wortanzahl × 3, Standard = Wortanzahl × 1
        /// </summary>
        public static int CalculateBilledWords(int actualWords, AiResult result)
        {
            // A null result or any model other than the professional one bills the words as
            // counted; e.g. 200 words from a professional result bill 200 × 3 = 600.
            if (result != null && result.UsedSonnet)
                return actualWords * ProfiWortFaktor;

            return actualWords;
        }

        /// <summary>
        /// Text-Generierung mit KI-Provider-System
        /// Verwendet Call 2 Profil-Prompt + Modell-Routing aus WcsSettings.
        /// </summary>
        public static async Task<AiResult> Generate(
            string profileName,
            Dictionary<string, string> variables,
            IProgress<string> progress = null,
            CancellationToken ct = default)
        {
            // Workaround: product_short_fliesstext verwendet {wortanzahl} statt {short_desc_length}
            if (profileName == "product_short_fliesstext" && variables.ContainsKey("short_desc_length"))
            {
                // The caller's dictionary is changed in place, and an existing wortanzahl value is
                // overwritten.
                variables["wortanzahl"] = variables["short_desc_length"];
            }

            // Prüfe ob es eine einfache Ergebnisausgabe ist (product_title, product_meta)
            bool isPlainText = profileName == "product_title" || profileName == "product_meta";

            // Modell aus Einstellungen (pro Profil konfigurierbar)
            var selectedModel = WcsSettings.Instance.GetModelForProfile(profileName);
            // Exact string comparison: only the professional model constant counts as Sonnet,
            // which later drives billing through UsedSonnet.
            bool isSonnet = (selectedModel == ModelProfessional);
            // Five minutes only for the long product text on the professional model, else three;
            // CallStandard and SendRequest derive both the proxy and the client timeouts from it.
            int timeoutMinutes = isSonnet && profileName == "product_long" ? 5 : 3;

            // PromptBuilder
            var builder = PromptBuilder.Instance;

            // Stellt sicher, dass redaktionsplan immer gesetzt ist.
            if (!variables.ContainsKey("redaktionsplan") ||
                string.IsNullOrWhiteSpace(variables.GetValueOrDefault("redaktionsplan")))
            {
                // Covers a missing key and a blank value alike, and is also written back into the
                // caller's dictionary.
                variables["redaktionsplan"] = "(kein Redaktionsplan - schreibe direkt basierend auf dem angegebenen Thema)";
            }

            // System-Prompt (Rolle & Keywords)
            string systemPrompt = builder.BuildCall2SystemPrompt(profileName);

            // User-Prompt (Aufgabe)
            string userPrompt = builder.BuildCall2UserPrompt(profileName, variables);

            progress?.Report("Generiere Text...");
            // No maxRetries is passed, so this is one attempt; failures come back as a result
            // object, so result is never null here.
            var result = await CallStandard(systemPrompt, userPrompt, selectedModel, "medium", timeoutMinutes, ct);
            // Set on failed results too, so billing with CalculateBilledWords sees the model that
            // was requested.
            result.UsedSonnet = isSonnet;

            if (result.Success)
            {
                // Bereinige die Ausgabe für reine Text-Felder
                if (isPlainText)
                {
                    // Title and meta take the plain-text branch, which strips tags and Markdown;
                    // every other profile keeps or gains HTML markup.
                    result.Content = CleanOutput(result.Content, true);
                }
                else
                {
                    // Für HTML-Felder: Entferne nur unerwünschte Elemente
                    result.Content = CleanOutput(result.Content, false);
                }
            }

            return result;
        }

        /// <summary>
        /// Standard AI-Aufruf über den Proxy
        /// </summary>
        public static async Task<AiResult> CallStandard(
            string systemPrompt,
            string userPrompt,
            string preferredModel = ModelStandard,
            string reasoningEffort = "medium",
            int timeoutMinutes = 2,
            CancellationToken ct = default,
            int maxRetries = 0)
        {
            // Every exception, including cancellation and timeout, becomes a failed AiResult, so
            // callers check Success instead of catching. A failure is tried again maxRetries times.
            for (int attempt = 0; ; attempt++)
            try
            {
                // Anonymous objects serialize with lowercase role and content properties;
                // wcs_timeout is in seconds, e.g. 3 minutes are sent as 180.
                var requestBody = new Dictionary<string, object>
                {
                    ["model"] = preferredModel,
                    ["messages"] = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = userPrompt }
                    },
                    ["reasoning_effort"] = reasoningEffort,
                    ["wcs_timeout"] = timeoutMinutes * 60
                };

                // SendRequest throws on a non-success status, unparsable JSON or an unknown
                // response shape; these, timeouts and cancellation all end in the catch clauses
                // below.
                var content = await SendRequest(requestBody, timeoutMinutes, ct);

                return new AiResult
                {
                    Success = true,
                    Content = content?.Trim() ?? ""
                };
            }
            catch (Exception) when (attempt < maxRetries && !ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Reached once retries are used up or cancellation was requested. With maxRetries
                // 2, failures on attempts 0 and 1 are swallowed and the loop repeats at once; a
                // failure on attempt 2 returns here with its message.
                return new AiResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Entferne unerwünschte Code-Block-Markierung und Meta-Text aus KI-Ausgabe
        /// </summary>
        private static string CleanOutput(string content, bool plainTextOnly = false)
        {
            // Null and empty input come back unchanged, so null stays null.
            if (string.IsNullOrEmpty(content))
                return content;

            var cleaned = content.Trim();

            // Bei Titel/Meta: Entferne ALLE HTML-Tags und Markdown
            if (plainTextOnly)
            {
                // Entferne Code-Blöcke
                if (cleaned.StartsWith("```"))
                    cleaned = cleaned.Substring(cleaned.IndexOf('\n') + 1);
                // The opening fence line is dropped by cutting after the first newline; without a
                // newline IndexOf yields -1 and Substring(0) keeps the text. A closing fence is
                // cut at its last occurrence.
                if (cleaned.EndsWith("```"))
                    cleaned = cleaned.Substring(0, cleaned.LastIndexOf("```")).TrimEnd();

                // Entferne Markdown
                cleaned = Regex.Replace(cleaned, @"^#{1,3}\s*", "", RegexOptions.Multiline);
                // Non-greedy, so "**a** and **b**" becomes "a and b" rather than one span across
                // both.
                cleaned = Regex.Replace(cleaned, @"\*\*(.+?)\*\*", "$1");
                cleaned = Regex.Replace(cleaned, @"<[^>]+>", "");

                // Entferne Zusatzinfos wie "---\n**Begründung:**"
                var separatorIndex = cleaned.IndexOf("\n---");
                // Everything from the first line that starts with --- onward is cut off, together
                // with the newline before it.
                if (separatorIndex > 0)
                    cleaned = cleaned.Substring(0, separatorIndex);

                var begruendungIndex = cleaned.IndexOf("Begründung");
                // Cut only when the word starts after index 20, so short text mentioning it early
                // survives; e.g. in "Guter Titel hier ok." followed by a newline the word starts
                // at index 21 and is cut there. The next check repeats this for the ASCII
                // spelling.
                if (begruendungIndex > 20)
                    cleaned = cleaned.Substring(0, begruendungIndex);
                begruendungIndex = cleaned.IndexOf("Begruendung");
                if (begruendungIndex > 20)
                    cleaned = cleaned.Substring(0, begruendungIndex);

                return cleaned.Trim();
            }

            // Entferne Code-Block-Markierung am Anfang (inkl. <p>```html wenn WebView es escaped hat)
            cleaned = Regex.Replace(cleaned, @"^\s*<p>\s*```\s*html?\s*</p>\s*", "", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\s*<p>\s*```\s*</p>\s*$", "", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\s*```\s*$", "");

            // Both branches drop the whole first line; ```html is matched case-insensitively and
            // other fences fall to the plain ``` case. A fence with no following newline stays,
            // since IndexOf gives -1.
            if (cleaned.StartsWith("```html", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned.Substring(cleaned.IndexOf('\n') + 1);
            else if (cleaned.StartsWith("```"))
                cleaned = cleaned.Substring(cleaned.IndexOf('\n') + 1);

            // Entferne schließende Code-Block-Markierung
            if (cleaned.EndsWith("```"))
                cleaned = cleaned.Substring(0, cleaned.LastIndexOf("```")).TrimEnd();

            // Entferne EINMALIGE H1/Markdown-Überschrift am Anfang (aber NICHT <h2> oder andere HTML-Tags)
            // Nur wenn es eine einfache Textzeile ist, gefolgt von Leerzeile oder <h2>
            cleaned = Regex.Replace(cleaned, @"^\s*#{1,3}\s+[^\n<]+\n*", "").TrimStart();

            // Fallback: Enthält die Ausgabe kein HTML, wird Markdown zu HTML konvertiert.
            if (!cleaned.Contains("<h2") && !cleaned.Contains("<p>"))
            {
                // Wandle Markdown-Blöcke in HTML-ähnliche Struktur um
                cleaned = Regex.Replace(cleaned, @"^### (.+)$", "<h3>$1</h3>", RegexOptions.Multiline);
                // Both ## and single # headings become h2, so converted Markdown never yields h1.
                cleaned = Regex.Replace(cleaned, @"^## (.+)$", "<h2>$1</h2>", RegexOptions.Multiline);
                cleaned = Regex.Replace(cleaned, @"^# (.+)$", "<h2>$1</h2>", RegexOptions.Multiline);
                cleaned = Regex.Replace(cleaned, @"\*\*(.+?)\*\*", "<strong>$1</strong>");

                // Teile in Paragraphen
                var paragraphs = cleaned.Split(new[] { "\n\n", "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Paragraphs come from splitting on blank lines in LF or CRLF form; empty pieces
                // are dropped and each kept block is emitted on its own line.
                var html = new System.Text.StringBuilder();
                foreach (var para in paragraphs)
                {
                    var trimmedPara = para.Trim();
                    if (string.IsNullOrWhiteSpace(trimmedPara)) continue;

                    // Schon HTML-Block? Beibehalten
                    if (trimmedPara.StartsWith("<h") || trimmedPara.StartsWith("<ul") || trimmedPara.StartsWith("<li") || trimmedPara.StartsWith("<!--"))
                    {
                        // Blocks starting with an h-tag, a list tag or an HTML comment are copied
                        // unchanged; it is a prefix check, so any tag beginning with <h counts.
                        html.AppendLine(trimmedPara);
                        continue;
                    }

                    // Bullet-Listen in <ul> wrappen
                    if (trimmedPara.StartsWith("- "))
                    {
                        // Example: the lines "- a", "Text", "- b" yield <ul>, li a, </ul>,
                        // <p>Text</p>, <ul>, li b and the </ul> written after the loop.
                        html.AppendLine("<ul>");
                        var lines = trimmedPara.Split('\n');
                        foreach (var line in lines)
                        {
                            var trimmedLine = line.TrimStart();
                            if (trimmedLine.StartsWith("- "))
                            {
                                // Substring(2) drops the dash and space; Trim also removes a
                                // trailing carriage return left by splitting CRLF text on line
                                // feeds.
                                var item = trimmedLine.Substring(2).Trim();
                                if (!string.IsNullOrWhiteSpace(item))
                                    html.AppendLine($"  <li>{item}</li>");
                            }
                            else if (!string.IsNullOrWhiteSpace(trimmedLine))
                            {
                                // Text nach der Liste: schließe Liste, wrappe Text in <p>
                                html.AppendLine("</ul>");
                                // A non-bullet line inside a list block closes the list, becomes a
                                // paragraph and reopens the list, so each li stays inside a ul.
                                html.AppendLine($"<p>{trimmedLine}</p>");
                                html.AppendLine("<ul>");
                            }
                        }
                        html.AppendLine("</ul>");
                    }
                    else
                    {
                        // Normaler Paragraph -> in <p> wrappen
                        html.AppendLine($"<p>{trimmedPara}</p>");
                    }
                }
                cleaned = html.ToString().Trim();
            }

            // Only the HTML path reaches these case-sensitive substring swaps; "fuer " needs just
            // a trailing space, so e.g. "dafuer " becomes "dafür ".
            cleaned = cleaned.Replace("Haeufige Fragen", "Häufige Fragen");
            cleaned = cleaned.Replace("haeufige Fragen", "häufige Fragen");
            cleaned = cleaned.Replace("Ueberschrift", "Überschrift");
            cleaned = cleaned.Replace("ueberschrift", "überschrift");
            cleaned = cleaned.Replace("Ueberblick", "Überblick");
            cleaned = cleaned.Replace("ueberblick", "überblick");
            cleaned = cleaned.Replace("fuer ", "für ");
            cleaned = cleaned.Replace("Fuer ", "Für ");
            // The English word is replaced only with a space on each side, so "reliable." at a
            // sentence end stays.
            cleaned = cleaned.Replace(" reliable ", " zuverlässig ");
            cleaned = cleaned.Replace(" Reliable ", " Zuverlässig ");

            return cleaned.Trim();
        }

        /// <summary>
        /// HTTP-Request an den KI-Proxy senden.
        /// </summary>
        private static async Task<string> SendRequest(
            Dictionary<string, object> requestBody,
            int timeoutMinutes,
            CancellationToken ct)
        {
            using var httpClient = new HttpClient();
            // One minute above the wcs_timeout in the body, e.g. 180 s for the proxy and 4 minutes
            // here; when it elapses HttpClient throws and CallStandard reports a failed result.
            httpClient.Timeout = TimeSpan.FromMinutes(timeoutMinutes + 1);

            var jsonContent = System.Text.Json.JsonSerializer.Serialize(requestBody);
            using var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var response = await httpClient.PostAsync(ProxyUrl, content, ct);
            var responseText = await response.Content.ReadAsStringAsync(ct);

            // A non-success status is logged without the body, then thrown with the body text,
            // which ends up in AiResult.Error.
            if (!response.IsSuccessStatusCode)
            {
                Logger.WriteLog(
                    $"AiApiService HTTP-Fehler: {(int)response.StatusCode} {response.ReasonPhrase}",
                    1,
                    "", null, "Methode: SendRequest",
                    "Klasse: AiApiService");
                throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {responseText}");
            }

            return ExtractContent(responseText);
        }

        /// <summary>
        /// Extrahiert den Text aus der KI-Antwort.
        /// </summary>
        private static string ExtractContent(string responseText)
        {
            using var doc = JsonDocument.Parse(responseText);
            var root = doc.RootElement;

            // { "choices": [ { "message": { "role": "assistant", "content": "text" } } ] }
            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var firstChoice = choices[0];
                if (firstChoice.TryGetProperty("message", out var message))
                {
                    if (message.TryGetProperty("content", out var contentStr))
                    {
                        if (contentStr.ValueKind == JsonValueKind.String)
                            return contentStr.GetString() ?? "";

                        // Falls content ein Array ist
                        if (contentStr.ValueKind == JsonValueKind.Array)
                            return ExtractFromContentArray(contentStr);
                    }
                }
            }

            // Fallback: output[].content[].text
            if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
            {
                // Returns the first output_text part of the first message item that has one; later
                // parts are ignored.
                foreach (var item in output.EnumerateArray())
                {
                    if (item.TryGetProperty("type", out var itemType) &&
                        itemType.GetString() == "message" &&
                        item.TryGetProperty("content", out var innerContent) &&
                        innerContent.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var part in innerContent.EnumerateArray())
                        {
                            if (part.TryGetProperty("type", out var partType) &&
                                partType.GetString() == "output_text" &&
                                part.TryGetProperty("text", out var text))
                            {
                                return text.GetString() ?? "";
                            }
                        }
                    }
                }
            }

            Logger.WriteLog(
                "AiApiService: Antwort konnte nicht geparst werden",
                1,
                "", null, "Methode: ExtractContent",
                "Klasse: AiApiService");
            // An unknown shape is an error, which CallStandard reports as a failed result.
            throw new System.IO.InvalidDataException("Antwort der KI konnte nicht gelesen werden.");
        }

        /// <summary>
        /// Unlike ExtractContent, this joins every text part and every output_text part nested in
        /// message parts, in array order with no separator, and returns an empty string when none
        /// match; e.g. text parts "A" and "B" give "AB".
        /// </summary>
        private static string ExtractFromContentArray(JsonElement contentArray)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var part in contentArray.EnumerateArray())
            {
                if (part.TryGetProperty("type", out var type) &&
                    type.GetString() == "text" &&
                    part.TryGetProperty("text", out var text))
                {
                    sb.Append(text.GetString() ?? "");
                }

                if (part.TryGetProperty("type", out var msgType) &&
                    msgType.GetString() == "message" &&
                    part.TryGetProperty("content", out var innerContent) &&
                    innerContent.ValueKind == JsonValueKind.Array)
                {
                    foreach (var inner in innerContent.EnumerateArray())
                    {
                        if (inner.TryGetProperty("type", out var innerType) &&
                            innerType.GetString() == "output_text" &&
                            inner.TryGetProperty("text", out var innerText))
                        {
                            sb.Append(innerText.GetString() ?? "");
                        }
                    }
                }
            }

            return sb.ToString();
        }
    }
}
