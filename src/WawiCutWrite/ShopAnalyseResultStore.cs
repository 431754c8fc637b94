/*
 * Holds the dashboard's analysis summary and stores it as an indented JSON file in a fixed folder
 * under the user's local application data. SaveResult replaces the whole file and LoadResult reads
 * it back, while StartScreenTab reads the same path to fill its gauges. Property names are written
 * as declared, so renaming a property makes older files load with that value at its default.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Simple data holder for shop analysis results that the start screen dashboard needs.
    /// </summary>
    public class ShopAnalyseResultData
    {
        public int GesamtScore { get; set; }
        public int SeoTextScore { get; set; }
        public int DatenScore { get; set; }
        public int ArtikelGesamt { get; set; }
        public DateTime Zeitstempel { get; set; }

        // Aggregated counts from analysis
        public int OhneTitle { get; set; }
        public int OhneMeta { get; set; }
        public int OhneKurzbeschreibung { get; set; }
        public int OhneLangbeschreibung { get; set; }
        public int OhneH2Tags { get; set; }
        public int OhneInterneLinks { get; set; }
        public int OhneFaq { get; set; }
        public int OhneBilder { get; set; }
        public int OhneEan { get; set; }
        public int OhneHersteller { get; set; }
        public int OhneGewicht { get; set; }
        public int OhneMasse { get; set; }
        public int TitleZuKurz { get; set; }
        public int TitleZuLang { get; set; }
        public int MetaZuKurz { get; set; }
        public int MetaZuLang { get; set; }
        public int KurzbeschreibungZuKurz { get; set; }
        public int LangbeschreibungZuKurz { get; set; }
        public int DuplicateTitleMeta { get; set; }
        /// <summary>
        /// Both default to empty, so a new instance has a non-null channel and language; the start
        /// screen checks Ausgabekanal for empty before showing it.
        /// </summary>
        public string Ausgabekanal { get; set; } = "";
        public string Sprache { get; set; } = "";
    }

    public static class ShopAnalyseResultStore
    {
        /// <summary>
        /// Creates the folder on every call when it is missing, so callers can write to the
        /// returned path at once.
        /// </summary>
        public static string GetResultFilePath()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WawiCreatorSuite");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return Path.Combine(folder, "shop_analyse_result.json");
        }

        /// <summary>Save results to JSON file.</summary>
        public static void SaveResult(ShopAnalyseResultData data)
        {
            string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(GetResultFilePath(), json);
        }

        /// <summary>Load results from JSON file, returns null if not found.</summary>
        public static ShopAnalyseResultData? LoadResult()
        {
            // Returns null when no file exists; a file whose JSON is just null also gives null,
            // and read or parse errors reach the caller.
            string path = GetResultFilePath();
            if (!File.Exists(path))
                return null;

            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ShopAnalyseResultData>(json);
        }
    }
}
