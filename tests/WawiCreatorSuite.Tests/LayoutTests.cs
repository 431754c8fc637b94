using BelnoTo.WawiCutWrite.Helpers;
using BelnoTo.WawiCutWrite.Models;
using Xunit;

namespace WawiCreatorSuite.Tests
{
    public class LayoutTests
    {
        private const string ArticleHtml =
            "<p>Die Lampe fuer jeden Schreibtisch.</p>" +
            "<h2>Helles Licht</h2><p>Erster Absatz.</p><ul><li>Dimmbar</li><li>LED</li></ul>" +
            "<h2>Technische Daten</h2><ul><li><strong>Gewicht:</strong> 1 kg</li><li>Hoehe: 40 cm</li></ul>" +
            "<h2>Häufige Fragen</h2><h3>Ist sie dimmbar?</h3><p>Ja, stufenlos.</p>";

        private const string Template =
            "<style>.{{namespace}} h2 { color: var(--wcs-heading); }</style>" +
            "<div class=\"{{namespace}}\"><h1>{{hero.title}}</h1><p>{{hero.subtitle}}</p>" +
            "{{@sections}}<h2>{{.title}}</h2>{{@.paragraphs}}<p>{{.}}</p>{{/@.paragraphs}}<ul>{{@.list_items}}<li>{{.}}</li>{{/@.list_items}}</ul>{{/@sections}}" +
            "{{#tech}}<ul class=\"l\">{{@tech.left}}<li>{{.}}</li>{{/@tech.left}}</ul><ul class=\"r\">{{@tech.right}}<li>{{.}}</li>{{/@tech.right}}</ul>{{/tech}}" +
            "{{#faq}}<h2>{{faq.title}}</h2>{{@faq.items}}<b>{{.question}}</b><i>{{.answer}}</i>{{/@faq.items}}{{/faq}}" +
            "{{#notice}}<aside>{{notice.text}}</aside>{{/notice}}</div>";

        [Fact]
        public void ParseThenRender_PutsEachPartInItsPlace()
        {
            var content = LayoutContentParser.Parse(ArticleHtml, "Lampe", "Leuchten");
            var layout = new LayoutInfo { Id = "t", Namespace = "wcs-t", TemplateHtml = Template };
            var html = TemplateRenderer.Render(layout, content, new LayoutColors { Heading = "#123456" },
                new FontSettings { SizeH2 = "22" });

            Assert.Contains("<h1>Lampe</h1><p>Die Lampe fuer jeden Schreibtisch.</p>", html);
            Assert.Contains("<h2>Helles Licht</h2><p>Erster Absatz.</p><ul><li>Dimmbar</li><li>LED</li></ul>", html);
            Assert.Contains("<ul class=\"l\"><li><strong>Gewicht:</strong> 1 kg</li></ul><ul class=\"r\"><li>Hoehe: 40 cm</li></ul>", html);
            Assert.Contains("<b>Ist sie dimmbar?</b><i>Ja, stufenlos.</i>", html);
            Assert.Contains("--wcs-heading: #123456;", html);
            Assert.Contains(".wcs-t h2, .wcs-t .wcs-title { font-size: 22px !important; }", html);
            Assert.DoesNotContain("{{", html);
            Assert.DoesNotContain("<aside>", html);
        }
    }
}
