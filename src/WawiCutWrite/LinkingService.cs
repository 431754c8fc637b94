/*
 * Adds internal links to article texts through an AI call, then checks and repairs the result. A
 * static dictionary of usage counters, loaded lazily from a JSON file and written back after each
 * change, records how often each article was linked within a language/platform/shop scope.
 * AdjustScoreByUsage uses these counts to push often-linked articles down.
 * GenerateLinksForExistingText sets aside the FAQ block, builds prompts with paragraph position
 * hints and a candidate list, calls AiApiService.CallStandard, strips code fences and re-attaches
 * the FAQ. ValidateGeneratedLinks checks the result against rules on count, domain, anchor text,
 * paragraph and FAQ, and returns the first failure message. RepairLinkedText feeds that message
 * back to the AI together with the text.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelnoTo.WawiCreatorSuite.Manager;

namespace BelnoTo.WawiCutWrite
{
    // ─── LinkingService: interne Verlinkung von Artikeltexten ────
    public static class LinkingService
    {
        private static readonly string UsageCounterPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WawiCut", "link-usage-counter.json");

        /// <summary>
        /// Maps a scope key such as "1_2_3" (kSprache_kPlattform_kShop) to a dictionary from
        /// article id to link count. It stays null until the first GetUsageCounter or
        /// ResetUsageCounter call loads it.
        /// </summary>
        private static Dictionary<string, Dictionary<int, int>>? _usageCounters;

        // ─── Verlinkungszaehler ──────────────────────────────

        public static Dictionary<int, int> GetUsageCounter(int kSprache, int kPlattform, int kShop)
        {
            // Loading happens once per process. Later calls use the in-memory state even if the
            // file changes on disk.
            if (_usageCounters == null)
            {
                LoadUsageCounters();
            }

            var key = $"{kSprache}_{kPlattform}_{kShop}";
            // The null-forgiving operator relies on LoadUsageCounters always assigning a non-null
            // dictionary, including on error.
            if (!_usageCounters!.ContainsKey(key))
            {
                _usageCounters[key] = new Dictionary<int, int>();
            }
            // Returns the live inner dictionary, not a copy, so changes made by callers alter the
            // shared state. A newly created empty scope is only written to disk at the next save.
            return _usageCounters[key];
        }

        /// <summary>
        /// The whole counter file is rewritten on every single increment.
        /// </summary>
        public static void IncrementLinkUsage(int kArtikel, int kSprache, int kPlattform, int kShop)
        {
            var counter = GetUsageCounter(kSprache, kPlattform, kShop);
            if (counter.ContainsKey(kArtikel))
            {
                counter[kArtikel] += 1;
            }
            else
            {
                counter[kArtikel] = 1;
            }
            SaveUsageCounters();
        }

        /// <summary>
        /// An id listed twice in kArtikelIds is counted twice. The file is written only once, after
        /// the loop.
        /// </summary>
        public static void IncrementLinkUsageBatch(List<int> kArtikelIds, int kSprache, int kPlattform, int kShop)
        {
            var counter = GetUsageCounter(kSprache, kPlattform, kShop);
            foreach (var id in kArtikelIds)
            {
                if (counter.ContainsKey(id))
                    counter[id] += 1;
                else
                    counter[id] = 1;
            }
            SaveUsageCounters();
        }

        public static double AdjustScoreByUsage(double baseScore, int kArtikel, int kSprache, int kPlattform, int kShop)
        {
            var counter = GetUsageCounter(kSprache, kPlattform, kShop);
            var usageCount = counter.ContainsKey(kArtikel) ? counter[kArtikel] : 0;
            // Each earlier use costs 15 points, with no lower bound. For example, base 100 with 3
            // uses gives 100 - 45 = 55, and base 30 with 3 uses gives -15.
            return baseScore - (usageCount * 15);
        }

        public static void ResetUsageCounter(int kSprache, int kPlattform, int kShop)
        {
            if (_usageCounters == null)
            {
                LoadUsageCounters();
            }

            var key = $"{kSprache}_{kPlattform}_{kShop}";
            // The scope gets a new empty dictionary instead of being cleared. Dictionaries that
            // GetUsageCounter returned earlier are no longer connected to the stored state.
            _usageCounters![key] = new Dictionary<int, int>();
            SaveUsageCounters();
        }

        /// <summary>
        /// A missing file, a read error or invalid JSON all leave an empty set of counters. A file
        /// containing JSON null also yields an empty dictionary through "?? new()". The int article
        /// keys are read back from JSON property-name strings.
        /// </summary>
        private static void LoadUsageCounters()
        {
            _usageCounters = new Dictionary<string, Dictionary<int, int>>();
            try
            {
                if (File.Exists(UsageCounterPath))
                {
                    var json = File.ReadAllText(UsageCounterPath);
                    _usageCounters = JsonSerializer.Deserialize<Dictionary<string, Dictionary<int, int>>>(json) ?? new();
                }
            }
            catch
            {
                _usageCounters = new Dictionary<string, Dictionary<int, int>>();
            }
        }

        private static void SaveUsageCounters()
        {
            try
            {
                // All scopes are serialised together, so the file always reflects the complete
                // in-memory state.
                var json = JsonSerializer.Serialize(_usageCounters, new JsonSerializerOptions { WriteIndented = true });
                // Write errors are swallowed; the counts remain in memory for this session only.
                Directory.CreateDirectory(Path.GetDirectoryName(UsageCounterPath)!);
                File.WriteAllText(UsageCounterPath, json);
            }
            catch { }
        }

        // ─── Bestehenden Text verlinken ─────────────────────

        public static async Task<string?> GenerateLinksForExistingText(
            string existingText, List<LinkCandidate> candidates,
            int linkCount, bool replaceExisting)
        {
            // Everything from the FAQ start marker onward is kept out of the AI prompt and
            // appended again unchanged at the end. Without a marker, the whole text is sent.
            var mainTextOnly = existingText;
            var faqSection = "";
            var faqIdx = existingText.IndexOf("<!--WCS_FAQ_START-->", StringComparison.OrdinalIgnoreCase);
            if (faqIdx >= 0)
            {
                faqSection = existingText.Substring(faqIdx);
                mainTextOnly = existingText.Substring(0, faqIdx).TrimEnd();
            }

            // Extract paragraph boundaries for positioning hints
            var positionInfo = new System.Text.StringBuilder();
            // The lazy match together with Singleline lets each paragraph span line breaks while
            // stopping at its first closing </p>.
            var paragraphMatches = System.Text.RegularExpressions.Regex.Matches(
                mainTextOnly, @"<p[^>]*>(.*?)</p>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            // paraIdx counts every matched paragraph, including those that get no hint, so the
            // numbers in the hints follow the real order of paragraphs.
            int paraIdx = 0;
            foreach (System.Text.RegularExpressions.Match pm in paragraphMatches)
            {
                paraIdx++;
                var paraText = System.Text.RegularExpressions.Regex.Replace(pm.Groups[1].Value, @"<[^>]+>", "").Trim();
                // Sentences are split after ".", "!" or "?" followed by whitespace. Fragments of
                // 10 characters or fewer after trimming are not counted.
                var sentences = System.Text.RegularExpressions.Regex.Split(paraText, @"(?<=[.!?])\s+")
                    .Where(s => s.Trim().Length > 10).ToArray();
                if (sentences.Length >= 3)
                {
                    // The hint points to the middle sentence, rounded up. For example, 5 sentences
                    // give Ceiling(2.5) = 3 and 4 sentences give 2. Two sentences fall to the
                    // branch below, "after sentence 1", and paragraphs with fewer than 2 sentences
                    // get no hint.
                    int mid = (int)Math.Ceiling(sentences.Length / 2.0);
                    positionInfo.AppendLine($"- Absatz {paraIdx} ({sentences.Length} Saetze): Link-Satz nach Satz {mid} einfuegen");
                }
                else if (sentences.Length >= 2)
                {
                    positionInfo.AppendLine($"- Absatz {paraIdx} ({sentences.Length} Saetze): Link-Satz nach Satz 1 einfuegen");
                }
            }

            // Candidates are numbered from 1. An empty manufacturer is shown as a placeholder, and
            // the short and long description lines appear only when non-empty.
            var candidateInfo = new System.Text.StringBuilder();
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                candidateInfo.AppendLine($"Kandidat {i + 1}:");
                candidateInfo.AppendLine($"  Hersteller: {(string.IsNullOrEmpty(c.Hersteller) ? "(kein Hersteller)" : c.Hersteller)}");
                candidateInfo.AppendLine($"  Artikelname: {c.Name}");
                candidateInfo.AppendLine($"  URL: {c.ShopUrl}");
                if (!string.IsNullOrEmpty(c.KurzBeschreibung))
                    candidateInfo.AppendLine($"  Kurzbeschreibung: {c.KurzBeschreibung}");
                if (!string.IsNullOrEmpty(c.LangBeschreibung))
                    candidateInfo.AppendLine($"  Beschreibung: {c.LangBeschreibung}");
                candidateInfo.AppendLine();
            }

            var replaceInstruction = replaceExisting
                ? "Entferne alle bestehenden <a href>-Links aus dem Text und ersetze sie durch die neuen Links."
                : "Behalte alle bestehenden <a href>-Links bei und füge die neuen Links zusätzlich ein.";

            // The position block appears in the prompt only when at least one paragraph produced a
            // hint.
            var positionBlock = positionInfo.Length > 0 ? $"\r\n\r\nEINFUEGEPOSITIONEN (Link-Satz an dieser Stelle im Absatz einfuegen, NICHT am Absatzende!):\r\n{positionInfo}" : "";

            var prompts = PromptBuilder.Instance;
            var vars = new Dictionary<string, string>
            {
                ["link_count"] = linkCount.ToString(),
                ["replace_instruction"] = replaceInstruction,
                ["position_block"] = positionBlock,
                ["text_for_ki"] = mainTextOnly,
                ["candidate_info"] = candidateInfo.ToString()
            };
            // The prompts come from the "post_link_existing" templates, filled with the variables
            // above. When the builder returns an empty string, the built-in fallback texts below
            // are used.
            var systemPrompt = prompts.BuildCall2SystemPrompt("post_link_existing");
            var userPrompt = prompts.BuildCall2UserPrompt("post_link_existing", vars);

            if (string.IsNullOrEmpty(systemPrompt))
                systemPrompt = @"Du bist ein SEO-Experte. Du fuegst interne Links natuerlich in bestehende HTML-Texte ein. Gib NUR den fertigen HTML-Text zurueck.";

            if (string.IsNullOrEmpty(userPrompt))
                userPrompt = $"{replaceInstruction}\nBaue {linkCount} interne Links ein.\n{positionBlock}\n\nTEXT:\n{mainTextOnly}\n\nKANDIDATEN:\n{candidateInfo}\n\nAUSGABE: Nur der angepasste HTML-Text.";

            var response = await AiApiService.CallStandard(systemPrompt, userPrompt, "claude-haiku", "medium");
            // A failed call yields null. The FAQ is then not re-appended, so the caller receives
            // null rather than the original text.
            var text = response.Success ? response.Content?.Trim() : null;

            // The anchored patterns remove only a leading ``` or ```html fence and a trailing
            // fence. Backticks elsewhere in the text stay as they are.
            if (!string.IsNullOrEmpty(text) && text.Contains("```"))
            {
                text = System.Text.RegularExpressions.Regex.Replace(text, @"^```(?:html)?\s*", "");
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*```\s*$", "");
                text = text.Trim();
            }

            if (!string.IsNullOrEmpty(faqSection) && !string.IsNullOrEmpty(text))
            {
                // The FAQ part is joined back with a single newline after the trimmed AI text.
                text = text.TrimEnd() + "\n" + faqSection;
            }

            return text;
        }

        // ─── Repair bei fehlgeschlagener Verlinkung ─────────

        public static async Task<string?> RepairLinkedText(
            string brokenText, List<LinkCandidate> candidates, int linkCount, string errorMessage)
        {
            // Unlike the generation prompt, candidates appear here as unnumbered one-line entries.
            // The broken text is sent whole, without separating the FAQ.
            var candidateInfo = new System.Text.StringBuilder();
            foreach (var c in candidates)
            {
                candidateInfo.AppendLine($"- Hersteller: {(string.IsNullOrEmpty(c.Hersteller) ? "(kein Hersteller)" : c.Hersteller)} | Artikelname: {c.Name} | URL: {c.ShopUrl}");
                if (!string.IsNullOrEmpty(c.KurzBeschreibung))
                    candidateInfo.AppendLine($"  Kurzbeschreibung: {c.KurzBeschreibung}");
                if (!string.IsNullOrEmpty(c.LangBeschreibung))
                    candidateInfo.AppendLine($"  Beschreibung: {c.LangBeschreibung}");
            }

            var prompts = PromptBuilder.Instance;
            var vars = new Dictionary<string, string>
            {
                ["error_message"] = errorMessage,
                ["link_count"] = linkCount.ToString(),
                ["candidate_list"] = candidateInfo.ToString(),
                ["broken_text"] = brokenText
            };
            var systemPrompt = prompts.BuildCall2SystemPrompt("post_link_repair");
            var userPrompt = prompts.BuildCall2UserPrompt("post_link_repair", vars);

            if (string.IsNullOrEmpty(systemPrompt))
                systemPrompt = @"Du bist ein SEO-Experte. Du reparierst fehlerhafte interne Verlinkung in HTML-Texten. Gib NUR den korrigierten HTML-Text zurueck.";

            if (string.IsNullOrEmpty(userPrompt))
                userPrompt = $"Repariere den Text. Fehler: {errorMessage}\n\nTEXT:\n{brokenText}\n\nKANDIDATEN:\n{candidateInfo}\n\nAUSGABE: Nur der korrigierte HTML-Text.";

            var response = await AiApiService.CallStandard(systemPrompt, userPrompt, "claude-haiku", "medium");
            // If the call fails, the unchanged brokenText is returned. A successful response with
            // null content returns null. The result is not validated again here.
            var text = response.Success ? response.Content?.Trim() : brokenText;

            if (!string.IsNullOrEmpty(text) && text.Contains("```"))
            {
                text = System.Text.RegularExpressions.Regex.Replace(text, @"^```(?:html)?\s*", "");
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*```\s*$", "");
                text = text.Trim();
            }

            return text;
        }

        // ─── Berechnung der max. Links anhand Textlaenge ────
        // Richwert: ca. 1 Link pro 200 Woerter, aber min. 1 pro Absatz

        public static int CalculateMaxLinks(string htmlText)
        {
            // Nur Text oberhalb der FAQ zaehlen
            var faqStart = htmlText.IndexOf("<!--WCS_FAQ_START-->", StringComparison.OrdinalIgnoreCase);
            // Only the text above the FAQ marker counts. For example, 3 <p> tags and 850 words
            // give max(3, 850 / 200 = 4) = 4 links. With 3 <p> tags and 399 words, the result is
            // max(3, 1) = 3.
            var mainText = faqStart >= 0 ? htmlText.Substring(0, faqStart) : htmlText;

            // Absaetze zaehlen (<p> Tags oder alternativ h2-Bloecke)
            var paragraphCount = Regex.Matches(mainText, @"<p[\s>]", RegexOptions.IgnoreCase).Count;
            if (paragraphCount == 0)
            {
                // Without any <p> tags, <h2> headings count as paragraphs. With neither, the
                // Math.Max below still yields at least 1.
                paragraphCount = Regex.Matches(mainText, @"<h2[\s>]", RegexOptions.IgnoreCase).Count;
            }
            paragraphCount = Math.Max(paragraphCount, 1);

            // Grobe Wortanzahl ohne HTML-Tags
            var plainText = Regex.Replace(mainText, @"<[^>]+>", " ");
            // Tags become spaces, so words on either side of a tag are not merged. Only space,
            // tab, CR and LF separate words.
            var wordCount = plainText.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;

            // 1 Link pro 200 Woerter, mindestens 1 pro Absatz
            var linksFromWords = wordCount / 200;
            return Math.Max(paragraphCount, linksFromWords);
        }

        // ─── Validierung der generierten Links ──────────────

        public static (bool IsValid, string Error) ValidateGeneratedLinks(
            string htmlText, List<LinkCandidate> candidates, int expectedLinkCount)
        {
            // The checks run in a fixed order, and only the message of the first failed check is
            // returned.
            if (string.IsNullOrWhiteSpace(htmlText))
            {
                return (false, "Kein Text vorhanden");
            }

            // Only tags where href comes straight after "<a" and uses double quotes are counted.
            // This count covers the whole text, links in the FAQ included.
            var linkMatches = Regex.Matches(htmlText, @"<a\s+href=""([^""]+)""", RegexOptions.IgnoreCase);
            var linkCount = linkMatches.Count;

            // Nur exakte Anzahl Links erlaubt - keine mehr, keine weniger
            if (linkCount < expectedLinkCount || linkCount > expectedLinkCount)
            {
                return (false, $"Erwartet: exakt {expectedLinkCount} Links, gefunden: {linkCount}");
            }

            // Allowed hosts come from the candidates' shop URLs, and URLs that cannot be parsed
            // are skipped. With no usable candidate URL, the list is empty and every absolute link
            // fails.
            var allowedDomains = candidates
                .Where(c => !string.IsNullOrEmpty(c.ShopUrl))
                .Select(c => { try { return new Uri(c.ShopUrl).Host; } catch { return ""; } })
                .Where(h => !string.IsNullOrEmpty(h)).Distinct().ToList();

            foreach (Match linkMatch in linkMatches)
            {
                var href = linkMatch.Groups[1].Value;
                // Only hrefs starting with "http" are checked, so relative links pass. A host
                // passes when it contains an allowed host as a substring. An href that cannot be
                // parsed is not rejected.
                if (href.StartsWith("http"))
                {
                    try
                    {
                        var host = new Uri(href).Host;
                        if (!allowedDomains.Any(d => host.Contains(d)))
                        {
                            return (false, $"Externe URL gefunden: {href}");
                        }
                    }
                    catch { }
                }
            }

            // Pruefe auf Link-Block am Ende (blacklisted Ueberschriften/Listen)
            var lowerHtml = htmlText.ToLower();
            // The list check runs only when one of these phrases appears anywhere in the text, in
            // any case. It fails on a bare <ul> or <ol>, without attributes, that holds two or
            // more consecutive items each containing just a link.
            if (lowerHtml.Contains("passend dazu") || lowerHtml.Contains("ähnliche produkte") ||
                lowerHtml.Contains("verwandte artikel") || lowerHtml.Contains("das könnte sie auch interessieren"))
            {
                if (Regex.IsMatch(htmlText, @"<(ul|ol)>\s*(<li>\s*<a\s+href[^>]*>[^<]*</a>\s*</li>\s*){2,}", RegexOptions.IgnoreCase))
                {
                    return (false, "Link-Block/Liste am Ende des Textes gefunden");
                }
            }

            // Ankertext-Validierung (erweitert)
            var anchorMatches = Regex.Matches(htmlText, @"<a\s+[^>]*>([^<]+)</a>", RegexOptions.IgnoreCase);
            // Words on this list fail only as single-word anchors. Inside a longer anchor, they
            // are allowed.
            var badWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "hier", "mehr", "weiterlesen", "klicken", "link", "info",
                "rot", "blau", "gelb", "grün", "schwarz", "weiß", "grau", "braun", "orange", "pink", "lila", "beige", "silber", "gold",
                "groß", "klein", "lang", "kurz", "breit", "schmal"
            };
            // Only anchors whose text contains no nested tags are examined.
            foreach (Match anchorMatch in anchorMatches)
            {
                var anchor = anchorMatch.Groups[1].Value.Trim();
                var anchorWords = anchor.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // Mindestens 2 Woerter
                if (anchorWords.Length <= 1)
                {
                    // Einzelnes Wort auf der Verbotsliste?
                    if (anchorWords.Length == 1 && badWords.Contains(anchorWords[0]))
                    {
                        // Every single-word anchor is rejected, and the list only decides which
                        // message is given. An anchor that is only whitespace has 0 words and gets
                        // the one-word message.
                        return (false, $"Verbotener Ankertext: '{anchor}' - Farben/Groessen/generische Woerter nicht erlaubt");
                    }
                    return (false, $"Unzureichender Ankertext (nur 1 Wort): '{anchor}' - mindestens 2 Woerter noetig");
                }

                // Artikelnummer als Ankertext → verboten
                if (IsLikelyArticleNumber(anchor))
                {
                    return (false, $"Artikelnummer als Ankertext: '{anchor}' - Hersteller + Modellbezeichnung verwenden");
                }

                // Komma im Ankertext → verboten (z.B. "Apple, iPhone Air 256 GB Silber" oder "Model, Beschreibung")
                if (anchor.Contains(','))
                {
                    // Any comma rejects the anchor, even when the word count is within limits.
                    return (false, $"Ankertext zu lang (enthaelt Komma): '{anchor}' - nur Hersteller + Modellbezeichnung verwenden");
                }

                // Maximal 6 Woerter
                if (anchorWords.Length > 6)
                {
                    // For example, a 7-word anchor fails here, while one with 2 to 6 words passes.
                    return (false, $"Ankertext zu lang ({anchorWords.Length} Woerter): '{anchor}' - maximal 6 Woerter");
                }
            }

            // Pro-Absatz-Limit: Absaetze mit mindestens 250 Woertern duerfen 2 Links enthalten, sonst 1.
            var paragraphs = Regex.Split(htmlText, @"<(?:p|h[1-6])[^>]*>", RegexOptions.IgnoreCase);
            // Splitting at each opening <p> or <h1>–<h6> tag makes each piece run from one such
            // tag to the next, including text after a closing tag. A piece with 250 or more words
            // may hold 2 links, so 300 words allow 2 and 120 words allow 1.
            foreach (var para in paragraphs)
            {
                if (string.IsNullOrWhiteSpace(para)) continue;
                var matchesInPara = Regex.Matches(para, @"<a\s+href=", RegexOptions.IgnoreCase);
                var plainText = Regex.Replace(para, @"<[^>]+>", " ");
                var wordCount = plainText.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
                int maxLinksInPara = wordCount >= 250 ? 2 : 1;
                if (matchesInPara.Count > maxLinksInPara)
                {
                    return (false, $"Zu viele Links in einem Absatz ({matchesInPara.Count}) - maximal {maxLinksInPara} Link(s) pro Absatz.");
                }
            }

            // Links duerfen NICHT im FAQ-Bereich (innerhalb der WCS_FAQ Marker) vorkommen
            var faqStart = htmlText.IndexOf("<!--WCS_FAQ_START-->", StringComparison.OrdinalIgnoreCase);
            if (faqStart >= 0)
            {
                // The FAQ range ends at the end marker, or at the end of the text when that marker
                // is missing.
                var faqEnd = htmlText.IndexOf("<!--WCS_FAQ_END-->", faqStart, StringComparison.OrdinalIgnoreCase);
                if (faqEnd < 0) faqEnd = htmlText.Length;
                var faqSection = htmlText.Substring(faqStart, faqEnd - faqStart);
                if (Regex.IsMatch(faqSection, @"<a\s+href=", RegexOptions.IgnoreCase))
                {
                    return (false, "Links im FAQ-Bereich gefunden - Links gehoeren nur in den Fliesstext oberhalb der FAQ");
                }
            }

            return (true, "");
        }

        // ─── Helper: Ist ein String wahrscheinlich eine Artikelnummer? ───

        public static bool IsLikelyArticleNumber(string name)
        {
            // Null or whitespace counts as an article number. So does any trimmed string without a
            // space, so "FL0316" returns true and "Bosch Akkuschrauber" returns false. Only the
            // space character is treated as a separator.
            if (string.IsNullOrWhiteSpace(name)) return true;
            var trimmed = name.Trim();

            // Keine Leerzeichen → Artikelnummer (z.B. "FL0316", "WD114", "DK000123")
            if (!trimmed.Contains(' ')) return true;

            // Nur 1 Wort → Artikelnummer (z.B. "FL0316")
            var words = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) return true;

            return false;
        }
    }
}
