/*
 * Turns a layout's HTML template and generated content into finished HTML through a chain of
 * string rewrites. Render first adds the namespace, colour variables and optional font CSS. It
 * then expands the repeated blocks, resolves the {{#key}} conditionals, fills the plain {{key}}
 * placeholders and adds FAQ JSON-LD. Cleanup runs last, so anything still unresolved disappears.
 * Plain text passes through EscapeHtml; body text passes through SanitizeHtml, which keeps a few
 * inline tags and rebuilds only links whose target passes IsAllowedHref; JSON-LD values pass
 * through JsonEscape.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BelnoTo.WawiCutWrite.Models;

namespace BelnoTo.WawiCutWrite.Helpers;

/// <summary>
/// Rendert AI-generierten Content in HTML-Templates.
/// Löst die Block-Iterationen {{@sections}}, {{@faq.items}}, etc. auf.
/// </summary>
public static class TemplateRenderer
{
    /// <summary>
    /// Rendert Template mit Content zu fertigem HTML.
    /// </summary>
    public static string Render(LayoutInfo layout, LayoutContent content, LayoutColors colors, FontSettings? fonts = null)
    {
        // A missing layout, template or content yields an empty string, not a partial page. A null
        // colors argument falls back to the layout's default colours.
        if (layout == null || string.IsNullOrEmpty(layout.TemplateHtml) || content == null)
            return "";

        var html = layout.TemplateHtml;

        // 1. Namespace ersetzen
        html = html.Replace("{{namespace}}", layout.Namespace);

        // 2. CSS-Variablen injizieren (alle)
        html = InjectCssVariables(html, layout.Namespace, colors ?? layout.DefaultColors);

        // 3. Speziell-Schrift CSS injizieren (wenn Overrides vorhanden)
        if (fonts != null)
        {
            // Font rules go just before the first </style>, so they follow the colour variables
            // that were inserted at the start of that block. If there is no closing tag, or it
            // sits at position 0, no font CSS is added.
            var fontCss = fonts.ToCssOverrides(layout.Namespace);
            if (!string.IsNullOrEmpty(fontCss))
            {
                // CSS VOR </style> einfügen
                var styleEnd = html.IndexOf("</style>", StringComparison.OrdinalIgnoreCase);
                if (styleEnd > 0)
                    html = html.Insert(styleEnd, "\n" + fontCss);
            }
        }

        // 4. Sections-Duplikat vermeiden: Wenn Hero-Highlight BEREITS in Sections drin steckt
        // (alter Generierungs-Bug), Section 1 säubern bevor Loop greift
        if (content.Highlight != null && content.Sections.Count > 0 && html.Contains("{{#hero.highlight}}"))
        {
            // This edits the caller's content object: the first paragraph, and possibly the whole
            // first section, is removed from the passed-in lists, so rendering the same object
            // again sees the shortened list. It runs only when the template shows the highlight
            // and the paragraph equals the highlight text exactly.
            var firstSection = content.Sections[0];
            // Falls Section 1 mit dem Quote beginnt → raus
            if (firstSection.Paragraphs.Count > 0 && firstSection.Paragraphs[0] == content.Highlight.Text)
            {
                firstSection.Paragraphs.RemoveAt(0);
                // Wenn Section jetzt leer ist → komplett raus
                if (firstSection.Paragraphs.Count == 0 && firstSection.ListItems.Count == 0)
                    content.Sections.RemoveAt(0);
            }
        }

        // 5. {{@sections}}...{{/@sections}} expandieren
        html = ProcessSectionsLoop(html, content.Sections);

        // 6. {{@faq.items}}...{{/@faq.items}} expandieren
        html = ProcessFaqLoop(html, content.Faq);

        // 7. {{@hero.badges}}...{{/@hero.badges}} expandieren
        html = ProcessSimpleLoop(html, "hero.badges", content.Badges);

        // 8. {{@tech.left}}, {{@tech.right}} expandieren
        html = ProcessTechSpecs(html, content.TechSpecs);

        // 9. Conditional blocks {{#key}}...{{/key}}
        html = ProcessConditionalBlocks(html, content);

        // 10. Einfache {{key}} ersetzen
        html = ReplaceSimplePlaceholders(html, content);

        // 11. FAQ JSON-LD generieren falls angefordert
        html = ProcessFaqJsonLd(html, content.Faq);

        // 12. Leere Platzhalter räumen
        html = CleanupEmptyBlocks(html);

        return html.Trim();
    }

    /// <summary>
    /// Variables go right after the first &lt;style ...&gt; tag's '&gt;'. If that '&gt;' is
    /// missing, IndexOf returns -1 and tagEnd becomes 0, so nothing is inserted; a template with no
    /// &lt;style&gt; gets no variables.
    /// </summary>
    private static string InjectCssVariables(string html, string ns, LayoutColors colors)
    {
        var cssVars = colors.ToCssVariables(ns);

        // Suche nach <style> Tag und füge Variablen am Anfang ein
        var styleStart = html.IndexOf("<style", StringComparison.OrdinalIgnoreCase);
        if (styleStart >= 0)
        {
            var tagEnd = html.IndexOf(">", styleStart) + 1;
            if (tagEnd > 0)
            {
                // CSS-Variablen direkt nach dem style-Tag einfügen
                html = html.Insert(tagEnd, "\n" + cssVars + "\n");
            }
        }

        return html;
    }

    // ─────────────────────────────────────────────────────────
    // LOOP PROCESSING - {{@list}}...{{/@list}}
    // ─────────────────────────────────────────────────────────

    private static string ProcessSectionsLoop(string html, List<ContentSection> sections)
    {
        // The lazy group with Singleline stops at the first closing marker, even across line
        // breaks. Only the first sections block is expanded, while in the empty case every such
        // block is removed.
        var pattern = @"\{\{@sections\}\}(.*?)\{\{/@sections\}\}";
        var match = Regex.Match(html, pattern, RegexOptions.Singleline);

        if (!match.Success || sections == null || sections.Count == 0)
        {
            // Platzhalter ohne Inhalt entfernen
            html = Regex.Replace(html, pattern, "", RegexOptions.Singleline);
            return html;
        }

        var blockTemplate = match.Groups[1].Value;
        var sb = new StringBuilder();

        // Each section gets its own copy of the block. The title is plain text, paragraphs and
        // list items keep their limited HTML, and the inner {{#.paragraphs}} and {{#.list_items}}
        // wrappers are kept or dropped per section, where a null list counts as empty.
        foreach (var section in sections)
        {
            var block = blockTemplate;
            block = block.Replace("{{.title}}", EscapeHtml(section.Title));

            // Paragraphs: HTML erlaubt (<strong>, <em>, <a>, <br>)
            block = ProcessInnerLoop(block, ".paragraphs", section.Paragraphs, wrapTag: "p", allowHtml: true);

            // List items: HTML erlaubt
            block = ProcessInnerLoop(block, ".list_items", section.ListItems, wrapTag: "li", allowHtml: true);

            // Conditionals innerhalb von Iteration
            block = ProcessInnerConditional(block, ".paragraphs", section.Paragraphs?.Count > 0);
            block = ProcessInnerConditional(block, ".list_items", section.ListItems?.Count > 0);

            sb.Append(block);
        }

        html = html.Substring(0, match.Index) + sb.ToString() + html.Substring(match.Index + match.Length);
        return html;
    }

    private static string ProcessFaqLoop(string html, FaqContent faq)
    {
        var pattern = @"\{\{@faq\.items\}\}(.*?)\{\{/@faq\.items\}\}";
        var match = Regex.Match(html, pattern, RegexOptions.Singleline);

        // A null FAQ, a null item list or an empty list removes the block. Both question and
        // answer are escaped as plain text, so markup in an answer shows up literally here.
        if (!match.Success || faq == null || faq.Items == null || faq.Items.Count == 0)
        {
            html = Regex.Replace(html, pattern, "", RegexOptions.Singleline);
            return html;
        }

        var blockTemplate = match.Groups[1].Value;
        var sb = new StringBuilder();

        foreach (var item in faq.Items)
        {
            var block = blockTemplate;
            block = block.Replace("{{.question}}", EscapeHtml(item.Question));
            block = block.Replace("{{.answer}}", EscapeHtml(item.Answer));
            sb.Append(block);
        }

        html = html.Substring(0, match.Index) + sb.ToString() + html.Substring(match.Index + match.Length);
        return html;
    }

    private static string ProcessSimpleLoop(string html, string key, List<string> items, bool allowHtml = false)
    {
        var escapedKey = Regex.Escape(key);
        // The doubled braces in the interpolated string become \{ in the pattern, and the key is
        // regex-escaped, so "hero.badges" matches {{@hero.badges}}…{{/@hero.badges}} with a
        // literal dot. The \s* on each side trims whitespace between the markers and the item
        // template.
        var pattern = $@"\{{\{{@{escapedKey}\}}\}}\s*(.*?)\s*\{{\{{/@{escapedKey}\}}\}}";
        var match = Regex.Match(html, pattern, RegexOptions.Singleline);

        if (!match.Success || items == null || items.Count == 0)
        {
            html = Regex.Replace(html, pattern, "", RegexOptions.Singleline);
            return html;
        }

        var blockTemplate = match.Groups[1].Value;
        var sb = new StringBuilder();

        foreach (var item in items)
        {
            // Items are escaped as plain text unless allowHtml is set; the tech spec columns set
            // it so their inline tags survive.
            var block = blockTemplate.Replace("{{.}}", allowHtml ? SanitizeHtml(item) : EscapeHtml(item));
            sb.Append(block);
        }

        html = html.Substring(0, match.Index) + sb.ToString() + html.Substring(match.Index + match.Length);
        return html;
    }

    /// <summary>
    /// Innerhalb einer Section-Iteration: Loops auf {{@.paragraphs}} bzw. {{@.list_items}} ausführen.
    /// </summary>
    private static string ProcessInnerLoop(string block, string key, List<string> items, string wrapTag = "", bool allowHtml = false)
    {
        // Works like ProcessSimpleLoop but on a single section block; the key's leading dot, as in
        // ".paragraphs", is escaped so it matches {{@.paragraphs}}.
        var escapedKey = Regex.Escape(key);
        var pattern = $@"\{{\{{@{escapedKey}\}}\}}\s*(.*?)\s*\{{\{{/@{escapedKey}\}}\}}";
        var match = Regex.Match(block, pattern, RegexOptions.Singleline);

        if (!match.Success || items == null || items.Count == 0)
        {
            block = Regex.Replace(block, pattern, "", RegexOptions.Singleline);
            return block;
        }

        var blockTemplate = match.Groups[1].Value;
        var sb = new StringBuilder();

        foreach (var item in items)
        {
            var content = allowHtml ? SanitizeHtml(item) : EscapeHtml(item);
            sb.Append(blockTemplate.Replace("{{.}}", content));
        }

        block = block.Substring(0, match.Index) + sb.ToString() + block.Substring(match.Index + match.Length);
        return block;
    }

    private static string ProcessInnerConditional(string block, string key, bool hasContent)
    {
        var escapedKey = Regex.Escape(key);
        // The closing marker is {{/.key}}. "$1" keeps only the body, dropping the markers and the
        // whitespace around them.
        var pattern = $@"\{{\{{#{escapedKey}\}}\}}\s*(.*?)\s*\{{\{{\/{escapedKey}\}}\}}";

        if (hasContent)
            block = Regex.Replace(block, pattern, "$1", RegexOptions.Singleline);
        else
            block = Regex.Replace(block, pattern, "", RegexOptions.Singleline);

        return block;
    }

    /// <summary>
    /// With no spec object, null takes ProcessSimpleLoop's empty path, which removes both column
    /// blocks, and the title placeholder is emptied.
    /// </summary>
    private static string ProcessTechSpecs(string html, TechSpecsContent specs)
    {
        if (specs != null)
        {
            // Spec items keep their inline HTML (<strong>Gewicht:</strong>), like section list items.
            html = ProcessSimpleLoop(html, "tech.left", specs.LeftItems, allowHtml: true);
            html = ProcessSimpleLoop(html, "tech.right", specs.RightItems, allowHtml: true);
            html = html.Replace("{{tech.title}}", EscapeHtml(specs.Title));
        }
        else
        {
            // Leere Tech-Block
            html = ProcessSimpleLoop(html, "tech.left", null);
            html = ProcessSimpleLoop(html, "tech.right", null);
            html = html.Replace("{{tech.title}}", "");
        }
        return html;
    }

    // ─────────────────────────────────────────────────────────
    // CONDITIONAL BLOCKS - {{#key}}...{{/key}}
    // ─────────────────────────────────────────────────────────

    private static string ProcessConditionalBlocks(string html, LayoutContent content)
    {
        // Each key is matched exactly, so {{#faq}} does not catch {{#faq.include_jsonld}}. Because
        // "faq" runs first, hiding the FAQ also removes any jsonld block nested inside it. The
        // null-safe counts treat a null list as empty.
        html = ProcessConditional(html, "hero.tag", !string.IsNullOrEmpty(content.Tag));
        html = ProcessConditional(html, "hero.badges", content.Badges?.Count > 0);
        html = ProcessConditional(html, "hero.highlight", content.Highlight != null);
        html = ProcessConditional(html, "faq", content.Faq != null && content.Faq.Items?.Count > 0);
        // The same three tests guard ProcessFaqJsonLd: the FAQ exists, asks for JSON-LD and has
        // items.
        bool needsJsonLd = content.Faq != null && content.Faq.IncludeJsonLd && content.Faq.Items?.Count > 0;
        html = ProcessConditional(html, "faq.include_jsonld", needsJsonLd);
        html = ProcessConditional(html, "notice", !string.IsNullOrEmpty(content.NoticeText));
        html = ProcessConditional(html, "tech", content.TechSpecs != null);
        return html;
    }

    private static string ProcessConditional(string html, string key, bool show)
    {
        var escapedKey = Regex.Escape(key);
        var pattern = $@"\{{\{{#{escapedKey}\}}\}}\s*(.*?)\s*\{{\{{\/{escapedKey}\}}\}}";

        if (show)
            html = Regex.Replace(html, pattern, "$1", RegexOptions.Singleline);
        else
            html = Regex.Replace(html, pattern, "", RegexOptions.Singleline);

        return html;
    }

    // ─────────────────────────────────────────────────────────
    // SIMPLE PLACEHOLDERS - {{key}}
    // ─────────────────────────────────────────────────────────

    private static string ReplaceSimplePlaceholders(string html, LayoutContent content)
    {
        // Tags and titles are escaped as plain text, while subtitle, highlight text and notice
        // text go through SanitizeHtml to keep inline formatting. Placeholders for a null
        // highlight or FAQ stay in place until CleanupEmptyBlocks removes them.
        html = html.Replace("{{hero.tag}}", EscapeHtml(content.Tag));
        html = html.Replace("{{hero.title}}", EscapeHtml(content.Title));
        html = html.Replace("{{hero.subtitle}}", SanitizeHtml(content.Subtitle));

        if (content.Highlight != null)
        {
            html = html.Replace("{{hero.highlight.title}}", EscapeHtml(content.Highlight.Title));
            html = html.Replace("{{hero.highlight.text}}", SanitizeHtml(content.Highlight.Text));
        }

        if (content.Faq != null)
        {
            html = html.Replace("{{faq.title}}", EscapeHtml(content.Faq.Title));
        }

        html = html.Replace("{{notice.title}}", EscapeHtml(content.NoticeTitle));
        html = html.Replace("{{notice.text}}", SanitizeHtml(content.NoticeText));

        return html;
    }

    // ─────────────────────────────────────────────────────────
    // JSON-LD SCHEMA - für FAQPage (Google Rich Snippets)
    // ─────────────────────────────────────────────────────────

    private static string ProcessFaqJsonLd(string html, FaqContent faq)
    {
        // Platzhalter {{faq.jsonld}} im Template ersetzen
        var placeholder = "{{faq.jsonld}}";

        // This runs after the conditionals, so a {{faq.jsonld}} inside a hidden block is already
        // gone and no JSON is built for it.
        if (!html.Contains(placeholder))
            return html;

        // Wenn kein FAQ oder nicht angefordert → leerer String
        if (faq == null || !faq.IncludeJsonLd || faq.Items == null || faq.Items.Count == 0)
        {
            html = html.Replace(placeholder, "");
            return html;
        }

        var sb = new StringBuilder();
        sb.AppendLine("<script type=\"application/ld+json\">");
        sb.AppendLine("{");
        sb.AppendLine("  \"@context\": \"https://schema.org\",");
        sb.AppendLine("  \"@type\": \"FAQPage\",");
        sb.AppendLine("  \"mainEntity\": [");

        // Every item except the last is followed by a comma so the array stays valid; with three
        // items, entries 0 and 1 get a comma and entry 2 does not. JsonEscape supplies the
        // surrounding quotes.
        for (int i = 0; i < faq.Items.Count; i++)
        {
            var item = faq.Items[i];
            var comma = i < faq.Items.Count - 1 ? "," : "";

            sb.AppendLine("    {");
            sb.AppendLine("      \"@type\": \"Question\",");
            sb.AppendLine($"      \"name\": {JsonEscape(item.Question)},");
            sb.AppendLine("      \"acceptedAnswer\": {");
            sb.AppendLine("        \"@type\": \"Answer\",");
            sb.AppendLine($"        \"text\": {JsonEscape(item.Answer)}");
            sb.AppendLine("      }");
            sb.AppendLine("    }" + comma);
        }

        sb.AppendLine("  ]");
        sb.AppendLine("}");
        sb.AppendLine("</script>");

        html = html.Replace(placeholder, sb.ToString());
        return html;
    }

    // ─────────────────────────────────────────────────────────
    // CLEANUP - Leere Blocks entfernen
    // ─────────────────────────────────────────────────────────

    private static string CleanupEmptyBlocks(string html)
    {
        // Übrig gebliebene Platzhalter entfernen
        html = Regex.Replace(html, @"\{\{[^}]+\}\}", "");

        // Leere Paragraph-Tags entfernen
        html = Regex.Replace(html, @"<p>\s*</p>", "");

        // Leere ul-Tags entfernen
        html = Regex.Replace(html, @"<ul[^>]*>\s*</ul>", "");

        // Mehrfache Leerzeilen normalisieren
        html = Regex.Replace(html, @"\n{3,}", "\n\n");

        // The marker sweep removes any {{…}} with no '}' inside, including such text that came
        // from the content. Empty <p> tags are caught only in lowercase and without attributes.
        // Only bare \n runs are collapsed, so \r\n line endings are left as they are.
        return html;
    }

    // ─────────────────────────────────────────────────────────
    // HELPERS
    // ─────────────────────────────────────────────────────────

    /// <summary>
    /// Escaped HTML für TEXT-INHALTE (z.B. <title>, <h1>, FAQ-Fragen).
    /// </summary>
    private static string EscapeHtml(string text)
    {
        // Decoding first prevents double encoding: "&amp;" becomes "&" and then "&amp;" again, not
        // "&amp;amp;". The ampersand is replaced before the others so the entities added
        // afterwards are not escaped again.
        if (string.IsNullOrEmpty(text)) return "";
        var decoded = WebUtility.HtmlDecode(text);
        return decoded
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }

    /// <summary>
    /// Escaped HTML für BODY-INHALTE (subtitle, paragraphs).
    /// Behält <strong>, <em>, <a>, <br> als echtes HTML bei.
    /// </summary>
    private static string SanitizeHtml(string text)
    {
        // Allowed tags are swapped for %%…%% tokens, everything else is escaped as in EscapeHtml,
        // and then the tokens are turned back into tags. Matching is exact, so "<STRONG>" or "<em
        // class=…>" is escaped and shows as text.
        if (string.IsNullOrEmpty(text)) return "";

        // Erlaubte Tags als Platzhalter sichern
        var safePlaceholders = new Dictionary<string, string>
        {
            { "<strong>", "%%STRONG_OPEN%%" },
            { "</strong>", "%%STRONG_CLOSE%%" },
            { "<em>", "%%EM_OPEN%%" },
            { "</em>", "%%EM_CLOSE%%" },
            { "<br>", "%%BR%%" },
            { "<br/>", "%%BR%%" },
            { "<br />", "%%BR%%" }
        };

        // Links mit href + rel speziell behandeln
        text = Regex.Replace(text, @"<a\s+href=""([^""]+)""([^>]*)>",
            "%%A_OPEN:$1:$2%%");
        // An anchor becomes a token carrying its href and any remaining attributes. An anchor
        // without a double-quoted href directly after "<a" gets no token and is escaped as text.
        text = text.Replace("</a>", "%%A_CLOSE%%");

        // All three break spellings share one token, so after restoring they come out as a single
        // spelling.
        foreach (var kvp in safePlaceholders)
            text = text.Replace(kvp.Key, kvp.Value);

        // Jetzt ganzes HTML-escapen (entspricht EscapeHtml)
        var decoded = WebUtility.HtmlDecode(text);
        // Escaping happens while the allowed tags are still tokens, so only the text around them
        // is encoded.
        var escaped = decoded
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");

        // Platzhalter durch echte Tags ersetzen
        foreach (var kvp in safePlaceholders)
            escaped = escaped.Replace(kvp.Value, kvp.Key);

        // Sichere Links wiederherstellen mit target=_blank
        escaped = Regex.Replace(escaped, @"%%A_OPEN:(.*?):([^%:]*)%%",
            m => IsAllowedHref(m.Groups[1].Value)
                ? "<a href=\"" + m.Groups[1].Value + "\" rel=\"noopener\" target=\"_blank\">"
                : "<a rel=\"noopener\" target=\"_blank\">");
        // Closing tokens are restored unconditionally, so a link whose href was rejected still
        // ends with </a>. In the opening tokens rebuilt just above, a rejected href leaves an <a>
        // with only rel and target, and any other attributes from the original tag are dropped.
        escaped = escaped.Replace("%%A_CLOSE%%", "</a>");

        return escaped;
    }

    /// <summary>
    /// Prüft, ob ein Link-Ziel relativ ist oder ein Web-/Mail-/Telefon-Schema nutzt.
    /// </summary>
    private static bool IsAllowedHref(string href)
    {
        // The href is decoded and stripped of characters U+0000–U+0020 first, so the scheme is
        // judged on that cleaned text. No colon, or a '/', '?' or '#' before the first colon,
        // counts as relative; "page?a=b:c" is allowed. Otherwise the lowercased scheme must be one
        // of the four listed: "Mailto:x" passes, "ftp:abc" does not.
        var value = Regex.Replace(WebUtility.HtmlDecode(href), @"[\u0000-\u0020]+", "");
        var colon = value.IndexOf(':');
        if (colon < 0) return true;
        var pathStart = value.IndexOfAny(new[] { '/', '?', '#' });
        if (pathStart >= 0 && pathStart < colon) return true;
        var scheme = value.Substring(0, colon).ToLowerInvariant();
        return scheme is "http" or "https" or "mailto" or "tel";
    }

    /// <summary>
    /// Escaped Text für JSON. Strippt HTML-Tags zuerst.
    /// </summary>
    private static string JsonEscape(string text)
    {
        // Empty input returns the JSON literal "" so the property stays valid. Tags are stripped
        // and entities decoded first. The backslash is escaped before the other characters so the
        // backslashes those replacements add are not doubled.
        if (string.IsNullOrEmpty(text)) return "\"\"";

        // Erst HTML-Tags entfernen (FAQ-Antworten in JSON-LD sollen reiner Text sein)
        var stripped = Regex.Replace(text, @"<[^>]+>", "");
        stripped = WebUtility.HtmlDecode(stripped);

        var escaped = stripped
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r")
            .Replace("\t", "\\t")
            // Decoded angle brackets stay JSON escapes, so no tag can close the script block.
            .Replace("<", "\\u003c")
            .Replace(">", "\\u003e");
        return "\"" + escaped + "\"";
    }
}
