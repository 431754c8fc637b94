/*
 * Holds prompt text blocks and per-profile call settings parsed from JSON, and assembles system
 * and user prompts from them. Load tries sources in this order: a custom file and then a standard
 * file under the roaming application data folder, then an embedded resource, and finally built-in
 * defaults. The first source that parses without error wins, and IsCustomPrompt records whether
 * that was the custom file. The build methods look up a profile by name, join its prefix and named
 * shared blocks into a system prompt, and fill {{name}} placeholders. Until Load or Reload runs,
 * the maps are empty and every build returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    public class PromptBuilder
    {
        private static readonly object _lock = new();
        private static PromptBuilder? _instance;
        
        private bool _isCustom;
        /// <summary>
        /// Maps block name to text. Each profile's system_blocks list refers to these names, and
        /// GetBlock and GetTaggedBlock also read them directly.
        /// </summary>
        private Dictionary<string, string> _sharedBlocks = new();
        /// <summary>
        /// Maps profile name to config. A profile whose call2 is missing or null keeps a null
        /// Call2.
        /// </summary>
        private Dictionary<string, ProfileConfig> _profiles = new();
        private string _rawJson = "";
        private string _version = "";

        private PromptBuilder() { }

        /// <summary>
        /// The instance is created empty here; nothing in this getter calls Load.
        /// </summary>
        public static PromptBuilder Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new PromptBuilder();
                    }
                }
                return _instance;
            }
        }

        public bool IsCustomPrompt => _isCustom;
        public string Version => _version;

        public void Load()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut");
            var customFile = Path.Combine(folder, "custom_prompt_blocks.json");
            var standardFile = Path.Combine(folder, "prompt_blocks.json");

            // Try custom first
            if (File.Exists(customFile))
            {
                // A file that exists but fails to read or parse is passed over silently, and the
                // next source is tried.
                try
                {
                    var json = File.ReadAllText(customFile, Encoding.UTF8);
                    ParseJson(json);
                    _isCustom = true;
                    return;
                }
                catch (Exception)
                {
                }
            }

            // Try standard file
            if (File.Exists(standardFile))
            {
                try
                {
                    var json = File.ReadAllText(standardFile, Encoding.UTF8);
                    ParseJson(json);
                    _isCustom = false;
                    return;
                }
                catch (Exception)
                {
                }
            }

            // Try embedded resource
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Takes the first manifest resource whose name ends with prompt_blocks.json, so
                // the namespace prefix in the resource name does not matter.
                var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("prompt_blocks.json"));
                if (resourceName != null)
                {
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        using var reader = new StreamReader(stream, Encoding.UTF8);
                        var json = reader.ReadToEnd();
                        ParseJson(json);
                        _isCustom = false;
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached only when every other source failed. Defaults are added to the existing
            // maps, which are empty when Reload loads. Nothing of a rejected file is reported.
            _rawJson = "";
            _version = "";
            LoadFallbackDefaults();
            _isCustom = false;
        }

        /// <summary>
        /// Example: prefix "P" with blocks [role, x], where only role exists, gives "P", a blank
        /// line, "&lt;role&gt;", its text and "&lt;/role&gt;". Unknown names such as x are skipped
        /// without error, and TrimEnd removes the trailing blank line. An unknown profile, or one
        /// without call2, returns an empty string.
        /// </summary>
        public string BuildCall2SystemPrompt(string profileName)
        {
            if (!_profiles.TryGetValue(profileName, out var profile))
                return "";

            var call2 = profile.Call2;
            if (call2 == null)
                return "";

            var sb = new StringBuilder();

            // Opening prefix
            if (!string.IsNullOrEmpty(call2.SystemPrefix))
            {
                sb.AppendLine(call2.SystemPrefix);
                sb.AppendLine();
            }

            // XML-wrapped shared blocks
            foreach (var blockName in call2.SystemBlocks)
            {
                if (_sharedBlocks.TryGetValue(blockName, out var content))
                {
                    sb.AppendLine($"<{blockName}>");
                    sb.AppendLine(content);
                    sb.AppendLine($"</{blockName}>");
                    sb.AppendLine();
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns the profile's user_template with placeholders filled. Placeholders without a
        /// matching key stay in the text as written.
        /// </summary>
        public string BuildCall2UserPrompt(string profileName, Dictionary<string, string> variables)
        {
            if (!_profiles.TryGetValue(profileName, out var profile))
                return "";

            var call2 = profile.Call2;
            if (call2 == null)
                return "";

            return ReplaceVariables(call2.UserTemplate, variables);
        }

        /// <summary>
        /// Applies the same placeholder substitution to the system prompt, so shared blocks can
        /// also carry {{name}} placeholders. A null map returns the assembled text unchanged.
        /// </summary>
        public string BuildSystemPrompt(string profileName, Dictionary<string, string>? variables = null)
        {
            var prompt = BuildCall2SystemPrompt(profileName);
            if (variables != null)
                prompt = ReplaceVariables(prompt, variables);
            return prompt;
        }

        public string GetBlock(string blockName)
        {
            return _sharedBlocks.TryGetValue(blockName, out var content) ? content : "";
        }

        /// <summary>
        /// Wraps the block in tags like the system prompt does, but joins lines with a bare \n
        /// instead of AppendLine's Environment.NewLine, so on Windows the line endings differ from
        /// BuildCall2SystemPrompt.
        /// </summary>
        public string GetTaggedBlock(string blockName)
        {
            if (_sharedBlocks.TryGetValue(blockName, out var content))
                return $"<{blockName}>\n{content}\n</{blockName}>";
            return "";
        }

        public bool HasBlock(string blockName)
        {
            return _sharedBlocks.ContainsKey(blockName);
        }

        public IReadOnlyList<string> GetProfileNames()
        {
            // Returns a copy, so a later Reload does not change a list that was already handed
            // out.
            return _profiles.Keys.ToList().AsReadOnly();
        }

        /// <summary>
        /// Runs under the same lock as instance creation. The sources are read into fresh maps that
        /// then replace the current ones, so readers without a lock never see a half-filled map.
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                var fresh = new PromptBuilder();
                fresh.Load();
                (_sharedBlocks, _profiles, _rawJson, _version, _isCustom) = (fresh._sharedBlocks, fresh._profiles, fresh._rawJson, fresh._version, fresh._isCustom);
            }
        }

        /// <summary>
        /// Replaces the blocks and profiles of this instance. JsonDocument.Parse throws on
        /// malformed text and GetString throws on a non-string value; Load catches either and moves
        /// on to the next source.
        /// </summary>
        private void ParseJson(string json)
        {
            _rawJson = json;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Parse version; a file without one reports none.
            _version = root.TryGetProperty("version", out var versionEl) ? versionEl.GetString() ?? "" : "";

            // Parse shared_blocks
            _sharedBlocks.Clear();
            if (root.TryGetProperty("shared_blocks", out var blocksEl))
            {
                foreach (var prop in blocksEl.EnumerateObject())
                    _sharedBlocks[prop.Name] = prop.Value.GetString() ?? "";
            }

            // Parse profiles
            _profiles.Clear();
            if (root.TryGetProperty("profiles", out var profilesEl))
            {
                foreach (var prop in profilesEl.EnumerateObject())
                {
                    var config = new ProfileConfig();
                    // A call2 set to JSON null is treated like a missing one.
                    if (prop.Value.TryGetProperty("call2", out var call2El) && call2El.ValueKind != JsonValueKind.Null)
                        config.Call2 = ParseCallConfig(call2El);
                    _profiles[prop.Name] = config;
                }
            }
        }

        private CallConfig? ParseCallConfig(JsonElement el)
        {
            var config = new CallConfig();

            if (el.TryGetProperty("system_blocks", out var blocksEl))
                config.SystemBlocks = blocksEl.EnumerateArray().Select(b => b.GetString() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList();

            if (el.TryGetProperty("system_prefix", out var prefixEl))
                config.SystemPrefix = prefixEl.GetString() ?? "";

            if (el.TryGetProperty("user_template", out var templateEl))
                config.UserTemplate = templateEl.GetString() ?? "";

            return config;
        }

        /// <summary>
        /// The interpolated pattern expands to {{key}}, so for key "hersteller" every
        /// "{{hersteller}}" becomes the value. Keys are applied one after another in the map's
        /// order, so a value that contains another key's placeholder may be replaced again by a
        /// later key.
        /// </summary>
        private string ReplaceVariables(string content, Dictionary<string, string> variables)
        {
            foreach (var (key, value) in variables)
                content = content.Replace($"{{{{{key}}}}}", value);
            return content;
        }

        /// <summary>
        /// All six profiles share one CallConfig instance. Its user template uses the artikelname,
        /// hersteller and hauptkategorie placeholders.
        /// </summary>
        private void LoadFallbackDefaults()
        {
            _sharedBlocks["role"] = "Senior Fachredakteur fuer E-Commerce-Produkttexte (Deutschland).";
            _sharedBlocks["legal_framework"] = "UWG und HWG beachten. Keine Superlative ohne Beleg. Keine Wirkversprechen.";
            _sharedBlocks["output_format_html"] = "Reines HTML ohne html/head/body Tags.";

            var call2 = new CallConfig
            {
                SystemBlocks = new List<string> { "role", "legal_framework", "output_format_html" },
                SystemPrefix = "Erstelle einen Produkttext.",
                UserTemplate = "Produkt: {{artikelname}}\nHersteller: {{hersteller}}\nKategorie: {{hauptkategorie}}"
            };

            _profiles["product_long"] = new ProfileConfig { Call2 = call2 };
            _profiles["product_short"] = new ProfileConfig { Call2 = call2 };
            _profiles["product_title"] = new ProfileConfig { Call2 = call2 };
            _profiles["product_meta"] = new ProfileConfig { Call2 = call2 };
            _profiles["blog"] = new ProfileConfig { Call2 = call2 };
            _profiles["category"] = new ProfileConfig { Call2 = call2 };
        }

        private class ProfileConfig
        {
            public CallConfig? Call2 { get; set; }
        }

        private class CallConfig
        {
            public List<string> SystemBlocks { get; set; } = new();
            public string SystemPrefix { get; set; } = "";
            public string UserTemplate { get; set; } = "";
        }
    }
}
