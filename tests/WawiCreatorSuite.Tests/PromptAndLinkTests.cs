/*
 * Checks how PromptBuilder reads prompt profiles from prompt_blocks.json in the WawiCut folder.
 * Also checks how LinkingService validates generated shop links and keeps a per-profile link usage
 * file. The file tests write into the per-user folder that TestSetup redirects. Each one undoes
 * its changes in a finally block, so later tests see the default state.
 */
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite;
using Xunit;

namespace WawiCreatorSuite.Tests
{
    public class PromptAndLinkTests
    {
        [Fact]
        public void PromptBuilder_WrapsSharedBlocks_AndFillsVariables_FromTheUsersFile()
        {
            // Profile p lists a block, fehlt, that has no entry in shared_blocks, and a
            // placeholder, offen, that gets no value. Profile leer has a null call2.
            var file = Path.Combine(TestSetup.WawiCutFolder, "prompt_blocks.json");
            Directory.CreateDirectory(TestSetup.WawiCutFolder);
            File.WriteAllText(file, """
                {"version":"t1","shared_blocks":{"role":"Redakteur","tone":"sachlich"},
                 "profiles":{"p":{"call2":{"system_prefix":"Start","system_blocks":["role","fehlt","tone"],"user_template":"Artikel {{artikelname}} von {{hersteller}} {{offen}}"}},
                             "leer":{"call2":null}}}
                """);
            try
            {
                // The singleton must reload to see the file just written. The finally block
                // reloads again after deleting it.
                PromptBuilder.Instance.Reload();
                Assert.Equal("t1", PromptBuilder.Instance.Version);
                // The prefix comes first. Each known block is then wrapped in tags named after it,
                // separated by blank lines, and the unknown block is dropped. ReplaceLineEndings
                // makes the comparison independent of the platform newline.
                Assert.Equal("Start\n\n<role>\nRedakteur\n</role>\n\n<tone>\nsachlich\n</tone>",
                    PromptBuilder.Instance.BuildCall2SystemPrompt("p").ReplaceLineEndings("\n"));
                // Known variables are filled in, and a placeholder with no value stays as written.
                Assert.Equal("Artikel Lampe von ACME {{offen}}", PromptBuilder.Instance.BuildCall2UserPrompt("p",
                    new Dictionary<string, string> { ["artikelname"] = "Lampe", ["hersteller"] = "ACME" }));
                // A null call2 and an unknown profile both give an empty string.
                Assert.Equal("", PromptBuilder.Instance.BuildCall2UserPrompt("leer", new()));
                Assert.Equal("", PromptBuilder.Instance.BuildCall2SystemPrompt("unbekannt"));
            }
            finally
            {
                File.Delete(file);
                PromptBuilder.Instance.Reload();
            }
        }

        private static readonly List<LinkCandidate> Candidates = new()
        {
            new LinkCandidate { KArtikel = 1, Name = "ACME Lampe", ShopUrl = "https://shop.example/lampe" }
        };

        [Fact]
        public void LinkValidation_AcceptsOneGoodLink_AndNamesEachRuleBroken()
        {
            const string good = "<p>Passend zur Leuchte gibt es die <a href=\"https://shop.example/lampe\">ACME Lampe Pro</a> im Shop.</p>";
            // The last argument is the expected number of links. One link to the candidate's URL
            // gives a tuple of true and an empty error.
            Assert.Equal((true, ""), LinkingService.ValidateGeneratedLinks(good, Candidates, 1));

            // Asking for 2 links when the text has 1 fails, and the message names the exact count.
            Assert.Contains("exakt 2", LinkingService.ValidateGeneratedLinks(good, Candidates, 2).Error);
            // Each case below breaks one rule, and the assertion checks only that the message
            // names that rule.
            Assert.Contains("Externe URL", LinkingService.ValidateGeneratedLinks(
                good.Replace("shop.example", "fremd.example"), Candidates, 1).Error);
            Assert.Contains("Verbotener Ankertext", LinkingService.ValidateGeneratedLinks(
                "<p>Mehr <a href=\"/lampe\">hier</a>.</p>", Candidates, 1).Error);
            Assert.Contains("Komma", LinkingService.ValidateGeneratedLinks(
                "<p><a href=\"/lampe\">ACME, Lampe Pro</a></p>", Candidates, 1).Error);
            // Two links with the count set to 2 are still refused with this message, so that
            // argument alone does not set the limit.
            Assert.Contains("Zu viele Links", LinkingService.ValidateGeneratedLinks(
                "<p><a href=\"/a\">ACME Lampe Pro</a> und <a href=\"/b\">ACME Lampe Mini</a></p>", Candidates, 2).Error);
            // A link inside the FAQ start and end markers is refused even though the count
            // matches.
            Assert.Contains("FAQ-Bereich", LinkingService.ValidateGeneratedLinks(
                "<p>Text</p><!--WCS_FAQ_START--><h3>Frage?</h3><p>Siehe <a href=\"/lampe\">ACME Lampe Pro</a></p><!--WCS_FAQ_END-->", Candidates, 1).Error);
            // Text that is only whitespace is invalid even when zero links are expected.
            Assert.False(LinkingService.ValidateGeneratedLinks("  ", Candidates, 0).IsValid);
        }

        [Fact]
        public void LinkUsage_IsSavedOnANewProfile_AndLowersTheScore()
        {
            // An existing WawiCut folder is moved aside, so the counter has no folder at all and
            // must create it. The finally block then deletes what was made and moves the kept
            // folder back.
            var file = Path.Combine(TestSetup.WawiCutFolder, "link-usage-counter.json");
            var kept = TestSetup.WawiCutFolder + ".kept";
            if (Directory.Exists(TestSetup.WawiCutFolder)) Directory.Move(TestSetup.WawiCutFolder, kept);
            try
            {
                // Article 7 appears twice, and the three trailing numbers form the profile key
                // 9_9_9 written to the file.
                LinkingService.IncrementLinkUsageBatch(new List<int> { 7, 7 }, 9, 9, 9);

                Assert.True(File.Exists(file));
                Assert.Contains("\"9_9_9\"", File.ReadAllText(file));
                // Two uses of article 7 lower a score of 100 to 70 for that profile.
                Assert.Equal(70, LinkingService.AdjustScoreByUsage(100, 7, 9, 9, 9));
            }
            finally
            {
                if (Directory.Exists(kept))
                {
                    Directory.Delete(TestSetup.WawiCutFolder, true);
                    Directory.Move(kept, TestSetup.WawiCutFolder);
                }
            }
        }
    }
}
