/*
 * Compares a fixed list of ERP tables and columns with what INFORMATION_SCHEMA reports. Callers
 * fetch the existing tables and columns once with the two async queries and then call
 * ValidateTable for each entry of RequiredSchema. Each result carries a severity, a status text
 * and icon, and one detail line per missing column for display. All table and column names are
 * compared ignoring case.
 */
using Microsoft.Data.SqlClient;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Checks that the ERP tables and columns the program reads and writes exist. A missing table or
    /// critical column is Critical, a missing optional column a Warning.
    /// </summary>
    public static class DatabaseSchemaValidator
    {
        public enum IssueSeverity { OK, Warning, Critical }

        /// <summary>
        /// Copied into each result for display; the severity does not depend on it.
        /// </summary>
        public enum AccessMode { ReadOnly, ReadWrite }

        public class TableRequirement
        {
            public List<string> RequiredColumns { get; set; } = new();
            public List<string> OptionalColumns { get; set; } = new();
            public AccessMode AccessMode { get; set; }
            public List<string> AffectedModules { get; set; } = new();
        }

        public class TableValidationResult
        {
            public string TableName { get; set; } = "";
            public bool TableExists { get; set; }
            public IssueSeverity Severity { get; set; }
            public AccessMode AccessMode { get; set; }
            public List<string> AffectedModules { get; set; } = new();
            public List<string> MissingCriticalColumns { get; set; } = new();
            public List<string> MissingOptionalColumns { get; set; } = new();
            public string StatusText { get; set; } = "";
            public string StatusIcon { get; set; } = "";
            public string DetailText { get; set; } = "";
        }

        /// <summary>
        /// Parses the compact strings: modules split on exactly ", ", columns on commas with
        /// trimming and empties dropped, so "kArtikel, kShop" → [kArtikel, kShop] and an empty
        /// optional string → no columns.
        /// </summary>
        private static TableRequirement Table(AccessMode mode, string modules, string required, string optional = "") => new()
        {
            AccessMode = mode,
            AffectedModules = modules.Split(", ").ToList(),
            RequiredColumns = required.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            OptionalColumns = optional.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
        };

        /// <summary>The tables and columns of the program's SQL.</summary>
        public static readonly Dictionary<string, TableRequirement> RequiredSchema = new()
        {
            ["tArtikel"] = Table(AccessMode.ReadOnly, "Produkttexte, HTML-Bereinigung, Layout & Design, Shop-Analyse",
                "kArtikel, cArtNr, cAktiv", "kVaterArtikel, kHersteller, cBarcode, fGewicht, fLaenge, fBreite, fHoehe"),
            ["tArtikelbildPlattform"] = Table(AccessMode.ReadOnly, "Shop-Analyse", "kArtikel"),
            ["tArtikelBeschreibung"] = Table(AccessMode.ReadWrite, "Produkttexte, Produkttexte – Batch, HTML-Bereinigung, Layout & Design",
                "kArtikel, kSprache, kPlattform, kShop, cName, cBeschreibung, cKurzBeschreibung", "cTitleTag, cMetaDescription"),
            ["tArtikelShop"] = Table(AccessMode.ReadOnly, "Ausgabekanal-Filter", "kArtikel, kShop"),
            ["tHersteller"] = Table(AccessMode.ReadOnly, "Produkttexte, Kategorietexte", "kHersteller, cName"),
            ["tKategorie"] = Table(AccessMode.ReadOnly, "Kategorietexte, Bilder zu Kategorien, Content-Planer", "kKategorie, kOberKategorie", "nSort"),
            ["tKategorieArtikel"] = Table(AccessMode.ReadOnly, "Kategorietexte, interne Verlinkung", "kKategorie, kArtikel"),
            ["tKategorieSprache"] = Table(AccessMode.ReadWrite, "Kategorietexte", "kKategorie, kSprache, kPlattform, kShop, cName, cBeschreibung",
                "cTitleTag, cMetaDescription"),
            ["tKategorieShop"] = Table(AccessMode.ReadOnly, "Ausgabekanal-Filter", "kKategorie, kShop"),
            ["tShop"] = Table(AccessMode.ReadOnly, "Ausgabekanal-Filter", "kShop, cName, nAktiv", "cServerWeb"),
            ["tSpracheUsed"] = Table(AccessMode.ReadOnly, "Sprach-Filter", "kSprache, cNameDeu"),
        };

        public static async Task<HashSet<string>> GetExistingTablesAsync(SqlConnection conn)
        {
            // Names are not schema-qualified and views are listed too, so any object of that name
            // in any visible schema counts as the table.
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) tables.Add(reader.GetString(0));
            return tables;
        }

        public static async Task<Dictionary<string, HashSet<string>>> GetExistingColumnsAsync(SqlConnection conn)
        {
            // Column sets grouped by table name, case-insensitive at both levels.
            var columns = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand("SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (!columns.TryGetValue(reader.GetString(0), out var set))
                    columns[reader.GetString(0)] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(reader.GetString(1));
            }
            return columns;
        }

        public static TableValidationResult ValidateTable(string tableName, TableRequirement requirement,
            HashSet<string> existingTables, Dictionary<string, HashSet<string>> existingColumns)
        {
            // AffectedModules holds the same list object as the requirement, so a change to one
            // shows in the other.
            var result = new TableValidationResult
            {
                TableName = tableName,
                AccessMode = requirement.AccessMode,
                AffectedModules = requirement.AffectedModules,
                TableExists = existingTables.Contains(tableName)
            };
            // A missing table is Critical and skips the column checks, so both missing-column
            // lists stay empty.
            if (!result.TableExists)
            {
                result.Severity = IssueSeverity.Critical;
                result.StatusText = "Tabelle fehlt";
                result.StatusIcon = "❌";
                result.DetailText = $"Die Tabelle {tableName} fehlt. Betroffen: {string.Join(", ", result.AffectedModules)}";
                return result;
            }

            // An existing table with no column rows gets an empty set, so every listed column
            // counts as missing.
            var columns = existingColumns.GetValueOrDefault(tableName) ?? new HashSet<string>();
            result.MissingCriticalColumns = requirement.RequiredColumns.Where(c => !columns.Contains(c)).ToList();
            result.MissingOptionalColumns = requirement.OptionalColumns.Where(c => !columns.Contains(c)).ToList();
            // Any missing required column gives Critical, else any missing optional one Warning;
            // e.g. tShop lacking only cServerWeb → Warning, "1 optionale Spalte(n) fehlen".
            result.Severity = result.MissingCriticalColumns.Count > 0 ? IssueSeverity.Critical
                : result.MissingOptionalColumns.Count > 0 ? IssueSeverity.Warning : IssueSeverity.OK;
            (result.StatusText, result.StatusIcon) = result.Severity switch
            {
                IssueSeverity.Critical => ($"{result.MissingCriticalColumns.Count} kritische Spalte(n) fehlen", "❌"),
                IssueSeverity.Warning => ($"{result.MissingOptionalColumns.Count} optionale Spalte(n) fehlen", "⚠️"),
                _ => ("OK", "✅")
            };
            // Critical lines come before optional ones, one per line; the text is empty when the
            // table is OK.
            result.DetailText = string.Join("\n", result.MissingCriticalColumns.Select(c => $"Spalte {c} fehlt (kritisch)")
                .Concat(result.MissingOptionalColumns.Select(c => $"Spalte {c} fehlt (optional)")));
            return result;
        }
    }
}
