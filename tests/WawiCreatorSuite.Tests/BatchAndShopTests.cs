/*
 * Tests the batch generator on one article and the shop analysis calculator over two articles. The
 * batch tests pass a fresh BatchGenerationResult to BatchTextGenerator.GenerateAsync and check its
 * status, texts and per-text word counts. The failure test sets the static FailNextAiRequests
 * counter of StandInServer.Server so the AI calls get 503. It resets that counter in finally,
 * because other tests share the same static state.
 */
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite;
using Xunit;

namespace WawiCreatorSuite.Tests
{
    /// <summary>The batch's per-article generation and word accounting, and the shop analysis' counts and scores.</summary>
    public class BatchAndShopTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test reloads the
        /// shared PromptBuilder singleton instead of running on whatever state an earlier test left
        /// in it.
        /// </summary>
        public BatchAndShopTests() => PromptBuilder.Instance.Reload();

        /// <summary>
        /// Default settings with product name ACME Lampe and manufacturer ACME; the long text is
        /// later checked to contain the name.
        /// </summary>
        private static Dictionary<string, string> Vars() => new JsonConfigManager.PromptSettings()
            .ToProductVariables("ACME Lampe", "ACME", new List<string> { "Leuchten" }, "Kurz", "Lang");

        [Fact]
        public async Task BatchArticle_GetsTheFlaggedTexts_AndTheirBilledWords()
        {
            // Short and meta descriptions are switched off, so the short text must stay empty and
            // WordCount must equal the long text's words plus the title tag's words.
            var settings = new JsonConfigManager.PromptSettings { GenerateShortDesc = false, GenerateMetaDesc = false };
            var item = new BatchGenerationResult { Artikelnummer = "B-1" };

            await BatchTextGenerator.GenerateAsync(item, settings, Vars(), null, 0, CancellationToken.None);

            Assert.Equal("done", item.Status);
            Assert.Contains("ACME Lampe", item.GeneratedLongDesc);
            Assert.Equal("", item.GeneratedShortDesc);
            // The title tag must hold no markup, and its billed count must match
            // WordCountHelper.CountWords on it.
            Assert.DoesNotContain("<", item.GeneratedTitleTag);
            Assert.Equal(WordCountHelper.CountWords(item.GeneratedTitleTag), item.WordsTitleTag);
            Assert.Equal(item.WordsLongDesc + item.WordsTitleTag, item.WordCount);
            Assert.False(item.HadInternalLinking);
        }

        [Fact]
        public async Task BatchArticle_WhoseCallsFail_IsAnErrorAndChargesNothing()
        {
            // The count is large enough that the article's AI requests are answered with HTTP 503,
            // since the server decrements it once per request; finally sets it back to 0 even if
            // the call throws.
            StandInServer.Server.FailNextAiRequests = 100;
            var item = new BatchGenerationResult();
            try
            {
                await BatchTextGenerator.GenerateAsync(item, new JsonConfigManager.PromptSettings(), Vars(), null, 0, CancellationToken.None);
            }
            finally
            {
                StandInServer.Server.FailNextAiRequests = 0;
            }
            // A failed article ends with status error, the HTTP status in its message and no
            // billed words.
            Assert.Equal("error", item.Status);
            Assert.Contains("HTTP 503", item.ErrorMessage);
            Assert.Equal(0, item.WordCount);
        }

        [Fact]
        public void ShopAnalyse_CountsEachGap_AndScoresTextAndData()
        {
            // good has every field filled and passes each length check; its link is relative and
            // counts as internal, and the empty FAQ markers count as an FAQ.
            var good = new ShopArticleFacts
            {
                TitleTag = "ACME Tischlampe LED dimmbar – 40 cm, warmweiß", MetaDescription = new string('m', 140),
                Kurzbeschreibung = string.Join(" ", Enumerable.Repeat("wort", 25)),
                Beschreibung = "<h2>Licht</h2><p>" + string.Join(" ", Enumerable.Repeat("wort", 160)) + " <a href=\"/lampe-pro\">ACME Lampe Pro</a></p><!--WCS_FAQ_START--><!--WCS_FAQ_END-->",
                Bilder = 2, Ean = "4006381333931", HatHersteller = true, Gewicht = 1, Laenge = 20, Breite = 20, Hoehe = 40
            };
            // bare has a title equal to its meta, no short text, no images and only one dimension,
            // and a link to another host than the shop URL, so each gap counter is 1 of 2.
            var bare = new ShopArticleFacts { TitleTag = "Lampe", MetaDescription = "Lampe", Beschreibung = "<p>Kurz <a href=\"https://fremd.example/x\">extern</a></p>", Laenge = 1 };

            var r = ShopAnalyseCalculator.Analyse(new[] { good, bare }, "https://shop.example");

            Assert.Equal(2, r.ArtikelGesamt);
            Assert.Equal((1, 1, 1, 1), (r.TitleZuKurz, r.MetaZuKurz, r.DuplicateTitleMeta, r.OhneKurzbeschreibung));
            Assert.Equal((1, 1, 1, 1), (r.LangbeschreibungZuKurz, r.OhneH2Tags, r.OhneInterneLinks, r.OhneFaq));
            Assert.Equal((1, 1, 1, 1, 1), (r.OhneBilder, r.OhneEan, r.OhneHersteller, r.OhneGewicht, r.OhneMasse));
            Assert.Equal(0, r.OhneTitle + r.TitleZuLang + r.OhneMeta + r.MetaZuLang + r.OhneLangbeschreibung);
            // With one of two articles free of gaps, the text, data and overall scores are each
            // 50; an empty list gives 0.
            Assert.Equal(50, r.SeoTextScore);
            Assert.Equal(50, r.DatenScore);
            Assert.Equal(50, r.GesamtScore);
            Assert.Equal(0, ShopAnalyseCalculator.Analyse(Array.Empty<ShopArticleFacts>()).GesamtScore);
        }
    }
}
