/*
 * Produces one batch item's texts by running each enabled profile in turn. The result and the
 * billed word count of each profile are stored on the item, and a failed profile is recorded
 * without stopping the others. Afterwards the long text can be rewritten with internal links from
 * the candidates, with the candidates' input charged on top. Word totals and status are then set.
 * A cancel still totals the words already billed, and any other exception ends the run with status
 * "error" and its message.
 */
using System.Text.RegularExpressions;
using BelnoTo.WawiCreatorSuite.Manager;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Generates one article's texts for the batch the way the single tab's auto workflow does (same
    /// profiles and generate flags), optionally with internal links, and accounts its words in the
    /// BatchGenerationResult.
    /// </summary>
    public static class BatchTextGenerator
    {
        public static async Task GenerateAsync(BatchGenerationResult item, JsonConfigManager.PromptSettings settings,
            Dictionary<string, string> variables, List<LinkCandidate> candidates, int linkCount, CancellationToken ct)
        {
            // The item moves through the status strings "running", then "done", "error" or
            // "cancelled".
            item.Status = "running";
            var errors = new List<string>();
            try
            {
                // A failed or blank response adds "profile: reason" to errors, returns an empty
                // string and never calls setWords, so that part's word count stays unchanged.
                async Task<string> Run(string profile, bool plain, Action<int> setWords)
                {
                    var r = await AiApiService.Generate(profile, variables, null, ct);
                    // This check sits after the call, so a response that arrives after a cancel is
                    // neither stored nor counted.
                    ct.ThrowIfCancellationRequested();
                    if (!r.Success || string.IsNullOrWhiteSpace(r.Content))
                    {
                        errors.Add($"{profile}: {(r.Success ? "leere Antwort" : r.Error)}");
                        return "";
                    }
                    // For title and meta, tags are removed, then whitespace, then surrounding
                    // quotes. For example, "\"<b>Gartenschere</b>\"" becomes Gartenschere.
                    var text = plain ? Regex.Replace(r.Content, @"<[^>]+>", "").Trim().Trim('"', '\'') : r.Content;
                    // Words are counted on the text as stored, and CalculateBilledWords then
                    // adjusts that count using the response.
                    setWords(AiApiService.CalculateBilledWords(WordCountHelper.CountWords(text), r));
                    return text;
                }

                // The strong tags are applied to the generated long text with the main category
                // only. An empty result passes through unchanged.
                if (settings.GenerateLongDesc)
                    item.GeneratedLongDesc = SeoStrongTagHelper.ApplySeoStrongTags(await Run("product_long", false, w => item.WordsLongDesc = w),
                        variables.GetValueOrDefault("artikelname"), variables.GetValueOrDefault("hauptkategorie"), variables.GetValueOrDefault("hersteller"));
                if (settings.GenerateShortDesc)
                    item.GeneratedShortDesc = await Run(JsonConfigManager.ResolveShortDescProfile(settings), false, w => item.WordsShortDesc = w);
                if (settings.GenerateTitleTag)
                    item.GeneratedTitleTag = await Run("product_title", true, w => item.WordsTitleTag = w);
                if (settings.GenerateMetaDesc)
                    item.GeneratedMetaDesc = await Run("product_meta", true, w => item.WordsMetaDesc = w);

                // Links go into the new long text when there is one, otherwise into the article's
                // current text. Either way, the linked result is stored as GeneratedLongDesc.
                var linkSource = !string.IsNullOrWhiteSpace(item.GeneratedLongDesc) ? item.GeneratedLongDesc : item.CurrentLongDesc;
                if (candidates?.Count > 0 && linkCount > 0 && !string.IsNullOrWhiteSpace(linkSource))
                    await AddLinksAsync(item, linkSource, candidates, linkCount, errors);

                // For example, a long text of 300 words, a short text of 50, a title of 8, a meta
                // of 20 and 150 charged candidate words give 528.
                item.WordCount = item.WordsLongDesc + item.WordsShortDesc + item.WordsTitleTag + item.WordsMetaDesc + item.CandidateInputCharged;
                // "done" needs at least one billed word, so a run where every profile fails ends
                // as "error".
                item.Status = item.WordCount > 0 ? "done" : "error";
                // The collected errors are kept even when the status is "done".
                item.ErrorMessage = string.Join("; ", errors);
            }
            catch (OperationCanceledException)
            {
                // The texts generated before the cancel stay in the item, so their words are charged.
                item.WordCount = item.WordsLongDesc + item.WordsShortDesc + item.WordsTitleTag + item.WordsMetaDesc + item.CandidateInputCharged;
                // ErrorMessage is not changed here, so it keeps whatever it held before.
                item.Status = "cancelled";
            }
            catch (Exception ex)
            {
                // WordCount is not recomputed on this path.
                item.Status = "error";
                item.ErrorMessage = ex.Message;
            }
        }

        /// <summary>Links as in the single tab: the candidates' input is charged at one third.</summary>
        private static async Task AddLinksAsync(BatchGenerationResult item, string text, List<LinkCandidate> candidates, int linkCount, List<string> errors)
        {
            var linked = await LinkingService.GenerateLinksForExistingText(text, candidates, linkCount, false);
            // When linking yields nothing, the text stays unlinked and no candidate words are
            // charged.
            if (string.IsNullOrEmpty(linked))
            {
                errors.Add("Verlinkung fehlgeschlagen");
                return;
            }
            // A failed validation triggers a single repair attempt. If the repair returns nothing,
            // the unvalidated linked text is kept.
            var (valid, error) = LinkingService.ValidateGeneratedLinks(linked, candidates, linkCount);
            if (!valid)
            {
                var repaired = await LinkingService.RepairLinkedText(linked, candidates, linkCount, error);
                if (!string.IsNullOrEmpty(repaired)) linked = repaired;
            }
            item.GeneratedLongDesc = linked;
            item.HadInternalLinking = true;
            item.CandidateCount = candidates.Count;
            // For example, candidates with 100, 200 and 150 words of descriptions give 450 input
            // words and 150 charged. Integer division drops remainders, so 10 words are charged as
            // 3.
            item.CandidateInputWords = candidates.Sum(c => WordCountHelper.CountWords(c.KurzBeschreibung ?? "") + WordCountHelper.CountWords(c.LangBeschreibung ?? ""));
            item.CandidateInputCharged = item.CandidateInputWords / 3;
            // Usage is counted only for candidates whose exact href="url" appears in the final
            // text.
            LinkingService.IncrementLinkUsageBatch(candidates.Where(c => linked.Contains("href=\"" + c.ShopUrl + "\"")).Select(c => c.KArtikel).ToList(), item.kSprache, item.kPlattform, item.kShop);
        }
    }
}
