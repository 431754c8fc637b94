/*
 * Tests the per-user stores for text versions, SEO and legal analyses, shop analysis results,
 * model choices from wcs_settings.json, and the log file. Each is used through static methods or a
 * singleton Instance. TestSetup points the per-user folders at a temporary root. Tests use
 * separate keys such as V-1, S-1 or L-1 so they do not read each other's entries. The settings
 * test writes its input file itself and deletes it afterwards.
 */
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite;
using BelnoTo.WawiCutWrite.Logging;
using Xunit;

namespace WawiCreatorSuite.Tests
{
    /// <summary>
    /// The per-user JSON/XML stores: text versions, SEO and legal analyses, shop analysis, model choice, log.
    /// </summary>
    public class StoreTests
    {
        [Fact]
        public void TextVersions_KeepOriginalOnce_SkipDuplicates_AndNumberOn()
        {
            // A version key is a string plus three numbers. The second SaveBackup for the same key
            // leaves the first original as it was.
            OriginalTextBackupManager.SaveBackup("V-1", 1, 2, 3, "kurz", "lang", "Titel", "Meta");
            OriginalTextBackupManager.SaveBackup("V-1", 1, 2, 3, "anders", "anders", "", "");
            OriginalTextBackupManager.SaveKiVersion("V-1", 1, 2, 3, "ki kurz", "ki lang", "KI Titel", "KI Meta");
            // This save differs only by surrounding spaces, and the next one equals the original.
            // Neither adds a version, so text is compared trimmed and against the original too.
            OriginalTextBackupManager.SaveKiVersion("V-1", 1, 2, 3, " ki kurz ", "ki lang", "KI Titel", "KI Meta");
            OriginalTextBackupManager.SaveKiVersion("V-1", 1, 2, 3, "kurz", "lang", "Titel", "Meta");

            var versions = OriginalTextBackupManager.GetVersions("V-1", 1, 2, 3);
            Assert.Equal(new[] { "Original", "Version 1" }, versions.Select(v => v.VersionLabel));
            Assert.Equal("ki lang", versions[1].LongDescription);
            // A different last number is a different key with no versions.
            Assert.Empty(OriginalTextBackupManager.GetVersions("V-1", 1, 2, 4));

            OriginalTextBackupManager.SaveBackup("K/1", 1, 1, 0, "a", "a", "", "");
            OriginalTextBackupManager.SaveBackup("K/2", 1, 1, 0, "b", "b", "", "");
            // Every key that starts with K is deleted unless it is in the keep list.
            OriginalTextBackupManager.DeleteVersionsForPrefixExcept("K", new[] { "K/1" });
            Assert.Single(OriginalTextBackupManager.GetVersions("K/1", 1, 1, 0));
            Assert.Empty(OriginalTextBackupManager.GetVersions("K/2", 1, 1, 0));
        }

        [Fact]
        public void TextVersions_AfterTwentyKept_LabelsStayUnique()
        {
            OriginalTextBackupManager.SaveBackup("V-2", 1, 1, 1, "o", "o", "o", "o");
            // 22 KI saves plus the original are more than the store keeps, and 20 entries remain.
            for (int i = 1; i <= 22; i++)
                OriginalTextBackupManager.SaveKiVersion("V-2", 1, 1, 1, "k" + i, "l", "t", "m");

            var labels = OriginalTextBackupManager.GetVersions("V-2", 1, 1, 1).Select(v => v.VersionLabel).ToList();
            // Labels keep counting after older entries drop out, so the newest is Version 22 and
            // no label repeats.
            Assert.Equal(20, labels.Count);
            Assert.Equal(labels.Count, labels.Distinct().Count());
            Assert.Equal("Version 22", labels[^1]);
        }

        [Fact]
        public void SeoAnalysis_UpdateAiContent_KeepsOtherLane()
        {
            // 70 is the website score read back below. The null arguments pass no value.
            SeoAnalysisManager.UpdateWebsite("S-1", true, null, 70, null, 60, null);
            // Updating the AI content lane keeps the website score saved just before. 80 becomes
            // AiContentGesamtScore, and true sets WasExpertenAnalyse.
            SeoAnalysisManager.UpdateAiContent("S-1", 8, 80, "{\"kriterien\":[]}", true, new List<SeoAnalysisCriterion>());

            var entry = SeoAnalysisManager.Load("S-1");
            Assert.Equal(80, entry.AiContentGesamtScore);
            Assert.True(entry.WasExpertenAnalyse);
            Assert.Equal(70, entry.SeoWebsiteScore);
            // A key that was never saved loads as null.
            Assert.Null(SeoAnalysisManager.Load("S-unbekannt"));
        }

