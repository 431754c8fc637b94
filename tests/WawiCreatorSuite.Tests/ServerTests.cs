/*
 * Runs the AI proxy and release API clients against the local HTTP server that TestSetup starts
 * and points WCS_PROXY_URL and WCS_RELEASE_API_URL at. Tests read
 * StandInServer.Server.LastAiRequest to see the JSON that was sent. They set server fields such as
 * FailNextAiRequests and ReleaseApiKey to force errors. xUnit creates a new instance for each
 * test, so the constructor reloads the prompt profiles before every test.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite;
using Xunit;

namespace WawiCreatorSuite.Tests
{
    /// <summary>
    /// The program's calls to the AI proxy and the release API, against the stand-in on 127.0.0.1.
    /// </summary>
    public class ServerTests
    {
        public ServerTests() => PromptBuilder.Instance.Reload();

        /// <summary>
        /// Only beschreibung changes between calls. short_desc_length is the word count that the
        /// short profile copies into wortanzahl.
        /// </summary>
        private static Dictionary<string, string> Article(string beschreibung) => new()
        {
            ["artikelname"] = "ACME Lampe", ["hersteller"] = "ACME", ["hauptkategorie"] = "Leuchten",
            ["kurzbeschreibung"] = "Helle **LED** Lampe", ["beschreibung"] = beschreibung, ["short_desc_length"] = "40"
        };

        [Fact]
        public async Task Generate_SendsTheProfilesPrompts_AndTheChosenModel_AndCleansTheReply()
        {
            // The short profile is set to the Sonnet constant, so the request names that model and
            // the result is flagged UsedSonnet.
            WcsSettings.Instance.ModelProductShort = WcsSettings.ModelSonnet;
            var vars = Article("eins");
            var shortResult = await AiApiService.Generate("product_short_fliesstext", vars);

            var request = JsonNode.Parse(StandInServer.Server.LastAiRequest);
            Assert.Equal("claude-sonnet", (string)request["model"]);
            Assert.Equal(PromptBuilder.Instance.BuildCall2SystemPrompt("product_short_fliesstext"), (string)request["messages"][0]["content"]);
            // The length reaches the user message, and Generate also writes it into the caller's
            // dictionary under wortanzahl.
            Assert.Contains("Laenge: etwa 40 Woerter", (string)request["messages"][1]["content"]);
            Assert.Equal("40", vars["wortanzahl"]);
            Assert.True(shortResult.Success);
            Assert.True(shortResult.UsedSonnet);
            // A Sonnet result is billed at three times the words, so 10 becomes 30. The title
            // below uses the standard model and stays at 10.
            Assert.Equal(30, AiApiService.CalculateBilledWords(10, shortResult));
            Assert.StartsWith("<p>Produkt: ACME Lampe", shortResult.Content);

            var title = await AiApiService.Generate("product_title", Article("x"));
            Assert.False(title.UsedSonnet);
            Assert.Equal(10, AiApiService.CalculateBilledWords(10, title));
            // The title has no tags, and the Markdown bold markers from kurzbeschreibung are gone.
            Assert.DoesNotContain("<", title.Content);
            Assert.Contains("Helle LED Lampe", title.Content);
        }

        [Fact]
        public async Task CallStandard_ReportsHttpErrors_AndTriesAgainWhenAsked()
        {
            // An empty user prompt gets HTTP 400, and the error text starts with the status.
            var failed = await AiApiService.CallStandard("system", "");
            Assert.False(failed.Success);
            Assert.StartsWith("HTTP 400", failed.Error);

            // Two attempts fail, yet with maxRetries 2 the call still succeeds and returns the
            // echoed prompt.
            StandInServer.Server.FailNextAiRequests = 2;
            var retried = await AiApiService.CallStandard("system", "Hallo", maxRetries: 2);
            Assert.True(retried.Success);
            Assert.Equal("Hallo", retried.Content);

            // With the default retry setting, one failure is enough to put the 503 into the error.
            StandInServer.Server.FailNextAiRequests = 1;
            var once = await AiApiService.CallStandard("system", "Hallo");
            Assert.Contains("503", once.Error);
        }

        [Fact]
        public async Task LinksForExistingText_SendsOnlyTheMainText_AndPutsTheFaqBack()
        {
            const string faq = "<!--WCS_FAQ_START--><h3>Frage?</h3><p>Antwort.</p><!--WCS_FAQ_END-->";
            var candidates = new List<LinkCandidate> { new() { Name = "ACME Lampe Pro", ShopUrl = "https://shop.example/pro" } };

            // The last two arguments are the link count and a flag. The FAQ must stay out of the
            // request and be restored afterwards.
            var linked = await LinkingService.GenerateLinksForExistingText("<p>Haupttext der Lampe.</p>\n" + faq, candidates, 1, false);

            // Message 1 is the user message, and message 0 is the system prompt.
            var user = (string)JsonNode.Parse(StandInServer.Server.LastAiRequest)["messages"][1]["content"];
            Assert.Contains("<p>Haupttext der Lampe.</p>", user);
            Assert.Contains("https://shop.example/pro", user);
            Assert.DoesNotContain("WCS_FAQ", user);
            // The FAQ comes back unchanged at the end, after a newline, as in the input.
            Assert.EndsWith("\n" + faq, linked);
        }

        [Fact]
        public async Task ReleaseApi_ServesReleasesAndChanges_AndRefusesAWrongKey()
        {
            var releases = await ReleaseManager.GetReleases();
            Assert.Contains(releases, r => r.releaseNumber == "1.1.0");
            // GetChanges without an argument returns more entries than when filtered to release id
            // 2, and every filtered entry carries that id.
            Assert.True((await ReleaseManager.GetChanges()).Count > (await ReleaseManager.GetChanges(2)).Count);
            Assert.All(await ReleaseManager.GetChanges(2), c => Assert.Equal(2, c.releaseId));

            // The old key is kept so the finally block can restore it for later tests. With a
            // wrong key the client throws HttpRequestException with status 401.
            var key = StandInServer.Server.ReleaseApiKey;
            StandInServer.Server.ReleaseApiKey = "anderer-schluessel";
            try
            {
                var ex = await Assert.ThrowsAsync<HttpRequestException>(() => ReleaseManager.GetReleases());
                Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ex.StatusCode);
            }
            finally
            {
                StandInServer.Server.ReleaseApiKey = key;
            }
        }

        [Fact]
        public async Task ReleaseSetup_IsDownloadedWhole_WithProgressUpTo100()
        {
            var target = Path.Combine(TestSetup.Root, "setup.exe");
            var reported = new List<double>();
            // SyncProgress reports straight on the calling thread, while Progress<T> posts to a
            // captured context. So every value is in the list when the await returns.
            await ReleaseManager.DownloadSetup(2, target, new SyncProgress(reported.Add));

            // The download must match setup.bin in the test output folder byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "setup.bin")), File.ReadAllBytes(target));
            Assert.Equal(100, reported.Last());
        }

        private class SyncProgress(Action<double> report) : IProgress<double>
        {
            public void Report(double value) => report(value);
        }
    }
}
