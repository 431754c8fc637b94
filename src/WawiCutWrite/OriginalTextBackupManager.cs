/*
 * Keeps a text history per item, language, platform and shop, one XML file each, in a folder under
 * the user's application data that is created when the class is first used. SaveBackup stores an
 * entry labelled "Original" only when the history is empty. SaveKiVersion appends "Version N"
 * entries unless the same texts are already stored. The analysis, tracking and delete methods
 * change entries in a file that already exists. Every write reads the whole file, changes the
 * deserialized object and serializes it back over the file, while LoadBackup, GetVersions and
 * LoadVersionTracking only read.
 */
using BelnoTo.WawiCutWrite.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Verwaltet Versionshistorie: pro Artikel alle Versionen (Original, Version 1…n).
    /// Backup-Datei je Artikel-ID+Sprache(+Plattform+Shop).
    /// </summary>
    public static class OriginalTextBackupManager
    {
        /// <summary>
        /// Folder holding every history file; each path is built by combining it with
        /// GetBackupFileName.
        /// </summary>
        private static readonly string BackupPath;

        static OriginalTextBackupManager()
        {
            BackupPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WawiCut",
                "OriginalTextBackups");

            // Runs once, on first use of the class, and does nothing if the folder already exists,
            // so the methods that test File.Exists need not create it.
            Directory.CreateDirectory(BackupPath);
        }

        public static void SaveBackup(string artikelnummer, int kSprache, int kPlattform, int kShop, 
            string shortDesc, string longDesc, string titleTag, string metaDesc)
        {
            var existing = LoadBackup(artikelnummer, kSprache, kPlattform, kShop);
            // A missing or unreadable file gives null here, so the Original entry is written; any
            // existing history, even one without an Original entry, is left unchanged.
            if (existing?.Versions != null && existing.Versions.Count > 0)
                return;

            SaveVersion(artikelnummer, kSprache, kPlattform, kShop, shortDesc, longDesc, titleTag, metaDesc, "Original");
        }

        public static void SaveKiVersion(string artikelnummer, int kSprache, int kPlattform, int kShop,
            string shortDesc, string longDesc, string titleTag, string metaDesc)
        {
            var existing = LoadBackup(artikelnummer, kSprache, kPlattform, kShop);
            if (existing?.Versions != null && existing.Versions.Count > 0)
            {
                // Texts are compared trimmed with null read as "", so "  Text " and "Text" count
                // as equal; a match with any stored entry, Original included, ends the call
                // without appending.
                var newSd = shortDesc?.Trim() ?? "";
                var newLd = longDesc?.Trim() ?? "";
                var newTitle = titleTag?.Trim() ?? "";
                var newMeta = metaDesc?.Trim() ?? "";
                foreach (var v in existing.Versions)
                {
                    if ((v.ShortDescription?.Trim() ?? "") == newSd &&
                        (v.LongDescription?.Trim() ?? "") == newLd &&
                        (v.TitleTag?.Trim() ?? "") == newTitle &&
                        (v.MetaDescription?.Trim() ?? "") == newMeta)
                        return;
                }
            }

            // The number follows the highest "Version N" kept, so with "Original", "Version 1" and
            // "Version 2" stored the new label is "Version 3", also after old entries were dropped.
            int versionCount = 0;
            if (existing?.Versions != null)
                versionCount = existing.Versions.Select(v => int.TryParse(v.VersionLabel.Replace("Version ", ""), out var n) ? n : 0).DefaultIfEmpty(0).Max();
            string label = $"Version {versionCount + 1}";

            SaveVersion(artikelnummer, kSprache, kPlattform, kShop, shortDesc, longDesc, titleTag, metaDesc, label);
        }

        /// <summary>
        /// Appends one entry with the given label to the file for the key, creating the history
        /// when no file exists; errors are logged and not passed on, so callers cannot tell whether
        /// the entry was written.
        /// </summary>
        private static void SaveVersion(string artikelnummer, int kSprache, int kPlattform, int kShop,
            string shortDesc, string longDesc, string titleTag, string metaDesc, string label)
        {
            try
            {
                var fileName = GetBackupFileName(artikelnummer, kSprache, kPlattform, kShop);
                var filePath = Path.Combine(BackupPath, fileName);

                OriginalTextBackup backup;
                // An existing file is read whole so the new entry goes after the earlier ones,
                // which keeps entries in the order they were saved, oldest first.
                if (File.Exists(filePath))
                {
                    using (var reader = new StreamReader(filePath))
                    {
                        var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                        backup = (OriginalTextBackup)serializer.Deserialize(reader);
                    }
                }
                else
                {
                    // Only a new history gets the key values; an existing file keeps the ones it
                    // was written with.
                    backup = new OriginalTextBackup
                    {
                        Artikelnummer = artikelnummer,
                        KSprache = kSprache,
                        KPlattform = kPlattform,
                        KShop = kShop
                    };
                }

                // Null texts are stored as "", which lets SaveAnalysisToVersion match them against
                // null arguments that it also turns into "".
                backup.Versions.Add(new OriginalTextVersion
                {
                    Timestamp = DateTime.Now,
                    VersionLabel = label,
                    ShortDescription = shortDesc ?? "",
                    LongDescription = longDesc ?? "",
                    TitleTag = titleTag ?? "",
                    MetaDescription = metaDesc ?? ""
                });
                backup.BackupTimestamp = DateTime.Now;

                // Each call adds one entry, so removing index 0 keeps at most 20; the removed
                // entry is the oldest, which may be the Original one.
                if (backup.Versions.Count > 20)
                    backup.Versions.RemoveAt(0);

                // StreamWriter truncates the file, so the whole history is rewritten each time.
                using (var writer = new StreamWriter(filePath))
                {
                    var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                    serializer.Serialize(writer, backup);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Fehler beim Speichern des Text-Backups: " + ex.Message, 1, "", ex, "Methode: SaveVersion", "Klasse: OriginalTextBackupManager", "");
            }
        }

        /// <summary>
        /// Removes the entry whose label and timestamp both match and rewrites the file; nothing is
        /// written when the file is missing or no entry matches.
        /// </summary>
        public static void DeleteVersion(string artikelnummer, int kSprache, int kPlattform, int kShop, string versionLabel, DateTime timestamp)
        {
            try
            {
                var fileName = GetBackupFileName(artikelnummer, kSprache, kPlattform, kShop);
                var filePath = Path.Combine(BackupPath, fileName);

                if (!File.Exists(filePath)) return;

                OriginalTextBackup backup;
                using (var reader = new StreamReader(filePath))
                {
                    var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                    backup = (OriginalTextBackup)serializer.Deserialize(reader);
                }

                if (backup?.Versions == null) return;

                // Only the first entry equal in both label and timestamp is removed.
                var versionToDelete = backup.Versions.FirstOrDefault(v => v.VersionLabel == versionLabel && v.Timestamp == timestamp);
                if (versionToDelete != null)
                {
                    backup.Versions.Remove(versionToDelete);
                    
                    // Renummerieren falls nötig (außer für "Original")
                    int counter = 1;
                    // Entries other than Original are relabelled in list order, so from Original,
                    // Version 1, Version 2 and Version 3, deleting Version 2 leaves Original,
                    // Version 1 and Version 2, and SaveKiVersion then continues at Version 3.
                    foreach (var v in backup.Versions)
                    {
                        if (v.VersionLabel != "Original")
                        {
                            v.VersionLabel = $"Version {counter}";
                            counter++;
                        }
                    }

                    using (var writer = new StreamWriter(filePath))
                    {
                        var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                        serializer.Serialize(writer, backup);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Fehler beim Löschen einer Text-Version: " + ex.Message, 1, "", ex, "Methode: DeleteVersion", "Klasse: OriginalTextBackupManager", "");
            }
        }

        /// <summary>
        /// Löscht alle Versionshistorie-Dateien, deren Artikelnummer mit dem Prefix beginnt.
        /// </summary>
        public static void DeleteAllVersionsForPrefix(string artikelnummerPrefix)
        {
            // An empty prefix would turn the pattern into "*.xml" and match every file, so the
            // call ends here.
            if (string.IsNullOrEmpty(artikelnummerPrefix)) return;
            try
            {
                if (!Directory.Exists(BackupPath)) return;
                // The prefix goes into the search pattern as given, so each history file whose
                // name starts with it matches, whatever its language, platform or shop.
                var files = Directory.EnumerateFiles(BackupPath, artikelnummerPrefix + "*.xml");
                foreach (var f in files)
                {
                    // A file that cannot be deleted is skipped so the rest are still removed;
                    // failures are not reported.
                    try { File.Delete(f); } catch { /* nächste Datei */ }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Löscht alle Backup-Dateien zu diesem Prefix, deren Base nicht in keepArtikelnummern ist.
        /// </summary>
        public static void DeleteVersionsForPrefixExcept(string artikelnummerPrefix, IEnumerable<string> keepArtikelnummern)
        {
            if (string.IsNullOrEmpty(artikelnummerPrefix)) return;
            try
            {
                if (!Directory.Exists(BackupPath)) return;
                // Comparison ignores case; a null keep list deletes every file matching the
                // prefix. Keep entries are compared in the file name's form.
                var keepSet = new HashSet<string>((keepArtikelnummern ?? Array.Empty<string>()).Select(SafeArtikelnummer), StringComparer.OrdinalIgnoreCase);
                var files = Directory.EnumerateFiles(BackupPath, artikelnummerPrefix + "*.xml");
                foreach (var f in files)
                {
                    var fileName = Path.GetFileName(f);
                    // The base is the file name before the first "_S": "A_1_S1_P2_SH3.xml" gives
                    // "A_1". Names without "_S" are left in place.
                    int sIdx = fileName.IndexOf("_S", StringComparison.Ordinal);
                    if (sIdx < 0) continue;
                    var baseName = fileName.Substring(0, sIdx);
                    // Only the base is checked, so every language, platform and shop file of a
                    // kept item survives.
                    if (!keepSet.Contains(baseName))
                    {
                        try { File.Delete(f); } catch { /* nächste Datei */ }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Speichert Analyse-Ergebnisse (JSON) in die zu den Texten passende Version des Backups, sonst in die letzte.
        /// </summary>
        public static void SaveAnalysisToVersion(string artikelnummer, int kSprache, int kPlattform, int kShop,
            string shortDesc, string longDesc, string titleTag, string metaDesc,
            string analysisJson, int gesamtScore)
        {
            try
            {
                var fileName = GetBackupFileName(artikelnummer, kSprache, kPlattform, kShop);
                var filePath = Path.Combine(BackupPath, fileName);
                // Without a file there is no history to attach the result to, so it is dropped.
                if (!File.Exists(filePath)) return;

                OriginalTextBackup backup;
                using (var reader = new StreamReader(filePath))
                {
                    var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                    backup = (OriginalTextBackup)serializer.Deserialize(reader);
                }
                if (backup?.Versions == null || backup.Versions.Count == 0) return;

                // Finde die passende Version anhand der Texte (nicht nur Versions.Last())
                OriginalTextVersion targetVersion = null;
                
                // Suche von hinten (neuste Versionen sind am Ende)
                for (int i = backup.Versions.Count - 1; i >= 0; i--)
                {
                    var v = backup.Versions[i];
                    // Comparison is exact and untrimmed, with null arguments read as ""; searching
                    // from the end picks the newest entry holding these texts.
                    if (v.ShortDescription == (shortDesc ?? "") &&
                        v.LongDescription == (longDesc ?? "") &&
                        v.TitleTag == (titleTag ?? "") &&
                        v.MetaDescription == (metaDesc ?? ""))
                    {
                        targetVersion = v;
                        break;
                    }
                }

                // Falls nichts Passendes gefunden wird, weise der letzten Version zu (Fallback)
                if (targetVersion == null)
                {
                    // When no entry holds these texts, the result goes to the last entry, the
                    // newest one.
                    targetVersion = backup.Versions.Last();
                }

                // These values replace any earlier analysis of the entry; errors in this method
                // are swallowed without logging.
                targetVersion.AnalysisJson = analysisJson ?? "";
                targetVersion.AnalysisGesamtScore = gesamtScore;
                targetVersion.AnalysisTimestamp = DateTime.Now;

                using (var writer = new StreamWriter(filePath))
                {
                    var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                    serializer.Serialize(writer, backup);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null both for a missing file and for one that fails to read, the latter logged,
        /// so callers cannot tell the two apart.
        /// </summary>
        public static OriginalTextBackup LoadBackup(string artikelnummer, int kSprache, int kPlattform, int kShop)
        {
            try
            {
                var fileName = GetBackupFileName(artikelnummer, kSprache, kPlattform, kShop);
                var filePath = Path.Combine(BackupPath, fileName);

                if (File.Exists(filePath))
                {
                    using (var reader = new StreamReader(filePath))
                    {
                        var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                        return (OriginalTextBackup)serializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Fehler beim Laden des Original-Text-Backups: " + ex.Message, 1, "", ex, "Methode: LoadBackup", "Klasse: OriginalTextBackupManager", "");
            }

            return null;
        }

        /// <summary>
        /// Merkt sich die zuletzt angezeigte Version und welche davon beim Fokusverlust zuletzt als Input gespeichert wurde.
        /// </summary>
        public static void SaveVersionTracking(string artikelnummer, int kSprache, int kPlattform, int kShop,
            string displayedLabel, string savedLabel)
        {
            try
            {
                var fileName = GetBackupFileName(artikelnummer, kSprache, kPlattform, kShop);
                var filePath = Path.Combine(BackupPath, fileName);
                if (!File.Exists(filePath)) return;

                OriginalTextBackup backup;
                using (var reader = new StreamReader(filePath))
                {
                    var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                    backup = (OriginalTextBackup)serializer.Deserialize(reader);
                }
                if (backup == null) return;

                // Labels are stored only in a history that already exists; null becomes "" and
                // errors are ignored.
                backup.LastDisplayedVersionLabel = displayedLabel ?? "";
                backup.LastSavedVersionLabel = savedLabel ?? "";

                using (var writer = new StreamWriter(filePath))
                {
                    var serializer = new XmlSerializer(typeof(OriginalTextBackup));
                    serializer.Serialize(writer, backup);
                }
            }
            catch { }
        }

        /// <summary>
        /// Liefert die zuletzt angezeigte Version und welche davon beim letzten Fokusverlust als Input gespeichert wurde.
        /// </summary>
        public static (string displayedLabel, string savedLabel) LoadVersionTracking(string artikelnummer, int kSprache, int kPlattform, int kShop)
        {
            var backup = LoadBackup(artikelnummer, kSprache, kPlattform, kShop);
            // No history, or an unreadable one, yields two empty labels.
            if (backup == null) return ("", "");
            return (backup.LastDisplayedVersionLabel ?? "", backup.LastSavedVersionLabel ?? "");
        }

        public static List<OriginalTextVersion> GetVersions(string artikelnummer, int kSprache, int kPlattform, int kShop)
        {
            var backup = LoadBackup(artikelnummer, kSprache, kPlattform, kShop);
            if (backup?.Versions == null || backup.Versions.Count == 0)
                return new List<OriginalTextVersion>();
            // A new list is returned and its entries come from a fresh read, so changing them does
            // not touch the file.
            return new List<OriginalTextVersion>(backup.Versions);
        }

        /// <summary>
        /// The sanitized item number comes first and the keys follow from "_S" on, which the
        /// prefix-based delete methods rely on to find and split file names.
        /// </summary>
        private static string GetBackupFileName(string artikelnummer, int kSprache, int kPlattform, int kShop)
        {
            // "A/1" with language 1, platform 2, shop 3 gives "A_1_S1_P2_SH3.xml".
            return $"{SafeArtikelnummer(artikelnummer)}_S{kSprache}_P{kPlattform}_SH{kShop}.xml";
        }

        /// <summary>
        /// Separators, colons and other characters not allowed in a file name become "_", so the
        /// item number cannot point into other folders or form an invalid name.
        /// </summary>
        private static string SafeArtikelnummer(string artikelnummer) =>
            string.Join("_", artikelnummer.Replace("/", "_").Replace("\\", "_").Replace(":", "_").Split(Path.GetInvalidFileNameChars()));
    }
}
