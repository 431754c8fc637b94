namespace BelnoTo.WawiCutWrite
{
    /// <summary>A language (or other id/name pair) in a filter ComboBox.</summary>
    public class FilterItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }

    /// <summary>An output channel: JTL-Wawi (Plattform 1, Shop 0) or a shop (Plattform 2) with its base URL.</summary>
    public class OutputChannelItem
    {
        public string Name { get; set; } = "";
        public int Plattform { get; set; }
        public int Shop { get; set; }
        public string ShopBaseUrl { get; set; } = "";
        public override string ToString() => Name;
    }

    /// <summary>An article of the current category that may be linked from the category text.</summary>
    public class LinkableArticle
    {
        public int KArtikel { get; set; }
        public string Artikelnummer { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kurzbeschreibung { get; set; } = "";
        public string Hersteller { get; set; } = "";
        public bool IsSelected { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>A link found in a text: its target and anchor text.</summary>
    public class ExistingLinkInfo
    {
        public string Url { get; set; } = "";
        public string AnchorText { get; set; } = "";
    }

    /// <summary>What the category analysis found: subcategories, secondary keywords, top manufacturers.</summary>
    public class CategoryAnalysisResult
    {
        public List<string> SubcategoryNames { get; set; } = new();
        public List<string> NebenKeywords { get; set; } = new();
        public List<string> TopHersteller { get; set; } = new();

        private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
        { "und", "oder", "mit", "ohne", "für", "fuer", "von", "aus", "der", "die", "das", "set", "stück", "stk", "inkl" };

        /// <summary>
        /// Analyses a category from its subcategories and articles: manufacturers by article count
        /// (at most 5), and the words of the article names that recur in at least two articles and
        /// are neither the category's nor a manufacturer's name, most frequent first (at most 8).
        /// </summary>
        public static CategoryAnalysisResult Analyse(string categoryName, IEnumerable<string> subcategoryNames, IReadOnlyCollection<LinkableArticle> articles)
        {
            var hersteller = articles.Where(a => !string.IsNullOrWhiteSpace(a.Hersteller))
                .GroupBy(a => a.Hersteller.Trim()).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
            var excluded = new HashSet<string>(StopWords, StringComparer.OrdinalIgnoreCase);
            foreach (var word in hersteller.Append(categoryName ?? "").SelectMany(Words)) excluded.Add(word);
            var keywords = articles
                .SelectMany(a => Words(a.Name).Distinct(StringComparer.OrdinalIgnoreCase))
                .Where(w => w.Length >= 4 && !excluded.Contains(w) && !w.Any(char.IsDigit))
                .GroupBy(w => w, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() >= 2)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                .Select(g => g.Key).Take(8).ToList();
            return new CategoryAnalysisResult { SubcategoryNames = subcategoryNames.ToList(), TopHersteller = hersteller.Take(5).ToList(), NebenKeywords = keywords };
        }

        private static IEnumerable<string> Words(string text) =>
            System.Text.RegularExpressions.Regex.Matches(text ?? "", @"[\p{L}\p{N}]+(?:-[\p{L}\p{N}]+)*").Select(m => m.Value);
    }

    /// <summary>The reply of the 10-criteria content analysis (quality_10criteria).</summary>
    public class AiContentExpertenResult
    {
        public AiContentKriterien kriterien { get; set; }

        /// <summary>The ten criteria with their labels, A-G the system score, H-J the publish score.</summary>
        public List<(string Label, AiContentKriterium Kriterium)> Alle() => kriterien == null ? new() : new()
        {
            ("Experience", kriterien.experience), ("Expertise", kriterien.expertise), ("Authority", kriterien.authority),
            ("Trust", kriterien.trust), ("SEO", kriterien.seo), ("GEO/AI", kriterien.geo_ai), ("Originalität", kriterien.originalitaet),
            ("Natürlichkeit", kriterien.natuerlichkeit), ("Lesefluss", kriterien.lesefluss), ("Redaktionsreife", kriterien.redaktionsreife)
        };

        /// <summary>Sum of the ten scores (each 0-10, clamped; a missing one counts 0): 0-100.</summary>
        public int GesamtScore() => Alle().Sum(k => Math.Clamp(k.Kriterium?.score ?? 0, 0, 10));

        /// <summary>The system score (criteria A-G) as 0-100.</summary>
        public int SystemScore() => (int)Math.Round(Alle().Take(7).Sum(k => Math.Clamp(k.Kriterium?.score ?? 0, 0, 10)) * 100 / 70.0);

        public class AiContentKriterien
        {
            public AiContentKriterium experience { get; set; }
            public AiContentKriterium expertise { get; set; }
            public AiContentKriterium authority { get; set; }
            public AiContentKriterium trust { get; set; }
            public AiContentKriterium seo { get; set; }
            public AiContentKriterium geo_ai { get; set; }
            public AiContentKriterium originalitaet { get; set; }
            public AiContentKriterium natuerlichkeit { get; set; }
            public AiContentKriterium lesefluss { get; set; }
            public AiContentKriterium redaktionsreife { get; set; }
        }

        public class AiContentKriterium
        {
            public string zitat { get; set; } = "";
            public string kommentar { get; set; } = "";
            public int? score { get; set; }
        }
    }
}
