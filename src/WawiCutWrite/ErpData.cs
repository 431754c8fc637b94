/*
 * Read and write helpers over the ERP's SQL Server tables, all run synchronously on a connection
 * passed in, which none of them opens or closes. Article and category texts are keyed by language,
 * platform and shop; platform 1 with shop 0 holds the JTL-Wawi texts and platform 2 with a shop id
 * holds a shop's texts. Several queries fall back to the JTL-Wawi row or to the article number
 * when the channel has no name. Link candidates get a base score from ScoreLinkCandidate that
 * LinkingService then adjusts by past usage, and article URLs are built from the shop address and
 * ArticleUrl's slug.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>An article's texts in tArtikelBeschreibung for one language, platform and shop.</summary>
    public class ArticleTexts
    {
        /// <summary>
        /// All defaults are empty strings, so the no-row result of LoadArticleTexts holds no nulls.
        /// </summary>
        public string Name { get; set; } = "";
        public string Kurzbeschreibung { get; set; } = "";
        public string Beschreibung { get; set; } = "";
        public string TitleTag { get; set; } = "";
        public string MetaDescription { get; set; } = "";
    }

    /// <summary>
    /// The ERP reads the article tabs share: output channels, languages, article search, an article's
    /// texts, manufacturer and categories, the category tree and internal-link candidates.
    /// </summary>
    public static class ErpData
    {
        public static List<OutputChannelItem> LoadOutputChannels(SqlConnection conn)
        {
            // JTL-Wawi (platform 1, shop 0) always comes first, followed by the active shops as
            // platform 2, sorted by name.
            var channels = new List<OutputChannelItem> { new() { Plattform = 1, Shop = 0, Name = "JTL-Wawi" } };
            using var cmd = new SqlCommand("SELECT kShop, cName, cServerWeb FROM tShop WHERE nAktiv = 1 ORDER BY cName", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                channels.Add(new OutputChannelItem
                {
                    Plattform = 2, Shop = reader.GetInt32(0), Name = reader.GetString(1),
                    ShopBaseUrl = reader.IsDBNull(2) ? "" : reader.GetString(2)
                });
            return channels;
        }

        public static List<FilterItem> LoadLanguages(SqlConnection conn)
        {
            var languages = new List<FilterItem>();
            using var cmd = new SqlCommand("SELECT kSprache, cNameDeu FROM tSpracheUsed ORDER BY kSprache", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                languages.Add(new FilterItem { Id = reader.GetInt32(0), Name = reader.GetString(1) });
            return languages;
        }

        /// <summary>
        /// Articles whose number or name contains the search text (all when empty), at most <paramref name="top"/>,
        /// for the channel: a shop lists the articles assigned to it, JTL-Wawi those with a description;
        /// <paramref name="allChannels"/> lists every article, <paramref name="onlyActive"/> only active ones.
        /// </summary>
        public static List<ProductScanResult> SearchArticles(SqlConnection conn, string search, int kSprache, int kPlattform, int kShop,
            bool allChannels, bool onlyActive, int top = 200)
        {
            // The name comes from the channel row, else the JTL-Wawi row, else the article number.
            // Because AND binds tighter than OR, a row passes when allChannels is set, or the
            // channel is shop 0 and the article has a row for that platform, or the article is
            // assigned to the shop in tArtikelShop.
            string sql = @"
SELECT TOP (@top) a.kArtikel, a.cArtNr, COALESCE(ab.cName, ab_wawi.cName, a.cArtNr), ISNULL(ab.cKurzBeschreibung, ''), ISNULL(h.cName, '')
FROM tArtikel a
LEFT JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel AND ab.kSprache = @kSprache AND ab.kPlattform = @kPlattform AND ab.kShop = @kShop
LEFT JOIN tArtikelBeschreibung ab_wawi ON ab_wawi.kArtikel = a.kArtikel AND ab_wawi.kSprache = @kSprache AND ab_wawi.kPlattform = 1 AND ab_wawi.kShop = 0
LEFT JOIN tHersteller h ON h.kHersteller = a.kHersteller
WHERE (a.cArtNr LIKE @search OR COALESCE(ab.cName, ab_wawi.cName, '') LIKE @search)
  AND (@allChannels = 1 OR @kShop = 0 AND ab.kArtikel IS NOT NULL OR EXISTS (SELECT 1 FROM tArtikelShop ash WHERE ash.kArtikel = a.kArtikel AND ash.kShop = @kShop))
  AND (@onlyActive = 0 OR a.cAktiv = 'Y')
ORDER BY a.cArtNr";
            var result = new List<ProductScanResult>();
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@top", top);
            // Wrapped in % for a contains match; an empty or null search becomes "%%" and matches
            // every article.
            cmd.Parameters.AddWithValue("@search", $"%{search?.Trim()}%");
            cmd.Parameters.AddWithValue("@kSprache", kSprache);
            cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
            cmd.Parameters.AddWithValue("@kShop", kShop);
            cmd.Parameters.AddWithValue("@allChannels", allChannels);
            cmd.Parameters.AddWithValue("@onlyActive", onlyActive);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(new ProductScanResult
                {
                    KArtikel = reader.GetInt32(0), ArtNr = reader.GetString(1), Name = reader.GetString(2),
                    KurzBeschreibung = reader.GetString(3), Hersteller = reader.GetString(4)
                });
            return result;
        }

        /// <summary>The texts of one article; empty texts when it has no row for the channel and language.</summary>
        public static ArticleTexts LoadArticleTexts(SqlConnection conn, int kArtikel, int kSprache, int kPlattform, int kShop)
        {
            using var cmd = new SqlCommand(@"SELECT cName, cKurzBeschreibung, cBeschreibung, cTitleTag, cMetaDescription
FROM tArtikelBeschreibung WHERE kArtikel = @kArtikel AND kSprache = @kSprache AND kPlattform = @kPlattform AND kShop = @kShop", conn);
            cmd.Parameters.AddWithValue("@kArtikel", kArtikel);
            cmd.Parameters.AddWithValue("@kSprache", kSprache);
            cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
            cmd.Parameters.AddWithValue("@kShop", kShop);
            using var reader = cmd.ExecuteReader();
            // No row for that article, language, platform and shop gives empty texts.
            if (!reader.Read()) return new ArticleTexts();
            // Reads NULL columns as empty strings.
            string Text(int i) => reader.IsDBNull(i) ? "" : reader.GetString(i);
            return new ArticleTexts { Name = Text(0), Kurzbeschreibung = Text(1), Beschreibung = Text(2), TitleTag = Text(3), MetaDescription = Text(4) };
        }

        /// <summary>Writes an article's texts (UPDATE of its row); false when no row was affected.</summary>
        public static bool SaveArticleTexts(SqlConnection conn, int kArtikel, int kSprache, int kPlattform, int kShop, ArticleTexts texts)
        {
            // Only updates an existing row: cName is not written and nothing is inserted, so an
            // article without a row for that channel returns false.
            using var cmd = new SqlCommand(@"UPDATE tArtikelBeschreibung
SET cKurzBeschreibung = @kurz, cBeschreibung = @lang, cTitleTag = @title, cMetaDescription = @meta
WHERE kArtikel = @kArtikel AND kSprache = @kSprache AND kPlattform = @kPlattform AND kShop = @kShop", conn);
            cmd.Parameters.AddWithValue("@kurz", texts.Kurzbeschreibung ?? "");
            cmd.Parameters.AddWithValue("@lang", texts.Beschreibung ?? "");
            cmd.Parameters.AddWithValue("@title", texts.TitleTag ?? "");
            cmd.Parameters.AddWithValue("@meta", texts.MetaDescription ?? "");
            cmd.Parameters.AddWithValue("@kArtikel", kArtikel);
            cmd.Parameters.AddWithValue("@kSprache", kSprache);
            cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
            cmd.Parameters.AddWithValue("@kShop", kShop);
            return cmd.ExecuteNonQuery() > 0;
        }

        public static string GetHersteller(SqlConnection conn, int kArtikel)
        {
            using var cmd = new SqlCommand("SELECT h.cName FROM tArtikel a JOIN tHersteller h ON h.kHersteller = a.kHersteller WHERE a.kArtikel = @kArtikel", conn);
            cmd.Parameters.AddWithValue("@kArtikel", kArtikel);
            // ExecuteScalar gives null when there is no row, including an article without a
            // manufacturer because of the inner join; the result is then "".
            return cmd.ExecuteScalar()?.ToString() ?? "";
        }

        /// <summary>All categories (id → parent, name) for the language and channel.</summary>
        public static Dictionary<int, (int Parent, string Name)> LoadCategories(SqlConnection conn, int kSprache, int kShop)
        {
            // The name comes from the shop's row, else the JTL-Wawi row, else "Kategorie " plus
            // the id. Shop 0 lists categories that have a JTL-Wawi name row, and other shops those
            // linked in tKategorieShop. A NULL parent becomes 0, which marks a root.
            using var cmd = new SqlCommand(@"
SELECT k.kKategorie, ISNULL(k.kOberKategorie, 0), COALESCE(ks_shop.cName, ks_wawi.cName, 'Kategorie ' + CAST(k.kKategorie AS VARCHAR))
FROM tKategorie k
LEFT JOIN tKategorieSprache ks_shop ON ks_shop.kKategorie = k.kKategorie AND ks_shop.kSprache = @kSprache AND ks_shop.kPlattform = 2 AND ks_shop.kShop = @kShop
LEFT JOIN tKategorieSprache ks_wawi ON ks_wawi.kKategorie = k.kKategorie AND ks_wawi.kSprache = @kSprache AND ks_wawi.kPlattform = 1 AND ks_wawi.kShop = 0
WHERE (@kShop = 0 AND ks_wawi.kKategorie IS NOT NULL) OR EXISTS (SELECT 1 FROM tKategorieShop ksh WHERE ksh.kKategorie = k.kKategorie AND ksh.kShop = @kShop)", conn);
            cmd.Parameters.AddWithValue("@kSprache", kSprache);
            cmd.Parameters.AddWithValue("@kShop", kShop);
            var categories = new Dictionary<int, (int, string)>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) categories[reader.GetInt32(0)] = (reader.GetInt32(1), reader.GetString(2));
            return categories;
        }

        /// <summary>The category paths of an article, each from the top category down ("Leuchten > Tischleuchten").</summary>
        public static List<string> GetCategoryPaths(SqlConnection conn, int kArtikel, Dictionary<int, (int Parent, string Name)> categories)
        {
            var ids = new List<int>();
            using (var cmd = new SqlCommand("SELECT kKategorie FROM tKategorieArtikel WHERE kArtikel = @kArtikel", conn))
            {
                cmd.Parameters.AddWithValue("@kArtikel", kArtikel);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) ids.Add(reader.GetInt32(0));
            }
            // Category ids missing from the map give an empty path and are dropped.
            return ids.Select(id => string.Join(" > ", CategoryPath(categories, id))).Where(p => p.Length > 0).ToList();
        }

        /// <summary>The names from the top category down to <paramref name="kKategorie"/>.</summary>
        public static List<string> CategoryPath(Dictionary<int, (int Parent, string Name)> categories, int kKategorie)
        {
            var path = new List<string>();
            // Walks up by parent until the id is not in the map (0 for roots) or 20 steps are
            // taken, which bounds parent loops; e.g. 7 → 5 → 0 gives ["Lampen", "Tisch"].
            for (int id = kKategorie, guard = 0; categories.TryGetValue(id, out var c) && guard < 20; id = c.Parent, guard++)
                path.Insert(0, c.Name);
            return path;
        }

        /// <summary>
        /// Articles sharing a category with <paramref name="kArtikel"/> as link candidates with their shop URL,
        /// scored by shared categories and manufacturer and lowered by how often each was linked before.
        /// </summary>
        public static List<LinkCandidate> FindLinkCandidates(SqlConnection conn, int kArtikel, int kSprache, int kPlattform, int kShop, string shopBaseUrl, int max)
        {
            // x counts the categories each other article shares with the given one, and the self
            // join supplies the given article's own manufacturer. The inner join on
            // tArtikelBeschreibung keeps only articles with a row for the channel and language.
            // The manufacturer flag is 0 when either manufacturer is NULL.
            using var cmd = new SqlCommand(@"
SELECT a.kArtikel, a.cArtNr, ab.cName, ISNULL(ab.cKurzBeschreibung, ''), ISNULL(ab.cBeschreibung, ''), ISNULL(h.cName, ''),
       x.nGemeinsam, CASE WHEN a.kHersteller = self.kHersteller THEN 1 ELSE 0 END
FROM (SELECT other.kArtikel, COUNT(*) AS nGemeinsam
      FROM tKategorieArtikel mine
      JOIN tKategorieArtikel other ON other.kKategorie = mine.kKategorie AND other.kArtikel <> mine.kArtikel
      WHERE mine.kArtikel = @kArtikel
      GROUP BY other.kArtikel) x
JOIN tArtikel a ON a.kArtikel = x.kArtikel
JOIN tArtikel self ON self.kArtikel = @kArtikel
JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel AND ab.kSprache = @kSprache AND ab.kPlattform = @kPlattform AND ab.kShop = @kShop
LEFT JOIN tHersteller h ON h.kHersteller = a.kHersteller", conn);
            cmd.Parameters.AddWithValue("@kArtikel", kArtikel);
            cmd.Parameters.AddWithValue("@kSprache", kSprache);
            cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
            cmd.Parameters.AddWithValue("@kShop", kShop);
            var candidates = new List<LinkCandidate>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A NULL description name falls back to the article number, which is then used
                    // for the slug and the score as well.
                    var name = reader.IsDBNull(2) ? reader.GetString(1) : reader.GetString(2);
                    candidates.Add(new LinkCandidate
                    {
                        KArtikel = reader.GetInt32(0), Artikelnummer = reader.GetString(1), Name = name,
                        KurzBeschreibung = reader.GetString(3), LangBeschreibung = reader.GetString(4), Hersteller = reader.GetString(5),
                        ShopUrl = ArticleUrl(shopBaseUrl, name),
                        Score = LinkingService.AdjustScoreByUsage(ScoreLinkCandidate(reader.GetInt32(6), reader.GetInt32(7) == 1, name),
                            reader.GetInt32(0), kSprache, kPlattform, kShop)
                    });
                }
            }
            // All rows are read and scored before being sorted by score and cut to max.
            return candidates.OrderByDescending(c => c.Score).Take(max).ToList();
        }

        /// <summary>The articles of a category with short description (plain text) and manufacturer.</summary>
        public static List<LinkableArticle> LoadCategoryArticles(SqlConnection conn, int kKategorie, int kSprache)
        {
            // Uses only JTL-Wawi descriptions (platform 1, shop 0), falls back to the article
            // number for the name, and sorts by that name, which is the order the content planner
            // takes its first 10 from.
            using var cmd = new SqlCommand(@"
SELECT a.kArtikel, a.cArtNr, COALESCE(ab.cName, a.cArtNr), ISNULL(ab.cKurzBeschreibung, ''), ISNULL(h.cName, '')
FROM tKategorieArtikel ka
JOIN tArtikel a ON a.kArtikel = ka.kArtikel
LEFT JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel AND ab.kSprache = @kSprache AND ab.kPlattform = 1 AND ab.kShop = 0
LEFT JOIN tHersteller h ON h.kHersteller = a.kHersteller
WHERE ka.kKategorie = @kKategorie
ORDER BY COALESCE(ab.cName, a.cArtNr)", conn);
            cmd.Parameters.AddWithValue("@kKategorie", kKategorie);
            cmd.Parameters.AddWithValue("@kSprache", kSprache);
            var articles = new List<LinkableArticle>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                articles.Add(new LinkableArticle
                {
                    KArtikel = reader.GetInt32(0), Artikelnummer = reader.GetString(1), Name = reader.GetString(2),
                    Kurzbeschreibung = Regex.Replace(System.Net.WebUtility.HtmlDecode(Regex.Replace(reader.GetString(3), "<[^>]+>", " ")), @"\s+", " ").Trim(), Hersteller = reader.GetString(4)
                });
            return articles;
        }

        /// <summary>What the shop analysis needs of every article of the channel and language.</summary>
        public static List<ShopArticleFacts> LoadShopArticleFacts(SqlConnection conn, int kSprache, int kPlattform, int kShop)
        {
            // Covers only articles with a description row for the channel, and for a shop only
            // those assigned to it; the image count is a subquery, and NULL measures and barcodes
            // become 0 or "".
            using var cmd = new SqlCommand(@"
SELECT ISNULL(ab.cTitleTag, ''), ISNULL(ab.cMetaDescription, ''), ISNULL(ab.cKurzBeschreibung, ''), ISNULL(ab.cBeschreibung, ''),
       (SELECT COUNT(*) FROM tArtikelbildPlattform b WHERE b.kArtikel = a.kArtikel),
       ISNULL(a.cBarcode, ''), CASE WHEN ISNULL(a.kHersteller, 0) > 0 THEN 1 ELSE 0 END,
       ISNULL(a.fGewicht, 0), ISNULL(a.fLaenge, 0), ISNULL(a.fBreite, 0), ISNULL(a.fHoehe, 0)
FROM tArtikel a
JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel AND ab.kSprache = @kSprache AND ab.kPlattform = @kPlattform AND ab.kShop = @kShop
WHERE @kShop = 0 OR EXISTS (SELECT 1 FROM tArtikelShop ash WHERE ash.kArtikel = a.kArtikel AND ash.kShop = @kShop)", conn);
            cmd.Parameters.AddWithValue("@kSprache", kSprache);
            cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
            cmd.Parameters.AddWithValue("@kShop", kShop);
            // A 300-second timeout, since this reads every article of the channel at once.
            cmd.CommandTimeout = 300;
            var facts = new List<ShopArticleFacts>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                facts.Add(new ShopArticleFacts
                {
                    TitleTag = reader.GetString(0), MetaDescription = reader.GetString(1), Kurzbeschreibung = reader.GetString(2),
                    Beschreibung = reader.GetString(3), Bilder = reader.GetInt32(4), Ean = reader.GetString(5), HatHersteller = reader.GetInt32(6) == 1,
                    Gewicht = Convert.ToDecimal(reader[7]), Laenge = Convert.ToDecimal(reader[8]), Breite = Convert.ToDecimal(reader[9]), Hoehe = Convert.ToDecimal(reader[10])
                });
            return facts;
        }

        /// <summary>
        /// Base score of a link candidate: 40 per shared category, 20 for the same manufacturer, and
        /// 30 off for a name that looks like an article number (a poor anchor text).
        /// </summary>
        public static double ScoreLinkCandidate(int sharedCategories, bool sameManufacturer, string name) =>
            sharedCategories * 40 + (sameManufacturer ? 20 : 0) - (LinkingService.IsLikelyArticleNumber(name) ? 30 : 0);

        /// <summary>The article's shop URL: the shop address and the name as URL path ("ACME Lampe Ø 20" → /acme-lampe-20).</summary>
        public static string ArticleUrl(string shopBaseUrl, string name)
        {
            // Lower-cased first so that upper-case umlauts are transliterated as well; "Größe XL"
            // → "groesse xl".
            var slug = (name ?? "").ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
            // Every run of other characters becomes one hyphen, with hyphens trimmed at both ends,
            // so "groesse xl" → "groesse-xl".
            slug = Regex.Replace(slug, "[^a-z0-9]+", "-").Trim('-');
            // A trailing slash on the base is dropped; an empty base gives "/slug", and an empty
            // name ends the URL in "/".
            return $"{(shopBaseUrl ?? "").TrimEnd('/')}/{slug}";
        }
    }
}
