/*
 * Tests the layout pipeline: LayoutContentParser splits an article's HTML into parts,
 * LayoutManager supplies the klar layout and the saved customer colours and fonts, and
 * TemplateRenderer merges them into HTML. The first test writes colour and font files into
 * TestSetup.WawiCutFolder and deletes them in finally. Its opening null checks hold only when no
 * such file is left over from an earlier run.
 */
using BelnoTo.WawiCutWrite;
using BelnoTo.WawiCutWrite.Helpers;
using BelnoTo.WawiCutWrite.Models;
using Xunit;

namespace WawiCreatorSuite.Tests
{
    /// <summary>Parsing an article into layout content and rendering it with the shipped layout and saved colours and fonts.</summary>
    public class LayoutTests
    {
        private const string ArticleHtml =
            "<p>Die Lampe fuer jeden Schreibtisch.</p>" +
            "<h2>Helles Licht</h2><p>Erster Absatz.</p><ul><li>Dimmbar</li><li>LED</li></ul>" +
            "<h2>Technische Daten</h2><ul><li><strong>Gewicht:</strong> 1 kg</li><li>Hoehe: 40 cm</li></ul>" +
            "<h2>Häufige Fragen</h2><h3>Ist sie dimmbar?</h3><p>Ja, stufenlos.</p>";

        /// <summary>
        /// Removes whitespace between tags, so the assertions do not depend on the template's line
        /// breaks or indentation.
        /// </summary>
        private static string Squeeze(string html) => System.Text.RegularExpressions.Regex.Replace(html, @">\s+<", "><");

        [Fact]
        public void ParseThenRender_WithTheShippedLayout_PutsEachPartInItsPlace()
        {
            var manager = new LayoutManager();
            Assert.Null(manager.LoadCustomerColors());
            Assert.Null(manager.LoadCustomerFonts());
            manager.SaveCustomerColors(new LayoutColors { Heading = "#123456" });
            manager.SaveCustomerFonts(new FontSettings { SizeH2 = "22" });
            try
            {
                var layout = manager.GetLayoutById("klar");
                var content = LayoutContentParser.Parse(ArticleHtml, "Lampe", "Leuchten");
                var html = Squeeze(TemplateRenderer.Render(layout, content, manager.LoadCustomerColors(), manager.LoadCustomerFonts()));

                Assert.Contains("<div class=\"wcs-klar\">", html);
                // The first paragraph becomes the subtitle under the product name.
                Assert.Contains("<h2 class=\"wcs-title\">Lampe</h2><p class=\"wcs-subtitle\">Die Lampe fuer jeden Schreibtisch.</p>", html);
                // The first section appears twice: as a highlight with its first paragraph, and as
                // a heading with its list.
                Assert.Contains("<div class=\"wcs-highlight\"><strong>Helles Licht</strong><p>Erster Absatz.</p></div>", html);
                Assert.Contains("<h3>Helles Licht</h3><ul class=\"wcs-list\"><li>Dimmbar</li><li>LED</li></ul>", html);
                // Each technical data item is rendered as its own list.
                Assert.Contains("<ul><li><strong>Gewicht:</strong> 1 kg</li></ul><ul><li>Hoehe: 40 cm</li></ul>", html);
                Assert.Contains("<p class=\"faq-question\">Ist sie dimmbar?</p><p class=\"faq-answer\">Ja, stufenlos.</p>", html);
                Assert.Contains("--wcs-heading: #123456;", html);
                Assert.Contains(".wcs-klar h2, .wcs-klar .wcs-title { font-size: 22px !important; }", html);
                // No placeholder stays unfilled, and this content produces no notice box.
                Assert.DoesNotContain("{{", html);
                Assert.DoesNotContain("wcs-notice\">", html);
                // An unknown layout id gives null.
                Assert.Null(manager.GetLayoutById("gibt-es-nicht"));
            }
            finally
            {
                File.Delete(Path.Combine(TestSetup.WawiCutFolder, "layout-colors.json"));
                File.Delete(Path.Combine(TestSetup.WawiCutFolder, "layout-fonts.json"));
            }
        }

        [Fact]
        public void FaqJsonLd_KeepsEncodedTagsAsTextInsideItsScript()
        {
            var layout = new LayoutInfo { Namespace = "wcs-t", TemplateHtml = "<div>{{faq.jsonld}}</div>" };
            var content = new LayoutContent { Faq = new FaqContent { IncludeJsonLd = true } };
            content.Faq.Items.Add(new FaqItem { Question = "Passt &lt;b&gt;das&lt;/b&gt;?", Answer = "Ja &lt;/script&gt;&lt;i&gt;x" });

            var html = TemplateRenderer.Render(layout, content, null);

            Assert.Contains("\"name\": \"Passt \\u003cb\\u003edas\\u003c/b\\u003e?\"", html);
            // So the only </script> is the one that closes the script, and the answer's closing
            // tag does not end it early; no <i> element appears either.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(html, "</script>"));
            Assert.DoesNotContain("<i>", html);
        }
    }
}
