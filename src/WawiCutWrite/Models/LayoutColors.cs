/*
 * Holds seven colour values with defaults and renders them as CSS custom properties scoped to one
 * class.
 */
using BelnoTo.WawiCutWrite.Models;

namespace BelnoTo.WawiCutWrite.Models
{
    public class LayoutColors
    {
        public string Accent { get; set; } = "#3cb54a";
        public string Background { get; set; } = "#f5f5f5";
        public string HeroBackground { get; set; } = "#cdd8dc";
        public string CardBackground { get; set; } = "#ffffff";
        public string Heading { get; set; } = "#102a43";
        public string Text { get; set; } = "#253746";
        public string Border { get; set; } = "#e1e8ed";

        /// <summary>
        /// Values are inserted unchecked; namespaceClass "x" yields one ".x { ... }" rule declaring
        /// seven --wcs- variables, with no trailing newline.
        /// </summary>
        public string ToCssVariables(string namespaceClass)
        {
            return $@".{namespaceClass} {{
    --wcs-accent: {Accent};
    --wcs-bg: {Background};
    --wcs-hero-bg: {HeroBackground};
    --wcs-card-bg: {CardBackground};
    --wcs-heading: {Heading};
    --wcs-text: {Text};
    --wcs-border: {Border};
}}";
        }
    }
}
