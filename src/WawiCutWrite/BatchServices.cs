/*
 * Two plain data holders with no logic of their own: one describes a product candidate with a
 * numeric score, the other pairs generated and current texts for one product with word counts and
 * a status.
 */
using System.Net.Http;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Kandidat für interne Linkvorschläge.
    /// </summary>
    public class LinkCandidate
    {
        public int KArtikel { get; set; }
        public string Artikelnummer { get; set; } = "";
        public string Name { get; set; } = "";
        public string KurzBeschreibung { get; set; } = "";
        public string LangBeschreibung { get; set; } = "";
        public string Hersteller { get; set; } = "";
        public string KategoriePfad { get; set; } = "";
        public string ShopUrl { get; set; } = "";
        /// <summary>
        /// Score defaults to 0, and nothing in this class sets or sorts by it.
        /// </summary>
        public double Score { get; set; }
    }

    /// <summary>
    /// Ergebnis einer Batch-Text-Generierung für einen einzelnen Artikel.
    /// </summary>
    public class BatchGenerationResult
    {
        /// <summary>
        /// Together these four integers identify the product, language, platform and shop that the
        /// texts belong to, and each defaults to 0.
        /// </summary>
        public int kArtikel { get; set; }
        public int kSprache { get; set; }
        public int kPlattform { get; set; }
        public int kShop { get; set; }
        public string Artikelnummer { get; set; } = "";
        public string ArtikelName { get; set; } = "";
        /// <summary>
        /// Each generated text has a current counterpart of the same kind, and all of them start as
        /// empty strings rather than null.
        /// </summary>
        public string GeneratedShortDesc { get; set; } = "";
        public string GeneratedLongDesc { get; set; } = "";
        public string GeneratedTitleTag { get; set; } = "";
        public string GeneratedMetaDesc { get; set; } = "";
        public string CurrentShortDesc { get; set; } = "";
        public string CurrentLongDesc { get; set; } = "";
        public string CurrentTitleTag { get; set; } = "";
        public string CurrentMetaDesc { get; set; } = "";
        /// <summary>
        /// A new result starts with the status "pending" and an empty error message.
        /// </summary>
        public string Status { get; set; } = "pending";
        public string ErrorMessage { get; set; } = "";
        /// <summary>
        /// The word count fields all default to zero, and nothing here ties WordCount to the
        /// per-field counts.
        /// </summary>
        public int WordCount { get; set; }
        public int WordsShortDesc { get; set; }
        public int WordsLongDesc { get; set; }
        public int WordsTitleTag { get; set; }
        public int WordsMetaDesc { get; set; }
        public int CandidateInputWords { get; set; }
        public int CandidateInputCharged { get; set; }
        public int CandidateCount { get; set; }
        /// <summary>
        /// IsAccepted starts as true, so a new result counts as accepted until it is set to false.
        /// </summary>
        public bool IsAccepted { get; set; } = true;
        public bool HadInternalLinking { get; set; }
    }
}
