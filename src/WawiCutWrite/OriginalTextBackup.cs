/*
 * Plain data classes for backing up an article's texts per language, platform and shop. Each
 * backup holds a list of labelled versions with their descriptions, title tag, meta description
 * and optional analysis data.
 */
using System.Text.Json;

namespace BelnoTo.WawiCutWrite
{
    [Serializable]
    public class OriginalTextBackup
    {
        public string Artikelnummer { get; set; } = "";
        public int KSprache { get; set; }
        public int KPlattform { get; set; }
        public int KShop { get; set; }
        public string LastDisplayedVersionLabel { get; set; } = "";
        public string LastSavedVersionLabel { get; set; } = "";
        public DateTime BackupTimestamp { get; set; }
        /// <summary>
        /// The list starts empty, so a new backup never has a null Versions list.
        /// </summary>
        public List<OriginalTextVersion> Versions { get; set; } = new List<OriginalTextVersion>();
    }

    [Serializable]
    public class OriginalTextVersion
    {
        public string VersionLabel { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public string ShortDescription { get; set; } = "";
        public string LongDescription { get; set; } = "";
        public string TitleTag { get; set; } = "";
        public string MetaDescription { get; set; } = "";
        public string AnalysisJson { get; set; } = ""; // Serialisierte Analyse fuer diese Version
        /// <summary>
        /// The analysis's overall score is kept next to its serialised form.
        /// </summary>
        public int AnalysisGesamtScore { get; set; }
        /// <summary>
        /// This is nullable, unlike Timestamp, so a version can carry no analysis time.
        /// </summary>
        public DateTime? AnalysisTimestamp { get; set; }
    }
}
