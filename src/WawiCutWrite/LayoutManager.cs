/*
 * Reads layout definitions from a JSON catalogue and stores the customer's colour and font choices
 * as JSON in the per-user application data folder. Each GetLayouts call reads the catalogue and
 * every template file afresh, with no caching. A template in the user folder takes precedence over
 * the one beside the program. The fixed colour presets are shared statically.
 */
using System.IO;
using System.Text.Json;
using BelnoTo.WawiCutWrite.Models;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// The layouts of the shipped catalogue (Layouts/catalog.json beside the program, each template in
    /// Layouts/{Folder}/template.html; %AppData%\WawiCut\Layouts\{Folder}\template.html is preferred when
    /// present) and the customer's saved colours and fonts.
    /// </summary>
    public class LayoutManager
    {
        private static string UserFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut");

        private static string ColorsPath => Path.Combine(UserFolder, "layout-colors.json");
        private static string FontsPath => Path.Combine(UserFolder, "layout-fonts.json");

        /// <summary>
        /// Static and settable, so changing it redirects catalogue and template lookups for every
        /// LayoutManager instance.
        /// </summary>
        public static string LayoutsFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Layouts");

        /// <summary>
        /// "Standard" uses the LayoutColors defaults unchanged; only "Dunkel" also sets
        /// CardBackground, so the other presets keep its default.
        /// </summary>
        public static List<ColorPreset> ColorPresets { get; } = new()
        {
            new ColorPreset { Name = "Standard", Colors = new LayoutColors() },
            new ColorPreset { Name = "Ozean", Colors = new LayoutColors { Accent = "#0077b6", Background = "#f1f8fb", HeroBackground = "#caf0f8", Heading = "#03045e", Text = "#1d3557", Border = "#d0e6ef" } },
            new ColorPreset { Name = "Warm", Colors = new LayoutColors { Accent = "#e76f51", Background = "#fdf6ec", HeroBackground = "#f4d8b8", Heading = "#5a2a12", Text = "#3d2b1f", Border = "#ecd9c3" } },
            new ColorPreset { Name = "Dunkel", Colors = new LayoutColors { Accent = "#f4b400", Background = "#1f2328", HeroBackground = "#2d333b", CardBackground = "#2b3036", Heading = "#ffffff", Text = "#d0d7de", Border = "#444c56" } },
        };

        /// <summary>
        /// All layouts of the catalogue, templates loaded; includeWithoutTemplate also lists layouts
        /// whose template file is missing.
        /// </summary>
        public List<LayoutInfo> GetLayouts(bool includeWithoutTemplate)
        {
            var catalogPath = Path.Combine(LayoutsFolder, "catalog.json");
            // A missing catalogue yields an empty list rather than an error, while malformed JSON
            // throws from Deserialize.
            if (!File.Exists(catalogPath)) return new List<LayoutInfo>();
            var catalog = JsonSerializer.Deserialize<LayoutCatalog>(File.ReadAllText(catalogPath)) ?? new LayoutCatalog();
            // Each entry's template is read during projection. The filter then drops layouts whose
            // template is missing or an empty file, because both produce "".
            return catalog.Layouts
                .Select(e => new LayoutInfo
                {
                    Id = e.Id, Name = e.Name, Description = e.Description, Folder = e.Folder,
                    Namespace = e.Namespace, DefaultColors = e.DefaultColors ?? new LayoutColors(),
                    TemplateHtml = ReadTemplate(e.Folder)
                })
                .Where(l => includeWithoutTemplate || !string.IsNullOrEmpty(l.TemplateHtml))
                .ToList();
        }

        /// <summary>
        /// Reads the whole catalogue and every template on each call and includes template-less
        /// layouts. It matches ids case-sensitively, returns the first match in catalogue order, or
        /// null when none matches.
        /// </summary>
        public LayoutInfo GetLayoutById(string id) => GetLayouts(true).FirstOrDefault(l => l.Id == id);

        private static string ReadTemplate(string folder)
        {
            // The user copy is checked first, so a customised template overrides the shipped one
            // for the same folder.
            foreach (var path in new[] { Path.Combine(UserFolder, "Layouts", folder, "template.html"), Path.Combine(LayoutsFolder, folder, "template.html") })
                if (File.Exists(path)) return File.ReadAllText(path);
            return "";
        }

        public LayoutColors LoadCustomerColors() => Load<LayoutColors>(ColorsPath);

        public void SaveCustomerColors(LayoutColors colors) => Save(ColorsPath, colors);

        public FontSettings LoadCustomerFonts() => Load<FontSettings>(FontsPath);

        public void SaveCustomerFonts(FontSettings fonts) => Save(FontsPath, fonts);

        /// <summary>
        /// Returns null when the file does not exist, so callers must handle null. Unreadable JSON
        /// throws instead of returning null.
        /// </summary>
        private static T Load<T>(string path) where T : class =>
            File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

        private static void Save<T>(string path, T value)
        {
            // Creates the user folder on first save; the JSON is indented and overwrites the
            // previous file.
            Directory.CreateDirectory(UserFolder);
            File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
