/*
 * Tests plain helpers: reading AI attribute replies, blog variables and file names, content
 * analysis scores, category analysis, prompt settings loaded from JSON, SEO bolding, and link
 * helpers. Only PromptSettings_DriveProfileFlagsAndVariables touches disk. It writes the prompt
 * JSON at JsonConfigManager.PromptJsonPath and deletes it in finally, so later tests do not read
 * that file.
 */
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite;
using Xunit;

namespace WawiCreatorSuite.Tests
{
    /// <summary>Plain logic of the content planner, attribute extractor, category images, analyses and helpers of the text tabs.</summary>
    public class ContentTests
    {
        [Fact]
        public void AttributeReply_IsReadFromJsonOrLines()
        {
            // The reply sits in a json code fence; the entry with an empty name is dropped, and
            // both name/wert and Name/value keys are read, leaving two lines.
            var json = ContentTools.ParseAttributes("```json\n[{\"name\":\"Farbe\",\"wert\":\"Rot\"},{\"name\":\"\",\"wert\":\"x\"},{\"Name\":\"Gewicht\",\"value\":\"1 kg\"}]\n```");
            Assert.Equal(new[] { "Farbe: Rot", "Gewicht: 1 kg" }, ContentTools.FormatAttributes(json).Split(Environment.NewLine));

            // Without JSON the reply is read line by line: a leading - or * is removed, and a line
            // with no colon is skipped.
            var lines = ContentTools.ParseAttributes("- Material: Holz\nohne Doppelpunkt\n* Höhe: 40 cm");
            Assert.Equal(new[] { "Material: Holz", "Höhe: 40 cm" }, ContentTools.FormatAttributes(lines).Split(Environment.NewLine));
        }

        [Fact]
        public void BlogVariables_AndCategoryFileNames()
        {
            // The topic is trimmed, article names are joined with comma and space, and the word
            // count becomes the string 600.
            var vars = ContentTools.BlogVariables("  Licht im Büro ", "Leuchten", new[] { "Lampe A", "Lampe B" }, 600);
            Assert.Equal(("Licht im Büro", "Leuchten", "Lampe A, Lampe B", "600"), (vars["thema"], vars["kategorie"], vars["artikel"], vars["wortanzahl"]));
            // Slash and colon each become an underscore while spaces stay; a name of only dots and
            // spaces falls back to Kategorie.
            Assert.Equal("Lampen_Leuchten_ Innen", ContentTools.SafeFileName("Lampen/Leuchten: Innen"));
            Assert.Equal("Kategorie", ContentTools.SafeFileName(" .. "));
        }

