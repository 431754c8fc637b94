using System.Collections.Generic;

namespace BelnoTo.WawiCutWrite.Models
{
    /// <summary>
    /// The parts of an article text that a layout template places: hero, sections, FAQ, tech specs, notice.
    /// </summary>
    public class LayoutContent
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Tag { get; set; } = "";
        public List<string> Badges { get; set; } = new();
        public HighlightContent Highlight { get; set; }
        public List<ContentSection> Sections { get; set; } = new();
        public FaqContent Faq { get; set; }
        public TechSpecsContent TechSpecs { get; set; }
        public string NoticeTitle { get; set; } = "";
        public string NoticeText { get; set; } = "";
    }

    /// <summary>
    /// One h2 block: its title, paragraphs and list items (inner HTML kept).
    /// </summary>
    public class ContentSection
    {
        public string Title { get; set; } = "";
        public List<string> Paragraphs { get; set; } = new();
        public List<string> ListItems { get; set; } = new();
    }

    /// <summary>
    /// Technical data in two columns.
    /// </summary>
    public class TechSpecsContent
    {
        public string Title { get; set; } = "";
        public List<string> LeftItems { get; set; } = new();
        public List<string> RightItems { get; set; } = new();
    }
}
