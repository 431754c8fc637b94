/*
 * Keeps one SEO result per item-number key in a dictionary that is read lazily from a single JSON
 * file under the user's application data and rewritten whole after every change. Each public
 * method calls LoadCacheIfNeeded first. Save replaces a whole entry, while UpdateAiContent and
 * UpdateWebsite each fill one lane of an entry and leave the other lane's fields as they were.
 * SaveToFile writes only after a successful load, so a file that could not be read is not
 * overwritten.
 */
using System;
using System.Collections.Generic;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Speichert SEO-Analyse-Ergebnisse pro Version eines Textes.
    /// </summary>
    public class SeoAnalysisEntry
    {
        /// <summary>Zeitpunkt der Analyse</summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>True wenn Expertenanalyse (alle 3 Lanes), false wenn nur Lane 1 (Inhalt/KI)</summary>
        public bool WasExpertenAnalyse { get; set; }

        // === Lane 1: Inhalt (KI) ===
        public int AiContentScore { get; set; } = -1; // -1 = nicht analysiert
        /// <summary>
        /// -1 marks a score not yet set, as for AiContentScore; the other scores here use the same
        /// default.
        /// </summary>
        public int AiContentGesamtScore { get; set; } = -1;
        public string AiContentFindingsJson { get; set; } = "";
        /// <summary>
        /// Lists start empty so a new entry serializes without nulls; the update methods may
        /// replace them.
        /// </summary>
        public List<SeoAnalysisCriterion> AiContentCriteria { get; set; } = new List<SeoAnalysisCriterion>();

        // === Lane 2: Technik (Website deterministisch + KI) ===
        
        // Teil A: SEO-Website
        public bool WebsiteAnalysisSuccess { get; set; }
        public string WebsiteErrorMessage { get; set; } = "";
        public int SeoWebsiteScore { get; set; } = -1;
        public List<SeoAnalysisCriterion> SeoWebsiteCriteria { get; set; } = new List<SeoAnalysisCriterion>();

        // Teil B: Technik (KI)
        public int AiTechnicalScore { get; set; } = -1;
        public List<SeoAnalysisCriterion> AiTechnicalCriteria { get; set; } = new List<SeoAnalysisCriterion>();
    }

    /// <summary>Ein einzelnes SEO-Bewertungskriterium mit Icon und Text.</summary>
    public class SeoAnalysisCriterion
    {
        public string Icon { get; set; } = "";
        public string Text { get; set; } = "";
        public bool IsOk { get; set; }
        public bool IsWarning { get; set; }
    }

    /// <summary>Verwaltet die SEO-Analyse-Ergebnisse pro Text-Version.</summary>
    public static class SeoAnalysisManager
    {
        private static readonly string FilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "seo_analysis.json");
        /// <summary>
        /// Load returns the cached object itself, so changes a caller makes to it reach the file
        /// with the next save of any entry.
        /// </summary>
        private static Dictionary<string, SeoAnalysisEntry> _cache = new Dictionary<string, SeoAnalysisEntry>();
        /// <summary>
        /// Set only after a successful read or when no file exists yet; it gates both loading and
        /// saving.
        /// </summary>
        private static bool _cacheLoaded = false;

        /// <summary>Speichert komplettes Analyse-Ergebnis für einen Text.</summary>
        public static void Save(string artikelnummer, SeoAnalysisEntry entry)
        {
            LoadCacheIfNeeded();
            
            // Eintrag auf den aktuellen Zeitpunkt setzen
            entry.Timestamp = DateTime.Now; 
            
            _cache[artikelnummer] = entry;
            SaveToFile();
        }

        /// <summary>Lädt das Analyse-Ergebnis für einen Text.</summary>
        public static SeoAnalysisEntry Load(string artikelnummer)
        {
            LoadCacheIfNeeded();
            return _cache.TryGetValue(artikelnummer, out var entry) ? entry : null;
        }

        /// <summary>Lane 1 aktualisieren (KI-Inhaltsanalyse).</summary>
        public static void UpdateAiContent(string artikelnummer, int score, int gesamtScore, string findingsJson,
            bool wasExperten, List<SeoAnalysisCriterion> criteria)
        {
            LoadCacheIfNeeded();
            // A missing entry is created with -1 scores, so the other lane reads as not analysed;
            // criteria and findings are stored as passed, null included.
            if (!_cache.TryGetValue(artikelnummer, out var entry))
            {
                entry = new SeoAnalysisEntry();
                _cache[artikelnummer] = entry;
            }
            entry.AiContentScore = score;
            entry.AiContentGesamtScore = gesamtScore;
            entry.AiContentFindingsJson = findingsJson;
            entry.WasExpertenAnalyse = wasExperten;
            entry.AiContentCriteria = criteria;
            entry.Timestamp = DateTime.Now;
            SaveToFile();
        }

        /// <summary>Lane 2 aktualisieren (Website + KI-Technik).</summary>
        public static void UpdateWebsite(string artikelnummer, bool success, string errorMessage,
            int seoWebsiteScore, List<SeoAnalysisCriterion> seoWebsiteCriteria,
            int aiTechnicalScore, List<SeoAnalysisCriterion> aiTechnicalCriteria)
        {
            LoadCacheIfNeeded();
            if (!_cache.TryGetValue(artikelnummer, out var entry))
            {
                entry = new SeoAnalysisEntry();
                _cache[artikelnummer] = entry;
            }
            entry.WebsiteAnalysisSuccess = success;
            entry.WebsiteErrorMessage = errorMessage ?? "";
            entry.SeoWebsiteScore = seoWebsiteScore;
            // Null lists are replaced by empty ones here.
            entry.SeoWebsiteCriteria = seoWebsiteCriteria ?? new List<SeoAnalysisCriterion>();
            entry.AiTechnicalScore = aiTechnicalScore;
            entry.AiTechnicalCriteria = aiTechnicalCriteria ?? new List<SeoAnalysisCriterion>();
            entry.Timestamp = DateTime.Now;
            SaveToFile();
        }

        private static void LoadCacheIfNeeded()
        {
            if (_cacheLoaded) return;
            try
            {
                // Creating the folder first lets the later write succeed on first use; with no
                // file yet the empty cache counts as loaded.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                if (System.IO.File.Exists(FilePath))
                {
                    string json = System.IO.File.ReadAllText(FilePath);
                    _cache = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, SeoAnalysisEntry>>(json)
                             ?? new Dictionary<string, SeoAnalysisEntry>();
                }
                _cacheLoaded = true;
            }
            catch
            {
                // On an unreadable file the cache starts empty and is not marked loaded: the next
                // call reads the file again, and nothing is saved over it until a read succeeds.
                _cache = new Dictionary<string, SeoAnalysisEntry>();
                Logging.Logger.WriteLog("Fehler beim Laden der SEO-Analyse-Datei. Ein neuer Cache wird erstellt.", 2, "", null, "Methode: LoadCacheIfNeeded", "Klasse: SeoAnalysisManager");
            }
        }

        private static void SaveToFile()
        {
            // Until a load succeeds, changes stay only in memory, and the reload on the next call
            // replaces the cache and drops them.
            if (!_cacheLoaded) return;
            try
            {
                // The whole dictionary is written indented and replaces the file's contents.
                string json = System.Text.Json.JsonSerializer.Serialize(_cache,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                Logging.Logger.WriteLog("Fehler beim Speichern der SEO-Analyse-Datei: " + ex.Message, 2, "", ex, "Methode: SaveToFile", "Klasse: SeoAnalysisManager", "");
            }
        }
    }
}
