using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>An attribute name and value that the AI read from an article's descriptions.</summary>
    public class ExtractedAttribute
    {
        public string Name { get; set; } = "";
        public string Wert { get; set; } = "";
    }

    /// <summary>The plain logic of the content planner, the attribute extractor and the category images.</summary>
    public static class ContentTools
    {
        /// <summary>The variables of the "blog" profile for a topic in a category.</summary>
        public static Dictionary<string, string> BlogVariables(string thema, string kategorie, IEnumerable<string> artikelNamen, int wortanzahl) => new()
        {
            ["thema"] = thema?.Trim() ?? "",
            ["kategorie"] = kategorie ?? "",
            ["artikel"] = string.Join(", ", artikelNamen.Take(20)),
            ["wortanzahl"] = wortanzahl.ToString()
        };

        /// <summary>
        /// Reads the AI's attribute reply: a JSON array or object of {name, wert} (also "value"), or
        /// "Name: Wert" lines; code fences and list markers are ignored, empty names dropped.
        /// </summary>
        public static List<ExtractedAttribute> ParseAttributes(string reply)
        {
            var text = Regex.Replace(reply ?? "", @"^\s*```(?:json)?|```\s*$", "", RegexOptions.Multiline).Trim();
            try
            {
                using var doc = JsonDocument.Parse(text);
                var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
                string Field(JsonElement e, params string[] names) =>
                    names.Select(n => e.TryGetProperty(n, out var v) ? v.ToString() : null).FirstOrDefault(v => v != null) ?? "";
                return items.Where(e => e.ValueKind == JsonValueKind.Object)
                    .Select(e => new ExtractedAttribute { Name = Field(e, "name", "Name").Trim(), Wert = Field(e, "wert", "Wert", "value").Trim() })
                    .Where(a => a.Name.Length > 0).ToList();
            }
            catch (JsonException)
            {
                return text.Split('\n')
                    .Select(l => Regex.Match(l, @"^\s*(?:[-*•]\s*)?([^:]{1,60}):\s*(.+?)\s*$"))
                    .Where(m => m.Success)
                    .Select(m => new ExtractedAttribute { Name = m.Groups[1].Value.Trim(), Wert = m.Groups[2].Value })
                    .ToList();
            }
        }

        /// <summary>The attributes as "Name: Wert" lines, as they are copied.</summary>
        public static string FormatAttributes(IEnumerable<ExtractedAttribute> attributes) =>
            string.Join(Environment.NewLine, attributes.Select(a => $"{a.Name}: {a.Wert}"));

        private const string LinkBlockHeadings = "passend dazu|ähnliche produkte|verwandte artikel|das könnte sie auch interessieren";

        /// <summary>The links of an HTML text: target and anchor text without tags.</summary>
        public static List<ExistingLinkInfo> ExtractLinks(string html) =>
            Regex.Matches(html ?? "", @"<a\s[^>]*href=""([^""]*)""[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Select(m => new ExistingLinkInfo { Url = m.Groups[1].Value, AnchorText = Regex.Replace(m.Groups[2].Value, "<[^>]+>", "").Trim() })
                .ToList();

        /// <summary>Removes a block of links under a heading such as "Passend dazu" (heading and list).</summary>
        public static string RemoveLinkBlock(string html) =>
            Regex.Replace(html ?? "", $@"\s*<h[2-4][^>]*>[^<]*(?:{LinkBlockHeadings})[^<]*</h[2-4]>\s*<(ul|ol)[^>]*>.*?</\1>", "",
                RegexOptions.IgnoreCase | RegexOptions.Singleline).Trim();

        /// <summary>A category name as file name: characters a file name cannot hold become "_" ("Lampen/Leuchten" → "Lampen_Leuchten").</summary>
        public static string SafeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
            var safe = new string((name ?? "").Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
            return safe.Length == 0 ? "Kategorie" : safe;
        }
    }
}
