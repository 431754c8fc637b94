/*
 * Holds the title and text of a highlight; Text may contain HTML.
 */
namespace BelnoTo.WawiCutWrite.Models
{
    public class HighlightContent
    {
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
    }
}