        [Fact]
        public void LegalAnalysis_ValidOnlyWhileTextUnchanged()
        {
            // The analysis is stored with the text it was made for, and later loads compare
            // against that text.
            LegalAnalysisManager.SaveAnalysis("L-1", "Ein sicherer Text.", "Begruendung",
                new List<string> { "sicher" }, new List<string>(), new List<string> { "Ein sicherer Text." });

            // Surrounding whitespace is ignored when the current text is compared with the saved
            // one.
            var same = LegalAnalysisManager.LoadAnalysis("L-1", "  Ein sicherer Text.  ");
            Assert.True(same.HasValidAnalysis);
            Assert.Equal("Begruendung", same.Explanation);
            Assert.Equal(new[] { "sicher" }, same.FoundWords);

            // A changed text, or a key that was never saved, gives no valid analysis.
            Assert.False(LegalAnalysisManager.LoadAnalysis("L-1", "Ein geaenderter Text.").HasValidAnalysis);
            Assert.False(LegalAnalysisManager.LoadAnalysis("L-2", "x").HasValidAnalysis);
        }

        [Fact]
        public void ShopAnalyse_SavedResultLoadsBack()
        {
            // SaveResult and LoadResult take no key. The loaded object carries back the saved
            // fields.
            ShopAnalyseResultStore.SaveResult(new ShopAnalyseResultData { GesamtScore = 64, OhneMeta = 3, Sprache = "Deutsch" });
            var loaded = ShopAnalyseResultStore.LoadResult();
            Assert.Equal(64, loaded.GesamtScore);
            Assert.Equal(3, loaded.OhneMeta);
            Assert.Equal("Deutsch", loaded.Sprache);
        }

        [Fact]
        public void ModelChoice_FollowsSettingsFile_OtherProfilesStandard()
        {
            Directory.CreateDirectory(TestSetup.WawiCutFolder);
            // model_product_long names the Sonnet model, and model_product_short is null.
            File.WriteAllText(Path.Combine(TestSetup.WawiCutFolder, "wcs_settings.json"),
                "{\"model_product_long\":\"claude-sonnet\",\"model_product_short\":null}");
            try
            {
                WcsSettings.Instance.Load();
                // product_long maps to ModelProfessional. The null short entry gives ModelSonnet,
                // and blog, which is not in the file, gets ModelHaiku.
                Assert.Equal(AiApiService.ModelProfessional, WcsSettings.Instance.GetModelForProfile("product_long"));
                Assert.Equal(WcsSettings.ModelSonnet, WcsSettings.Instance.GetModelForProfile("product_short_fliesstext"));
                Assert.Equal(WcsSettings.ModelHaiku, WcsSettings.Instance.GetModelForProfile("blog"));
            }
            finally
            {
                File.Delete(Path.Combine(TestSetup.WawiCutFolder, "wcs_settings.json"));
                WcsSettings.Instance.ModelProductLong = WcsSettings.ModelHaiku;
            }
        }

        [Fact]
        public void Logger_WritesEveryCallShapeToTheLogFile()
        {
            // Three call shapes are used: positional with an exception, named arguments, and a
            // string in the exception position. Casting null to string selects that overload.
            Logger.WriteLog("positional", 1, "", new InvalidOperationException("kaputt"), "Methode: A", "Klasse: B");
            Logger.WriteLog("named", SeverityLevel: 2, ex: null, FunctionContext: "Methode: C", ClassContext: "Klasse: D");
            Logger.WriteLog("schema", 0, "", (string)null, "Methode: E", "Klasse: F");

            var log = File.ReadAllText(Logger.LogFilePath);
            // Severities 1, 2 and 0 appear as Fehler, Warnung and Info. The method and class
            // contexts follow in parentheses, joined by a bar.
            Assert.Contains("[Fehler] positional (Methode: A | Klasse: B)", log);
            Assert.Contains("InvalidOperationException: kaputt", log);
            Assert.Contains("[Warnung] named (Methode: C | Klasse: D)", log);
            Assert.Contains("[Info] schema", log);
        }
    }
}
