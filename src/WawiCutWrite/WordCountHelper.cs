using System.Net;
using System.Text.RegularExpressions;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Counts the words of a text that may hold HTML; tags are not words.
    /// </summary>
    public static class WordCountHelper
    {
        public static int CountWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            var plain = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " "));
            return Regex.Matches(plain, @"[\p{L}\p{N}]+(?:[-'’.][\p{L}\p{N}]+)*").Count;
        }
    }
}
