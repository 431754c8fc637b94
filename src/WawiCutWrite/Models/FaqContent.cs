/*
 * Holds a titled list of question and answer items; LayoutContentParser fills Items from one block
 * and sets IncludeJsonLd to false.
 */
using System.Collections.Generic;

namespace BelnoTo.WawiCutWrite.Models
{
    public class FaqContent
    {
        public string Title { get; set; } = "Häufige Fragen";
        public List<FaqItem> Items { get; set; } = new();
        public bool IncludeJsonLd { get; set; } = false;
    }

    public class FaqItem
    {
        public string Question { get; set; } = "";
        public string Answer { get; set; } = "";
    }
}
