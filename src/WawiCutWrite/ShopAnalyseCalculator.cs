/*
 * Analyse goes over the articles once, adding to counters on a ShopAnalyseResultData, then divides
 * the summed counters by the number of checks. Count sorts a length or word count into missing,
 * too short or too long. Each article adds at most one problem per check, so every score stays
 * between 0 and 100.
 */
using System.Text.RegularExpressions;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>What the shop analysis reads of one article.</summary>
    public class ShopArticleFacts
    {
        public string TitleTag { get; set; } = "";
        public string MetaDescription { get; set; } = "";
        public string Kurzbeschreibung { get; set; } = "";
        public string Beschreibung { get; set; } = "";
        public int Bilder { get; set; }
        public string Ean { get; set; } = "";
        public bool HatHersteller { get; set; }
        public decimal Gewicht { get; set; }
        public decimal Laenge { get; set; }
        public decimal Breite { get; set; }
        public decimal Hoehe { get; set; }
    }

    /// <summary>
    /// Counts the SEO-text and data gaps of a shop's articles and scores them 0-100: SeoTextScore
    /// from eight text checks per article, DatenScore from five data checks, GesamtScore weighting
    /// text 60 % and data 40 %.
    /// </summary>
    public static class ShopAnalyseCalculator
    {
        /// <summary>
        /// Title and meta limits are in characters after trimming; a value equal to a limit passes.
        /// </summary>
        public const int TitleMinChars = 30;
        public const int TitleMaxChars = 60;
        public const int MetaMinChars = 120;
        public const int MetaMaxChars = 160;
        public const int KurzbeschreibungMinWords = 20;
        public const int LangbeschreibungMinWords = 150;
        /// <summary>
        /// These are the score divisors. The 14 text counters fall into 8 checks, because title and
        /// meta each count only one of missing, too short or too long.
        /// </summary>
        private const int TextChecks = 8;
        private const int DataChecks = 5;

        public static ShopAnalyseResultData Analyse(IReadOnlyCollection<ShopArticleFacts> articles, string shopBaseUrl = "")
        {
            var r = new ShopAnalyseResultData { ArtikelGesamt = articles.Count, Zeitstempel = DateTime.Now };
            // Without an absolute shop URL the host is empty, and only hrefs that do not start
            // with "http" count as internal.
            string shopHost = Uri.TryCreate(shopBaseUrl, UriKind.Absolute, out var u) ? u.Host : "";
            foreach (var a in articles)
            {
                // For example, a 25-character title adds to TitleZuKurz and an empty one to
                // OhneTitle.
                Count(a.TitleTag.Trim().Length, TitleMinChars, TitleMaxChars, () => r.OhneTitle++, () => r.TitleZuKurz++, () => r.TitleZuLang++);
                Count(a.MetaDescription.Trim().Length, MetaMinChars, MetaMaxChars, () => r.OhneMeta++, () => r.MetaZuKurz++, () => r.MetaZuLang++);
                // int.MaxValue means a description is never too long, so no too-long action is
                // passed.
                Count(WordCountHelper.CountWords(a.Kurzbeschreibung), KurzbeschreibungMinWords, int.MaxValue, () => r.OhneKurzbeschreibung++, () => r.KurzbeschreibungZuKurz++, null);
                Count(WordCountHelper.CountWords(a.Beschreibung), LangbeschreibungMinWords, int.MaxValue, () => r.OhneLangbeschreibung++, () => r.LangbeschreibungZuKurz++, null);
                if (!Regex.IsMatch(a.Beschreibung, @"<h2[\s>]", RegexOptions.IgnoreCase)) r.OhneH2Tags++;
                // A link counts as internal if its href does not start with "http" or contains the
                // shop host. An article with no such link adds to OhneInterneLinks.
                if (!Regex.Matches(a.Beschreibung, @"<a\s[^>]*href=""([^""]*)""", RegexOptions.IgnoreCase)
                        .Any(m => !m.Groups[1].Value.StartsWith("http") || (shopHost.Length > 0 && m.Groups[1].Value.Contains(shopHost)))) r.OhneInterneLinks++;
                // A FAQ counts if the marker appears (matched case-sensitively here) or if an h2
                // or h3 heading contains FAQ or Fragen before any inner tag.
                if (!a.Beschreibung.Contains("<!--WCS_FAQ_START-->") && !Regex.IsMatch(a.Beschreibung, @"<h[23][^>]*>[^<]*(FAQ|Fragen)", RegexOptions.IgnoreCase)) r.OhneFaq++;
                // Only a non-empty title that equals the meta description, ignoring case, counts
                // as a duplicate.
                if (a.TitleTag.Trim().Length > 0 && a.TitleTag.Trim().Equals(a.MetaDescription.Trim(), StringComparison.OrdinalIgnoreCase)) r.DuplicateTitleMeta++;

                if (a.Bilder == 0) r.OhneBilder++;
                if (string.IsNullOrWhiteSpace(a.Ean)) r.OhneEan++;
                if (!a.HatHersteller) r.OhneHersteller++;
                if (a.Gewicht <= 0) r.OhneGewicht++;
                // One dimension of zero or less is enough, and the article still counts only once.
                if (a.Laenge <= 0 || a.Breite <= 0 || a.Hoehe <= 0) r.OhneMasse++;
            }

            int textProblems = r.OhneTitle + r.TitleZuKurz + r.TitleZuLang + r.OhneMeta + r.MetaZuKurz + r.MetaZuLang
                + r.OhneKurzbeschreibung + r.KurzbeschreibungZuKurz + r.OhneLangbeschreibung + r.LangbeschreibungZuKurz
                + r.OhneH2Tags + r.OhneInterneLinks + r.OhneFaq + r.DuplicateTitleMeta;
            int dataProblems = r.OhneBilder + r.OhneEan + r.OhneHersteller + r.OhneGewicht + r.OhneMasse;
            // For example, 10 articles give 80 text checks, and 20 problems score round(100 × 60 /
            // 80) = 75.
            r.SeoTextScore = Score(textProblems, articles.Count * TextChecks);
            r.DatenScore = Score(dataProblems, articles.Count * DataChecks);
            // For example, a text score of 75 and a data score of 50 give 45 + 20 = 65.
            r.GesamtScore = (int)Math.Round(r.SeoTextScore * 0.6 + r.DatenScore * 0.4);
            return r;
        }

        /// <summary>
        /// An empty article list means no checks and a score of 0, not 100.
        /// </summary>
        private static int Score(int problems, int checks) => checks == 0 ? 0 : (int)Math.Round(100.0 * (checks - problems) / checks);

        private static void Count(int value, int min, int max, Action missing, Action tooShort, Action tooLong)
        {
            // A zero value is missing whatever the minimum. The too-long action may be null, as it
            // is for descriptions, so it is invoked only when given.
            if (value == 0) missing();
            else if (value < min) tooShort();
            else if (value > max) tooLong?.Invoke();
        }
    }
}
