/*
 * Stores and restores the results of a legal text analysis for each article number, as indented
 * JSON files under the user's roaming application-data folder. SaveAnalysis writes the results
 * together with a SHA-256 hash of the analysed text. LoadAnalysis returns the stored results only
 * when the current text hashes to the same value, so any change to the text makes the stored
 * analysis count as absent. Both public methods catch every exception, log it through
 * Logger.WriteLog and carry on without throwing. Both derive the file name in the same way, so the
 * two must stay in step.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    public static class LegalAnalysisManager
    {
        /// <summary>
        /// Only SaveAnalysis creates this folder. When it is missing, LoadAnalysis simply finds no
        /// file and reports no analysis.
        /// </summary>
        private static readonly string BasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WawiCut", "LegalAnalysis");

        /// <summary>
        /// The caller gets no signal whether the write succeeded, because failures are only logged.
        /// </summary>
        public static void SaveAnalysis(string artikelnummer, string originalText, string explanation, 
            List<string> foundWords, List<string> foundPhrases, List<string> problematicSentences)
        {
            try
            {
                Directory.CreateDirectory(BasePath);

                // This hash is the validity key that LoadAnalysis compares later. Only the hash is
                // compared, not original_text.
                var textHash = CreateTextHash(originalText);

                // These property names become the JSON keys. LoadAnalysis reads text_hash,
                // explanation, found_words, found_phrases and problematic_sentences by exactly
                // these names, so renaming one breaks loading. LoadAnalysis does not read
                // timestamp or explanation_word_count.
                var analysisData = new
                {
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    artikelnummer = artikelnummer,
                    text_hash = textHash,
                    original_text = originalText,
                    explanation = explanation,
                    found_words = foundWords,
                    found_phrases = foundPhrases,
                    problematic_sentences = problematicSentences,
                    explanation_word_count = CountWords(explanation)
                };

                // One file per article number, so a new save overwrites the earlier analysis for
                // that article; characters not allowed in a file name become "_".
                var filePath = Path.Combine(BasePath, $"{string.Join("_", artikelnummer.Split(Path.GetInvalidFileNameChars()))}_analysis.json");
                var jsonData = JsonSerializer.Serialize(analysisData, new JsonSerializerOptions { WriteIndented = true });
                // WriteAllText replaces any existing file for the same article.
                File.WriteAllText(filePath, jsonData);
            }
            catch (Exception ex)
            {
                // The save is lost and the method returns normally.
                Logger.WriteLog($"Fehler beim Speichern der Analyse für Artikelnummer {artikelnummer}: {ex.Message}",
                    1, "", ex, "Methode: SaveAnalysis", "Klasse: LegalAnalysisManager", "");
            }
        }

        /// <summary>
        /// Every failure path returns the same result: false, an empty explanation and three new
        /// empty lists. These paths are a missing file, a changed text, a missing key and a read or
        /// parse error, and callers cannot tell them apart.
        /// </summary>
        public static (bool HasValidAnalysis, string Explanation, List<string> FoundWords, 
                      List<string> FoundPhrases, List<string> ProblematicSentences) 
            LoadAnalysis(string artikelnummer, string currentText)
        {
            try
            {
                // This must build the same name as SaveAnalysis, or saved analyses are never found
                // again.
                var filePath = Path.Combine(BasePath, $"{string.Join("_", artikelnummer.Split(Path.GetInvalidFileNameChars()))}_analysis.json");

                if (!File.Exists(filePath))
                {
                    return (false, "", new List<string>(), new List<string>(), new List<string>());
                }

                var jsonData = File.ReadAllText(filePath);
                var analysisData = JsonSerializer.Deserialize<JsonElement>(jsonData);

                var currentTextHash = CreateTextHash(currentText);
                // GetProperty throws when "text_hash" or "explanation" is absent. The catch below
                // turns that into the "no analysis" result.
                var savedTextHash = analysisData.GetProperty("text_hash").GetString() ?? "";

                // For example, saving for "Rotes Kleid." and loading with "Rotes Kleid!" gives
                // different hashes, and the stored analysis is ignored.
                if (currentTextHash != savedTextHash)
                {
                    return (false, "", new List<string>(), new List<string>(), new List<string>());
                }

                var explanation = analysisData.GetProperty("explanation").GetString() ?? "";

                var foundWords = new List<string>();
                // The three lists are optional, so a missing key leaves an empty list. A key that
                // holds a non-array makes EnumerateArray throw, which the catch handles.
                if (analysisData.TryGetProperty("found_words", out var wordsProp))
                {
                    foreach (var word in wordsProp.EnumerateArray())
                    {
                        // JSON null entries become empty strings instead of being dropped.
                        foundWords.Add(word.GetString() ?? "");
                    }
                }

                var foundPhrases = new List<string>();
                if (analysisData.TryGetProperty("found_phrases", out var phrasesProp))
                {
                    foreach (var phrase in phrasesProp.EnumerateArray())
                    {
                        foundPhrases.Add(phrase.GetString() ?? "");
                    }
                }

                var problematicSentences = new List<string>();
                if (analysisData.TryGetProperty("problematic_sentences", out var sentencesProp))
                {
                    foreach (var sentence in sentencesProp.EnumerateArray())
                    {
                        problematicSentences.Add(sentence.GetString() ?? "");
                    }
                }

                return (true, explanation, foundWords, foundPhrases, problematicSentences);
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Fehler beim Laden der Analyse für Artikelnummer {artikelnummer}: {ex.Message}",
                    1, "", ex, "Methode: LoadAnalysis", "Klasse: LegalAnalysisManager", "");

                return (false, "", new List<string>(), new List<string>(), new List<string>());
            }
        }

        /// <summary>
        /// Returns "" for both null and empty input, so those two hash alike. Otherwise it hashes
        /// the UTF-8 bytes of the trimmed text, which means "abc " and "abc" give the same hash.
        /// The result is the 32-byte digest as Base64, which is 44 characters long.
        /// </summary>
        private static string CreateTextHash(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            using var sha256 = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(text.Trim());
            var hashBytes = sha256.ComputeHash(bytes);
            return Convert.ToBase64String(hashBytes);
        }

        private static int CountWords(string text)
        {
            return WordCountHelper.CountWords(text);
        }
    }
}
