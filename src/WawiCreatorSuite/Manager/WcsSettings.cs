/*
 * Stores which model identifier each product text profile uses and persists the four choices as
 * JSON under the roaming application data folder. The single instance is created and read from
 * disk on first access to Instance. Save writes the current properties back under the same
 * snake_case keys that Load reads, and GetModelForProfile maps profile names to these properties.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    public class WcsSettings
    {
        private static readonly object _lock = new();
        private static WcsSettings? _instance;

        // Folder (ApplicationData + "\WawiCut")
        private static readonly string SettingsPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WawiCut",
            "wcs_settings.json");

        /// <summary>
        /// These defaults apply when the file or a key is missing: short texts start on the sonnet
        /// identifier, the other three on haiku.
        /// </summary>
        public string ModelProductShort { get; set; } = "claude-sonnet";
        public string ModelProductLong { get; set; } = "claude-haiku";
        public string ModelProductTitle { get; set; } = "claude-haiku";
        public string ModelProductMeta { get; set; } = "claude-haiku";

        public const int ProfiWortFaktor = 3;

        public const string ModelHaiku  = "claude-haiku";
        public const string ModelSonnet = "claude-sonnet";

        private WcsSettings() { }

        public static WcsSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            // Load runs inside the lock and the instance is published only
                            // afterwards, so callers of Instance always get settings already read
                            // from disk.
                            var settings = new WcsSettings();
                            settings.Load();
                            _instance = settings;
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Unlisted names, such as blog and category, always get ModelHaiku rather than any
        /// configured property.
        /// </summary>
        public string GetModelForProfile(string profileName)
        {
            return profileName switch
            {
                "product_short" => ModelProductShort,
                "product_short_fliesstext" => ModelProductShort,  // nutzt dasselbe Modell
                "product_long" => ModelProductLong,
                "product_title" => ModelProductTitle,
                "product_meta" => ModelProductMeta,
                _ => ModelHaiku // Default
            };
        }

        /// <summary>
        /// A key absent from the file keeps the current value, and a JSON null falls back to the
        /// same identifier as that property's default. A non-string value throws inside the try;
        /// keys already read in the order short, long, title, meta keep their new values, and the
        /// rest are skipped.
        /// </summary>
        public void Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    var settings = JsonSerializer.Deserialize<JsonElement>(json);

                    if (settings.TryGetProperty("model_product_short", out var ps))
                        ModelProductShort = ps.GetString() ?? ModelSonnet;

                    if (settings.TryGetProperty("model_product_long", out var pl))
                        ModelProductLong = pl.GetString() ?? ModelHaiku;

                    if (settings.TryGetProperty("model_product_title", out var pt))
                        ModelProductTitle = pt.GetString() ?? ModelHaiku;

                    if (settings.TryGetProperty("model_product_meta", out var pm))
                        ModelProductMeta = pm.GetString() ?? ModelHaiku;
                }
            }
            catch (Exception)
            {
                // Ignore errors, use defaults
            }
        }

        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath)!;
                Directory.CreateDirectory(dir);

                // Anonymous property names are serialized as written, so they match the keys Load
                // looks for.
                var settings = new
                {
                    model_product_short = ModelProductShort,
                    model_product_long = ModelProductLong,
                    model_product_title = ModelProductTitle,
                    model_product_meta = ModelProductMeta
                };

                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Errors are swallowed, so after a failed save the new values still exist in
                // memory until the process ends.
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception)
            {
                // Ignore save errors
            }
        }
    }
}
