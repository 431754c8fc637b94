namespace BelnoTo.WawiCutWrite.Models
{
    /// <summary>
    /// One layout of the catalogue (Layouts/catalog.json); its template lies in Layouts/{Folder}/template.html.
    /// </summary>
    public class LayoutCatalogEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Folder { get; set; } = "";
        public string Namespace { get; set; } = "";
        public LayoutColors DefaultColors { get; set; } = new();
    }

    /// <summary>
    /// A catalogue entry with its template loaded.
    /// </summary>
    public class LayoutInfo : LayoutCatalogEntry
    {
        public string TemplateHtml { get; set; } = "";
    }
}