        [Fact]
        public void ContentAnalysisReply_ScoresTotalAndSystem()
        {
            var result = System.Text.Json.JsonSerializer.Deserialize<AiContentExpertenResult>(
                "{\"Kriterien\":{\"experience\":{\"score\":7,\"kommentar\":\"zu generisch\"},\"trust\":{\"score\":14},\"lesefluss\":{\"score\":9}}}",
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The scores are 7, 14 and 9, but trust counts as 10, so the total is 26.
            Assert.Equal(7 + 10 + 9, result.GesamtScore());
            // SystemScore is 17 of 70 scaled to 100 and rounded: 24.29 gives 24.
            Assert.Equal((int)Math.Round(17 * 100 / 70.0), result.SystemScore());
            Assert.Equal("zu generisch", result.Alle()[0].Kriterium.kommentar);
            // The second entry of Alle is a criterion that is absent from the reply, so the entry
            // exists but its Kriterium is null.
            Assert.Null(result.Alle()[1].Kriterium);
        }

        [Fact]
        public void CategoryAnalysis_FindsManufacturersAndRecurringWords()
        {
            var articles = new List<LinkableArticle>
            {
                new() { Name = "Zebra Etikettendrucker Thermodirekt", Hersteller = "Zebra" },
                new() { Name = "Zebra Etikettendrucker Thermotransfer", Hersteller = "Zebra" },
                new() { Name = "Citizen Etikettendrucker Thermodirekt 203 dpi", Hersteller = "Citizen" },
            };
            // Manufacturers are ordered by article count, Zebra with 2 before Citizen with 1.
            // Etikettendrucker, found in 3 names, and Thermodirekt, found in 2, become side
            // keywords. Zebra, also found in 2 names, and the words found only once are not
            // listed.
            var r = CategoryAnalysisResult.Analyse("Drucker", new[] { "Zubehör" }, articles);
            Assert.Equal(new[] { "Zebra", "Citizen" }, r.TopHersteller);
            Assert.Equal(new[] { "Etikettendrucker", "Thermodirekt" }, r.NebenKeywords);
            Assert.Equal(new[] { "Zubehör" }, r.SubcategoryNames);
        }

        [Fact]
        public void PromptSettings_DriveProfileFlagsAndVariables()
        {
            var path = JsonConfigManager.PromptJsonPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The JSON picks a long-text format whose name says 5 paragraphs and 5 questions, the
            // fliesstext short format, no title tag, SEO bolding and a length of 500.
            File.WriteAllText(path, "{\"expertise\":\"IT/POS\",\"textformat\":\"Infotext D - Inhalt und technische Daten mit 5 Absätzen und 5 Fragen\",\"shortDescFormat\":\"fliesstext\",\"generateTitleTag\":false,\"seoFettAktiv\":true,\"textlaenge\":500}");
            try
            {
                var s = JsonConfigManager.LoadPromptSettingsFromJson();
                Assert.Equal("product_short_fliesstext", JsonConfigManager.ResolveShortDescProfile(s));
                Assert.False(s.GenerateTitleTag);
                Assert.True(s.GenerateLongDesc);
                var v = s.ToProductVariables("Lampe", "", new List<string> { "Leuchten", "Tisch" }, "", "Text");
                // Paragraph count, FAQ and technical data flags follow from that format. An empty
                // manufacturer and an empty short text become placeholders, and the first category
                // is the main one.
                Assert.Equal(("IT/POS", "5", "Ja", "Ja", "500"), (v["expertise"], v["absatz_anzahl"], v["faq_aktiv"], v["tech_aktiv"], v["wortanzahl"]));
                Assert.Equal(("(unbekannt)", "Leuchten", "Tisch", "(keine vorhanden)"), (v["hersteller"], v["hauptkategorie"], v["weitere_kategorien"], v["kurzbeschreibung"]));

                // Only the first mention inside a paragraph is bolded. The heading and the second
                // ACME Lampe stay plain, and ACME inside the already bolded name is not bolded
                // again.
                Assert.Equal("<h2>ACME Lampe</h2><p>Die <strong>ACME Lampe</strong> von <strong>ACME</strong> leuchtet. ACME Lampe</p>",
                    SeoStrongTagHelper.ApplySeoStrongTags("<h2>ACME Lampe</h2><p>Die ACME Lampe von ACME leuchtet. ACME Lampe</p>", "ACME Lampe", "", "ACME"));
            }
            finally
            {
                File.Delete(path);
            }
            // Once the prompt file is deleted, the same kind of call adds no strong tag.
            Assert.Equal("<p>ACME</p>", SeoStrongTagHelper.ApplySeoStrongTags("<p>ACME</p>", "ACME", "", ""));
        }

        [Fact]
        public void LinkHelpers_FindLinks_DropLinkBlocks_AndBuildShopUrls()
        {
            const string html = "<p>Siehe <a href=\"https://shop.example/a\" rel=\"x\">Lampe <b>A</b></a>.</p><h3>Passend dazu</h3><ul><li><a href=\"/b\">B</a></li></ul>";
            var links = ContentTools.ExtractLinks(html);
            // Anchor text is returned with inner tags removed, and relative hrefs are kept as they
            // are.
            Assert.Equal(new[] { "https://shop.example/a|Lampe A", "/b|B" }, links.Select(l => l.Url + "|" + l.AnchorText));
            // The block from the Passend dazu heading through its list is cut, and the inline link
            // stays.
            Assert.Equal("<p>Siehe <a href=\"https://shop.example/a\" rel=\"x\">Lampe <b>A</b></a>.</p>", ContentTools.RemoveLinkBlock(html));
            // The URL is lower-cased with hyphens for spaces and oe for Ö, and the base's trailing
            // slash is not doubled.
            Assert.Equal("https://shop.example/acme-lampe-oe-20", ErpData.ArticleUrl("https://shop.example/", "ACME Lampe Ö 20"));
            // At the same first argument, a true flag scores higher, and a readable name scores
            // higher than a code such as AL-2000.
            Assert.True(ErpData.ScoreLinkCandidate(2, true, "ACME Lampe") > ErpData.ScoreLinkCandidate(2, false, "ACME Lampe"));
            Assert.True(ErpData.ScoreLinkCandidate(1, false, "ACME Lampe") > ErpData.ScoreLinkCandidate(1, false, "AL-2000"));
        }
    }
}
