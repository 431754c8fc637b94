/*
 * Builds CSS rules that override font family and font sizes for elements under one namespace
 * class; each of the four settings emits its own rule only when it is not blank.
 */
namespace BelnoTo.WawiCutWrite.Models
{
    public class FontSettings
    {
        public string FontFamily { get; set; } = "";
        public string SizeH2 { get; set; } = "";
        public string SizeH3 { get; set; } = "";
        public string SizeP { get; set; } = "";

        /// <summary>
        /// Returns an empty string when all four settings are blank; sizes get a "px" suffix, so
        /// they must be bare numbers, e.g. SizeH2 "24" with namespace "x" gives ".x h2, .x
        /// .wcs-title { font-size: 24px !important; }".
        /// </summary>
        public string ToCssOverrides(string namespaceClass)
        {
            var sb = new System.Text.StringBuilder();
            bool hasFont = !string.IsNullOrWhiteSpace(FontFamily);
            bool hasSizeH2 = !string.IsNullOrWhiteSpace(SizeH2);
            bool hasSizeH3 = !string.IsNullOrWhiteSpace(SizeH3);
            bool hasSizeP = !string.IsNullOrWhiteSpace(SizeP);

            if (!hasFont && !hasSizeH2 && !hasSizeH3 && !hasSizeP)
                return "";

            // FontFamily is written verbatim, without added quotes.
            if (hasFont)
                sb.AppendLine($".{namespaceClass} {{ font-family: {FontFamily}; }}");
            if (hasSizeH2)
                sb.AppendLine($".{namespaceClass} h2, .{namespaceClass} .wcs-title {{ font-size: {SizeH2}px !important; }}");
            if (hasSizeH3)
                sb.AppendLine($".{namespaceClass} h3, .{namespaceClass} .wcs-section h2 {{ font-size: {SizeH3}px !important; }}");
            if (hasSizeP)
                sb.AppendLine($".{namespaceClass} p, .{namespaceClass} .wcs-section p, .{namespaceClass} li, .{namespaceClass} .wcs-list, .{namespaceClass} .wcs-subtitle, .{namespaceClass} .wcs-notice, .{namespaceClass} .faq-question, .{namespaceClass} .faq-answer {{ font-size: {SizeP}px !important; }}");

            return sb.ToString();
        }
    }
}
