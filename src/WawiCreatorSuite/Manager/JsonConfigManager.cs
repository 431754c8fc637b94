/*
 * Reads the prompt settings from a JSON file under the user's AppData into a PromptSettings object
 * that starts from built-in defaults. It turns those settings plus one article's data into the
 * variable dictionary for the product text profiles, and it picks the short description profile.
 * SeoStrongTagHelper uses the same loader on every call, so it always sees the file's current
 * seoFettAktiv flag. Keys are read one by one with a type check, and a missing, blank or wrongly
 * typed value keeps the default.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    /// <summary>
    /// Reads the prompt settings that the PromptMaker tab saves in %AppData%\WawiCut\prompt.json.
    /// </summary>
    public static class JsonConfigManager
    {
        /// <summary>The saved prompt settings; a missing file or key leaves the PromptMaker's defaults.</summary>
        public class PromptSettings
        {
            /// <summary>The shop type ("expertise").</summary>
            public string Branche { get; set; } = "Allgemein";
            public string Schreibstil { get; set; } = "sachlich";
            public string Anrede { get; set; } = "Du-Form";
            public string Emoji { get; set; } = "Nein";
            public string Cta { get; set; } = "Kein Call-to-Action";
            public string Textformat { get; set; } = "Standard";
            /// <summary>
            /// Textlaenge becomes the wortanzahl variable and ShortDescLength becomes
            /// short_desc_length, both as decimal strings.
            /// </summary>
            public int Textlaenge { get; set; } = 400;
            public int ShortDescLength { get; set; } = 80;
            public string ShortDescFormat { get; set; } = "bullets";
            public bool SeoFettAktiv { get; set; }
            public bool GenerateLongDesc { get; set; } = true;
            public bool GenerateShortDesc { get; set; } = true;
            public bool GenerateTitleTag { get; set; } = true;
            public bool GenerateMetaDesc { get; set; } = true;
            public string SpezielleAnforderungen { get; set; } = "";

            /// <summary>
            /// The variables of the product profiles for one article (the set SettingsTab's prompt
            /// analysis builds); structure counts follow the text format's name.
            /// </summary>
            public Dictionary<string, string> ToProductVariables(string artikelname, string hersteller, List<string> kategorien,
                string kurzbeschreibung, string beschreibung, string technischeDaten = "", string linkKandidaten = "")
            {
                // Takes the number written before "Abs" in the format name; for example, "3
                // Absätze" yields "3". A format without it, such as "Standard", falls back to "4"
                // below.
                var absMatch = Regex.Match(Textformat, @"(\d+)\s*Abs");
                // These substring tests are case-sensitive. For example, "mit FAQ" or "mit Fragen"
                // sets faq_aktiv to "Ja", and "Tech-Daten" sets tech_aktiv to "Ja".
                bool mitFaq = Textformat.Contains("Fragen") || Textformat.Contains("FAQ");
                bool mitTech = Textformat.Contains("technische") || Textformat.Contains("Tech");
                // The first category is the main one and the rest are joined with commas; a null
                // list gives "(keine)" and an empty string. Empty name fields get placeholder
                // text. Both absatz_anzahl and h2_anzahl take the number found in the format.
                // verlinkung_aktiv is "Ja" only when link candidates were passed.
                return new Dictionary<string, string>
                {
                    ["artikelname"] = artikelname ?? "",
                    ["hersteller"] = string.IsNullOrEmpty(hersteller) ? "(unbekannt)" : hersteller,
                    ["hauptkategorie"] = kategorien?.FirstOrDefault() ?? "(keine)",
                    ["weitere_kategorien"] = string.Join(", ", kategorien?.Skip(1) ?? Enumerable.Empty<string>()),
                    ["kurzbeschreibung"] = string.IsNullOrEmpty(kurzbeschreibung) ? "(keine vorhanden)" : kurzbeschreibung,
                    ["beschreibung"] = string.IsNullOrEmpty(beschreibung) ? "(keine vorhanden)" : beschreibung,
                    ["technische_daten"] = technischeDaten,
                    ["link_kandidaten"] = linkKandidaten,
                    ["wortanzahl"] = Textlaenge.ToString(),
                    ["stil"] = Schreibstil,
                    ["anrede"] = Anrede,
                    ["emojis"] = Emoji,
                    ["cta"] = Cta,
                    ["expertise"] = Branche,
                    ["spezielle_anforderungen"] = SpezielleAnforderungen,
                    ["textformat"] = Textformat,
                    ["absatz_anzahl"] = absMatch.Success ? absMatch.Groups[1].Value : "4",
                    ["h2_anzahl"] = absMatch.Success ? absMatch.Groups[1].Value : "4",
                    ["faq_anzahl"] = "5",
                    ["faq_aktiv"] = mitFaq ? "Ja" : "Nein",
                    ["tech_aktiv"] = mitTech ? "Ja" : "Nein",
                    ["link_anzahl"] = "0",
                    ["link_modus"] = "automatisch",
                    ["verlinkung_aktiv"] = string.IsNullOrEmpty(linkKandidaten) ? "Nein" : "Ja",
                    ["short_desc_length"] = ShortDescLength.ToString(),
                };
            }
        }

        /// <summary>
        /// This is the same WawiCut folder that holds the trial database; the path is rebuilt on
        /// each access.
        /// </summary>
        public static string PromptJsonPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "prompt.json");

        /// <summary>
        /// The file is read and parsed again on every call, with no caching.
        /// </summary>
        public static PromptSettings LoadPromptSettingsFromJson()
        {
            var s = new PromptSettings();
            try
            {
                // A missing file returns the defaults directly, without throwing.
                if (!File.Exists(PromptJsonPath)) return s;
                using var doc = JsonDocument.Parse(File.ReadAllText(PromptJsonPath));
                var root = doc.RootElement;
                // Only non-blank strings are accepted, so an empty string in the file cannot clear
                // a default.
                string Text(string key, string fallback) =>
                    root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : fallback;
                // Only whole numbers that fit an int are accepted; for example, 400 is taken and
                // 400.5 keeps the fallback.
                int Number(string key, int fallback) => root.TryGetProperty(key, out var v) && v.TryGetInt32(out var n) ? n : fallback;
                // Only JSON true or false counts; a string such as "true" keeps the fallback.
                bool Flag(string key, bool fallback) =>
                    root.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : fallback;

                // The JSON keys differ from the property names; for example, expertise feeds
                // Branche and anredeform feeds Anrede.
                s.Branche = Text("expertise", s.Branche);
                s.Schreibstil = Text("schreibstil", s.Schreibstil);
                s.Anrede = Text("anredeform", s.Anrede);
                s.Emoji = Text("emoji", s.Emoji);
                s.Cta = Text("cta", s.Cta);
                s.Textformat = Text("textformat", s.Textformat);
                s.Textlaenge = Number("textlaenge", s.Textlaenge);
                s.ShortDescLength = Number("shortDescLength", s.ShortDescLength);
                s.ShortDescFormat = Text("shortDescFormat", s.ShortDescFormat);
                s.SeoFettAktiv = Flag("seoFettAktiv", s.SeoFettAktiv);
                s.GenerateLongDesc = Flag("generateLongDesc", s.GenerateLongDesc);
                s.GenerateShortDesc = Flag("generateShortDesc", s.GenerateShortDesc);
                s.GenerateTitleTag = Flag("generateTitleTag", s.GenerateTitleTag);
                s.GenerateMetaDesc = Flag("generateMetaDesc", s.GenerateMetaDesc);
                s.SpezielleAnforderungen = Text("spezielleAnforderungen", s.SpezielleAnforderungen);
            }
            catch (Exception)
            {
                // An unreadable file leaves the defaults.
            }
            // Malformed JSON fails in Parse before any key is read, so all defaults are returned.
            return s;
        }

        /// <summary>The short description's profile: prompt.json's format "fliesstext" has its own.</summary>
        public static string ResolveShortDescProfile(PromptSettings settings) =>
            settings.ShortDescFormat.Equals("fliesstext", StringComparison.OrdinalIgnoreCase) ? "product_short_fliesstext" : "product_short";
    }

    /// <summary>
    /// Marks the article name, manufacturer and categories once each with strong in the running text
    /// of a generated description, when prompt.json's seoFettAktiv asks for it.
    /// </summary>
    public static class SeoStrongTagHelper
    {
        /// <summary>
        /// The settings file is read on each call. Empty HTML, or a false or missing seoFettAktiv
        /// flag, returns the input unchanged.
        /// </summary>
        public static string ApplySeoStrongTags(string html, string artikelName, string kategorien, string hersteller)
        {
            if (string.IsNullOrWhiteSpace(html) || !JsonConfigManager.LoadPromptSettingsFromJson().SeoFettAktiv)
                return html;
            // The categories are split at ';', '>' and ','; for example, "Garten > Pflanzen;
            // Töpfe" gives three terms. Terms of two characters or fewer are dropped. Duplicates
            // are removed ignoring case, keeping the first, so the article name is tried before
            // the manufacturer and the categories.
            var terms = new[] { artikelName, hersteller }
                .Concat((kategorien ?? "").Split(new[] { ';', '>', ',' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .Where(t => !string.IsNullOrWhiteSpace(t) && t.Trim().Length > 2)
                .Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
            // Each term is marked at most once. A later term that occurs only inside a strong
            // added by an earlier term is left unmarked, because MarkFirst skips strong content.
            foreach (var term in terms)
                html = MarkFirst(html, term);
            return html;
        }

        /// <summary>Wraps the first occurrence of the term in running text (not in a heading, link or strong).</summary>
        private static string MarkFirst(string html, string term)
        {
            // The capturing group keeps the tags as their own elements. For example,
            // "<p>Hallo</p>" splits into "", "<p>", "Hallo", "</p>", "".
            var parts = Regex.Split(html, "(<[^>]+>)");
            int skip = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith("<"))
                {
                    // skip counts how deeply the current text is nested in strong, b, heading or
                    // link tags. The \b stops "<br>" and "<abbr>" from counting as b or a.
                    if (Regex.IsMatch(parts[i], @"^<(strong|b|h\d|a)\b", RegexOptions.IgnoreCase)) skip++;
                    else if (Regex.IsMatch(parts[i], @"^</(strong|b|h\d|a)\b", RegexOptions.IgnoreCase)) skip--;
                    continue;
                }
                // Match.Empty never succeeds, so skipped text is passed over. The lookarounds
                // require a whole-word match, so "Rose" is not found inside "Rosen". Regex.Escape
                // makes characters such as '+' or '(' in the term literal.
                var match = skip > 0 ? Match.Empty : Regex.Match(parts[i], $@"(?<!\w){Regex.Escape(term)}(?!\w)", RegexOptions.IgnoreCase);
                if (!match.Success) continue;
                // match.Value is used, so the casing in the text is kept even though the search
                // ignores case.
                parts[i] = parts[i].Substring(0, match.Index) + "<strong>" + match.Value + "</strong>" + parts[i].Substring(match.Index + match.Length);
                // Only the first usable occurrence is wrapped, then the parts are joined back
                // together.
                break;
            }
            return string.Concat(parts);
        }
    }
}
