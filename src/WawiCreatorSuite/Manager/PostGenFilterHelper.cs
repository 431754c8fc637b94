/*
 * Scores generated German product text, a long and a short HTML description, against heuristic
 * style and fact checks, and compares it with the input pool it was made from. RunFilters strips
 * HTML through StripHtml and passes the plain text to each private detector. It turns every
 * finding into a criteria item and adds a problem count per check. The score comes only from that
 * count, not from the per-item weights. Some checks read both texts joined and others read only
 * the long one; the word lists are static and read-only, so no state carries over between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    public static class PostGenFilterHelper
    {
        /// <summary>
        /// Matched as lowercase substrings, so an entry also fires inside longer words, and
        /// overlapping entries count separately: text containing "hochwertige Qualität" also
        /// contains "hochwertig", giving two findings and four problems.
        /// </summary>
        private static readonly string[] BannedPhrases = new[]
        {
            "hochwertige Qualität", "hochwertig",
            "langlebig", "robust", "professionell",
            "zuverlässig", "perfekte Lösung", "ideale Wahl",
            "eignet sich ideal", "vielseitig einsetzbar",
            "durchdachtes Design", "durchdacht", "praxisgerecht",
            "alltagstauglich", "in der Praxis bewährt",
            "im Alltag bewährt", "optimierte Bauweise",
            "starke Leistung", "überzeugende Performance",
            "genau hier zeigt sich", "an dieser Stelle wird deutlich",
            "damit ist klar", "zusammenfassend lässt sich sagen",
            "abschließend lässt sich festhalten", "nicht zuletzt",
            "darüber hinaus", "hinsichtlich", "es ist erwähnenswert",
        };

        private static readonly string[] FillerWords = new[]
        {
            "sehr", "eigentlich", "quasi", "sozusagen",
            "natürlich", "selbstverständlich", "tatsächlich",
            "grundsätzlich", "letztendlich", "generell",
            "irgendwie", "gewissermaßen", "bekanntlich",
            "offensichtlich", "prinzipiell",
        };

        /// <summary>
        /// Only FindOverusedWords reads this set, and it looks only at words of six or more
        /// letters, so only entries of that length, such as "zwischen" or "werden", can ever match
        /// there.
        /// </summary>
        private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "der","die","das","des","dem","den","ein","eine","einer","einem","einen","eines",
            "und","oder","aber","doch","denn","weil","dass","wenn","als","wie",
            "vom","zum","zur","fuer","mit","von","auf","aus","bei","nach","ueber","unter","zwischen","ohne","durch",
            "ist","sind","war","waren","wird","werden","wurde","wurden","sein","haben","hat","hatte",
            "auch","nur","noch","schon","sehr","mehr","immer","etwa","z.b.","bzw",
            "dabei","sowie","ihre","ihr","sein","seine","ihrem","ihren","seinen","seinem",
        };

        /// <summary>
        /// Returns Score -1 when both texts are empty; otherwise the score is 100 minus three
        /// points per problem, floored at 0. Each check adds problems with its own multiplier,
        /// while the number passed to each criteria item is a separate display weight. Example: two
        /// invented numbers (6 problems) and one banned phrase (2) give 8 problems and a score of
        /// 76.
        /// </summary>
        public static PostGenFilterResult RunFilters(string longText, string shortText, string inputPool)
        {
            var result = new PostGenFilterResult();
            int problemCount = 0;

            // Checks on combined see both texts, while checks on longPlain see only the stripped
            // long description.
            string combinedRaw = longText + "\n" + shortText;
            // StripHtml collapses the joining newline into a single space, so the end of the long
            // text and the start of the short text meet as ordinary running text.
            string combined = StripHtml(combinedRaw);
            string longPlain = StripHtml(longText ?? "");

            // Only reached when both texts strip to nothing; no other check runs, and -1 marks the
            // result as unscored rather than as a zero score.
            if (string.IsNullOrWhiteSpace(combined))
            {
                result.Criteria.Add(PostGenCriteriaItem.Warning("Kein Text vorhanden - keine Bewertung moeglich", 0));
                result.Score = -1;
                result.ProblemCount = 0;
                return result;
            }

            // A missing long description costs 6 problems, 18 points, because every check that
            // runs on longPlain then finds nothing.
            if (string.IsNullOrWhiteSpace(longPlain))
            {
                result.Criteria.Add(PostGenCriteriaItem.Fail("Keine Langbeschreibung vorhanden - Analyse nur auf Kurzbeschreibung", 20));
                problemCount += 6;
            }

            // Halluzinations-Check: Zahlen im Output die nicht im Input vorkommen
            var hallucinatedNumbers = FindHallucinatedNumbers(combined, inputPool ?? "");
            if (hallucinatedNumbers.Count > 0)
            {
                // At most five numbers are listed and the summary item carries weight 0, yet every
                // number, listed or not, adds three problems below.
                foreach (var n in hallucinatedNumbers.Take(5))
                    result.Criteria.Add(PostGenCriteriaItem.Fail($"Halluziniert: \"{n}\" nicht im Input", 9));
                if (hallucinatedNumbers.Count > 5)
                    result.Criteria.Add(PostGenCriteriaItem.Fail($"... und {hallucinatedNumbers.Count - 5} weitere", 0));
                problemCount += hallucinatedNumbers.Count * 3;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok("Halluzinations-Check: keine erfundenen Zahlen"));
            }

            var phrasesFound = FindBannedPhrases(combined);
            if (phrasesFound.Count > 0)
            {
                foreach (var p in phrasesFound.Take(5))
                    result.Criteria.Add(PostGenCriteriaItem.Fail($"Floskel: \"{p}\"", 6));
                if (phrasesFound.Count > 5)
                    result.Criteria.Add(PostGenCriteriaItem.Fail($"... und {phrasesFound.Count - 5} weitere", 0));
                problemCount += phrasesFound.Count * 2;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok("Floskel-Check: keine verbotenen Phrasen"));
            }

            // Repeats are searched in the long text only; up to three are shown with no summary
            // item for the rest, while each one still adds two problems.
            var repeated = FindRepeatedSentences(longPlain);
            if (repeated.Count > 0)
            {
                foreach (var r in repeated.Take(3))
                {
                    // r is the normalized key from FindRepeatedSentences, so the text shown is
                    // lowercased with single spaces.
                    var display = r.Length > 60 ? r[..60] + "..." : r;
                    result.Criteria.Add(PostGenCriteriaItem.Warning($"Wiederholung: \"{display}\"", 6));
                }
                problemCount += repeated.Count * 2;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok("Wiederholungs-Check: keine doppelten Saetze"));
            }

            var dieseCount = CountDieseSatzanfaenge(longPlain);
            if (dieseCount > 0)
            {
                result.Criteria.Add(PostGenCriteriaItem.Warning($"{dieseCount} Satzanfaenge mit Diese/Dieser/Dieses + Substantiv", dieseCount * 3));
                problemCount += dieseCount;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok("Satzanfang-Check: keine Diese/Dieser/Dieses-Eroeffnungen"));
            }

            var anredeIssue = CheckAnredeMischung(combined);
            if (anredeIssue != null)
            {
                result.Criteria.Add(PostGenCriteriaItem.Fail(anredeIssue, 9));
                problemCount += 3;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok("Anrede konsistent"));
            }

            var avgLen = CalculateAverageSentenceLength(longPlain);
            // An average of 0 means the long text is empty, so neither branch adds an item then.
            // Outside 10 to 20, the label is "sehr kurz" below 10, "grenzwertig lang" up to 25 and
            // "zu lang" above that; an average of 22.5 gives the middle label.
            if (avgLen >= 10 && avgLen <= 20)
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok($"Satzlaenge: Ø {avgLen:F1} Woerter/Satz (optimal)"));
            }
            else if (avgLen > 0)
            {
                var status = avgLen < 10 ? "sehr kurz" : avgLen <= 25 ? "grenzwertig lang" : "zu lang";
                result.Criteria.Add(PostGenCriteriaItem.Warning($"Satzlaenge: Ø {avgLen:F1} Woerter/Satz ({status})", 3));
                problemCount += 1;
            }

            // A sentence counts only above 40 words, so one of exactly 40 words passes.
            var longSentences = FindLongSentences(longPlain, 40);
            if (longSentences.Count > 0)
            {
                foreach (var s in longSentences.Take(3))
                {
                    var display = s.Length > 60 ? s.Substring(0, 60) + "..." : s;
                    result.Criteria.Add(PostGenCriteriaItem.Warning($"Zu langer Satz: \"{display}\"", 3));
                }
                if (longSentences.Count > 3)
                    result.Criteria.Add(PostGenCriteriaItem.Warning($"... und {longSentences.Count - 3} weitere", 0));
                problemCount += longSentences.Count;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok("Keine Satzlaenge ueber 40 Woerter"));
            }

            var overused = FindOverusedWords(longPlain, inputPool ?? "");
            if (overused.Count > 0)
            {
                foreach (var (word, count) in overused.Take(3))
                    result.Criteria.Add(PostGenCriteriaItem.Warning($"Wort \"{word}\" {count}x verwendet", 3));
                if (overused.Count > 3)
                    result.Criteria.Add(PostGenCriteriaItem.Warning($"... und {overused.Count - 3} weitere", 0));
                problemCount += overused.Count;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok("Keine auffaelligen Wortwiederholungen"));
            }

            var filler = FindFillerWords(combined);
            if (filler.Count > 0)
            {
                foreach (var (word, count) in filler.Take(3))
                    result.Criteria.Add(PostGenCriteriaItem.Warning($"Fuellwort \"{word}\" {count}x", 3));
                if (filler.Count > 3)
                    result.Criteria.Add(PostGenCriteriaItem.Warning($"... und {filler.Count - 3} weitere", 0));
                problemCount += filler.Count;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok("Keine Fuellwoerter gefunden"));
            }

            // An empty long text yields a rate of 0 and so an Ok item here. Rates up to 20 % pass,
            // rates up to 35 % warn with two problems, and higher rates fail with four.
            var passiveRate = CalculatePassiveRate(longPlain);
            if (passiveRate <= 0.2)
            {
                result.Criteria.Add(PostGenCriteriaItem.Ok($"Passiv-Anteil: {passiveRate * 100:F0}% (aktiv-dominiert)"));
            }
            else if (passiveRate <= 0.35)
            {
                result.Criteria.Add(PostGenCriteriaItem.Warning($"Passiv-Anteil: {passiveRate * 100:F0}% (grenzwertig, aktiver schreiben)", 6));
                problemCount += 2;
            }
            else
            {
                result.Criteria.Add(PostGenCriteriaItem.Fail($"Passiv-Anteil: {passiveRate * 100:F0}% (zu hoch)", 12));
                problemCount += 4;
            }

            result.ProblemCount = problemCount;
            // Example: 34 problems give 100 - 102, which Math.Max lifts to 0.
            result.Score = Math.Max(0, 100 - (problemCount * 3));
            return result;
        }

        /// <summary>
        /// Treats a number as invented when neither its literal form nor its digits without
        /// separators occur anywhere in the input pool. The pattern needs at least two leading
        /// digits, so "7" or "3,5" are never checked, while "12,5" is. The input check is a plain
        /// substring test: "25" passes if the input contains "250". Each distinct value is reported
        /// once, in order of first appearance.
        /// </summary>
        private static List<string> FindHallucinatedNumbers(string outputText, string inputPool)
        {
            var hallucinated = new List<string>();
            if (string.IsNullOrWhiteSpace(outputText)) return hallucinated;

            var outputNumbers = Regex.Matches(outputText, @"\b\d{2,}(?:[.,]\d+)?\b");
            var inputLower = (inputPool ?? "").ToLowerInvariant();
            var seen = new HashSet<string>();

            foreach (Match match in outputNumbers)
            {
                var num = match.Value;
                if (seen.Contains(num)) continue;
                seen.Add(num);

                // Four-digit values from 1900 to 2099 are skipped as years, even when the input
                // never mentions them.
                if (Regex.IsMatch(num, @"^(19|20)\d{2}$")) continue;
                if (inputLower.Contains(num.ToLowerInvariant())) continue;

                // Example: output "1.500" passes when the input writes "1500". The reverse does
                // not hold, since only the output side is cleaned.
                var cleanNum = num.Replace(".", "").Replace(",", "");
                if (inputLower.Contains(cleanNum)) continue;

                hallucinated.Add(num);
            }

            return hallucinated;
        }

        private static List<string> FindBannedPhrases(string text)
        {
            var found = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return found;
            var lower = text.ToLowerInvariant();
            foreach (var phrase in BannedPhrases)
            {
                if (lower.Contains(phrase.ToLowerInvariant()))
                    found.Add(phrase);
            }
            return found;
        }

        /// <summary>
        /// Splits after ., ! or ? followed by whitespace and drops pieces shorter than 20
        /// characters, so short fragments never count. Sentences are compared lowercased with
        /// collapsed whitespace. Each normalized sentence that occurs two or more times is returned
        /// once.
        /// </summary>
        private static List<string> FindRepeatedSentences(string text)
        {
            var repeated = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return repeated;

            var sentences = Regex.Split(text, @"(?<=[.!?])\s+")
                .Select(s => s.Trim())
                .Where(s => s.Length >= 20)
                .ToList();

            var counts = new Dictionary<string, int>();
            foreach (var s in sentences)
            {
                var normalized = Regex.Replace(s.ToLowerInvariant(), @"\s+", " ").Trim();
                counts[normalized] = counts.TryGetValue(normalized, out var c) ? c + 1 : 1;
            }

            foreach (var kv in counts)
            {
                if (kv.Value >= 2)
                    repeated.Add(kv.Key);
            }

            return repeated;
        }

        private static int CountDieseSatzanfaenge(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            // Case-sensitive: counts Diese, Dieser or Dieses at the text start, or after sentence
            // punctuation plus whitespace, when a capitalized word follows. Example: "Dieser Akku
            // hält. Diese Lampe leuchtet." gives 2, while "Diesen" or lowercase "diese" are not
            // counted.
            var matches = Regex.Matches(text, @"(?:^|[.!?]\s+)(Diese[rs]?)\s+[A-ZÄÖÜ]");
            return matches.Count;
        }

        /// <summary>
        /// Returns a message only when informal and formal address both appear. Du forms match in
        /// any case, so a capitalized "Du" counts too. Formal forms must be capitalized, and once
        /// any sentence opens with "Sie", only "Ihnen" can still mark the text as formal.
        /// </summary>
        private static string CheckAnredeMischung(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            var hasDu = Regex.IsMatch(text, @"\b(du|dich|dir|dein(?:e[nmrs]?)?)\b", RegexOptions.IgnoreCase);
            var hasSie = Regex.IsMatch(text, @"\b(Sie|Ihnen|Ihre[nmrs]?)\b")
                && !Regex.IsMatch(text, @"(?:^|[.!?]\s+)Sie\b");

            if (!hasSie)
                hasSie = Regex.IsMatch(text, @"\bIhnen\b");

            if (hasDu && hasSie)
                return "Anrede-Mischung: Du und Sie im selben Text";

            return null;
        }

        /// <summary>
        /// Words are whitespace-separated tokens, so numbers and units count as words. Example:
        /// three sentences of 12, 15 and 18 words give 15.0.
        /// </summary>
        private static double CalculateAverageSentenceLength(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            var sentences = Regex.Split(text, @"(?<=[.!?])\s+")
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
            if (sentences.Count == 0) return 0;

            double totalWords = 0;
            foreach (var s in sentences)
            {
                var words = s.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                totalWords += words.Length;
            }
            return totalWords / sentences.Count;
        }

        /// <summary>
        /// Uses the same sentence split as the other sentence checks and returns the long sentences
        /// whole, in text order.
        /// </summary>
        private static List<string> FindLongSentences(string text, int maxWords)
        {
            var longSentences = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return longSentences;

            var sentences = Regex.Split(text, @"(?<=[.!?])\s+")
                .Select(s => s.Trim())
                .Where(s => s.Length > 0);

            foreach (var s in sentences)
            {
                var wordCount = s.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
                if (wordCount > maxWords)
                    longSentences.Add(s);
            }

            return longSentences;
        }

        /// <summary>
        /// Counts words of six or more letters (ASCII letters, umlauts and ß) case-insensitively.
        /// It ignores stop words and any word that also appears in the input pool, so terms taken
        /// from the input are never flagged. Returns words used ten or more times, most frequent
        /// first; each keeps the spelling of its first occurrence.
        /// </summary>
        private static List<(string Word, int Count)> FindOverusedWords(string text, string inputPool)
        {
            var result = new List<(string, int)>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            var inputWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(inputPool))
            {
                var matches = Regex.Matches(inputPool, @"\b[A-Za-zÄÖÜäöüß]{6,}\b");
                foreach (Match m in matches) inputWords.Add(m.Value);
            }

            var outputMatches = Regex.Matches(text, @"\b[A-Za-zÄÖÜäöüß]{6,}\b");
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (Match m in outputMatches)
            {
                var word = m.Value;
                if (StopWords.Contains(word)) continue;
                if (inputWords.Contains(word)) continue;
                counts[word] = counts.TryGetValue(word, out var c) ? c + 1 : 1;
            }

            foreach (var kv in counts)
            {
                if (kv.Value >= 10)
                    result.Add((kv.Key, kv.Value));
            }

            return result.OrderByDescending(x => x.Item2).ToList();
        }

        /// <summary>
        /// Runs one whole-word, case-insensitive search per filler word over both texts. Returns
        /// only the words found, with their counts, in list order.
        /// </summary>
        private static List<(string Word, int Count)> FindFillerWords(string text)
        {
            var result = new List<(string, int)>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            foreach (var filler in FillerWords)
            {
                // Filler words are matched as whole words, ignoring case, in their umlaut and ß
                // spellings.
                var matches = Regex.Matches(text, @"\b" + Regex.Escape(filler) + @"\b", RegexOptions.IgnoreCase);
                if (matches.Count > 0)
                    result.Add((filler, matches.Count));
            }

            return result;
        }

        /// <summary>
        /// A sentence counts as passive when wird, wurde, werden or wurden is followed later in the
        /// same sentence by a word that starts with "ge" and ends in "t" or "en". Example: ten
        /// sentences with three such matches give 0.3.
        /// </summary>
        private static double CalculatePassiveRate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;

            var sentences = Regex.Split(text, @"(?<=[.!?])\s+")
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();

            if (sentences.Count == 0) return 0;

            int passiveCount = 0;
            foreach (var s in sentences)
            {
                var isPassive = Regex.IsMatch(s,
                    @"\b(wird|wurde|werden|wurden)\b.*\bge\w+(t|en)\b",
                    RegexOptions.IgnoreCase);
                if (isPassive) passiveCount++;
            }

            return (double)passiveCount / sentences.Count;
        }

        /// <summary>
        /// Tags are replaced with a space rather than removed, so words on either side of a tag
        /// stay apart. Entities are decoded only after tags are gone, so an encoded tag survives as
        /// literal text, and the final step collapses all whitespace runs. Null or blank input
        /// gives an empty string.
        /// </summary>
        public static string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            var noTags = Regex.Replace(html, @"<[^>]+>", " ");
            var decoded = WebUtility.HtmlDecode(noTags);
            return Regex.Replace(decoded, @"\s+", " ").Trim();
        }
    }
}
