using BelnoTo.WawiCutWrite.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelnoTo.WawiCutWrite.Helpers
{
    /// <summary>
    /// Turns product HTML into LayoutContent; only h2, h3, p and li elements are read, and other
    /// markup outside them is ignored.
    /// </summary>
    public static class LayoutContentParser
    {
        // ============================================================
        // ÖFFENTLICHE API
        // ============================================================

        /// <summary>
        /// Parst HTML-Inhalt in LayoutContent-Datenobjekt
        /// </summary>
        public static LayoutContent Parse(string htmlText, string artikelName, string kategorie = "")
        {
            // Empty or whitespace input still yields a usable page whose subtitle repeats the
            // article name.
            if (string.IsNullOrWhiteSpace(htmlText))
                return CreateMinimalContent(artikelName, kategorie);

            var content = new LayoutContent
            {
                Title = artikelName,
                Tag = !string.IsNullOrEmpty(kategorie) ? kategorie : ""
            };

            // Zuerst in Blöcke splitten
            var blocks = SplitByH2(htmlText);

            // Intro-Absatz (erster Absatz im HTML, VOR allen H2)
            // splitByH2 packt den Intro-Text als ersten Block mit leerem Title
            if (blocks.Count > 0 && string.IsNullOrEmpty(blocks[0].Title))
            {
                // A leading block without title holds text before the first h2; it feeds only
                // subtitle and highlight and is dropped from the sections.
                var introBlock = blocks[0];
                if (introBlock.Paragraphs.Count > 0)
                {
                    content.Subtitle = introBlock.Paragraphs[0]; // Intro-Absatz

                    // The highlight title here is the second paragraph cut to at most 60
                    // characters at a word boundary, because this block has no heading to use.
                    if (introBlock.Paragraphs.Count > 1)
                    {
                        // Highlight aus zweitem Absatz des Intro-Blocks
                        content.Highlight = new HighlightContent
                        {
                            Title = TruncateToPhrase(StripHtml(introBlock.Paragraphs[1]), 60),
                            Text = introBlock.Paragraphs[1]
                        };
                    }
                }
                blocks.RemoveAt(0); // Block gehört zu Hero, nicht zu Hauptbereich
            }

            // Hero-Daten aus erstem H2-Block
            if (string.IsNullOrEmpty(content.Subtitle) && blocks.Count > 0)
            {
                // Only reached when no intro text preceded the first h2; the first section then
                // gives up its opening paragraph as subtitle.
                var firstBlock = blocks[0];
                if (firstBlock.Paragraphs.Count > 0)
                {
                    content.Subtitle = firstBlock.Paragraphs[0];
                    // Highlight aus zweitem Absatz des ersten Blocks
                    if (firstBlock.Paragraphs.Count > 1)
                    {
                        content.Highlight = new HighlightContent
                        {
                            Title = CleanTitle(firstBlock.Title),
                            Text = firstBlock.Paragraphs[1]
                        };
                    }
                    // Removing the subtitle keeps it from appearing twice; the second paragraph
                    // stays, so the highlight text is also shown in that section.
                    firstBlock.Paragraphs.RemoveAt(0); // Subtitle aus Paragraphs entfernen

                    // Wenn firstBlock jetzt leer ist, aus Blocks entfernen
                    if (firstBlock.Paragraphs.Count == 0 && firstBlock.ListItems.Count == 0)
                        blocks.RemoveAt(0);
                }
            }

            // Badges erkennen
            content.Badges = ExtractBadges(htmlText, artikelName);

            // Restliche Blöcke verarbeiten
            foreach (var block in blocks)
            {
                // Keywords are matched as substrings of the lower-cased title, so "Technische
                // Daten & FAQ" counts as FAQ because that check comes first.
                string titleLower = block.Title.ToLower().Trim();

                // FAQ-Block erkennen
                if (FaqTitleKeywords.Any(kw => titleLower.Contains(kw)))
                {
                    // A later matching block replaces an earlier one, so only the last FAQ block
                    // is kept; the same holds for tech specs and notice.
                    content.Faq = ParseFaqBlock(block);
                }
                // Techn. Spezifikationen erkennen
                else if (TechTitleKeywords.Any(kw => titleLower.Contains(kw)))
                {
                    content.TechSpecs = ParseTechSpecsBlock(block);
                }
                // Hinweis-Box erkennen
                else if (NoticeTitleKeywords.Any(kw => titleLower.Contains(kw)))
                {
                    content.NoticeTitle = CleanTitle(block.Title);
                    // The notice is flattened to plain text: paragraphs and then list items joined
                    // by single spaces, with all markup dropped.
                    content.NoticeText = string.Join(" ", block.Paragraphs.Select(p => StripHtml(p)));
                    // Wenn es ListItems gibt, das als Text anhängen
                    if (block.ListItems.Count > 0)
                        content.NoticeText += " " + string.Join(" ", block.ListItems.Select(li => StripHtml(li)));
                }
                // Regulärer Content-Block
                else
                {
                    // Paragraphs and list items are passed on with their inner HTML intact; only
                    // the title is stripped.
                    content.Sections.Add(new ContentSection
                    {
                        Title = CleanTitle(block.Title),
                        Paragraphs = block.Paragraphs,
                        ListItems = block.ListItems
                    });
                }
            }

            // Fallback: Highlight aus erster Section
            if (content.Highlight == null && content.Sections.Count > 0)
            {
                // Last resort so a highlight exists whenever any section has a paragraph; that
                // paragraph stays in the section as well.
                var firstSection = content.Sections[0];
                if (firstSection.Paragraphs.Count > 0)
                {
                    content.Highlight = new HighlightContent
                    {
                        Title = CleanTitle(firstSection.Title),
                        Text = firstSection.Paragraphs[0]
                    };
                }
            }

            return content;
        }

        // ============================================================
        // HTML BLOCK PARSING
        // ============================================================

        /// <summary>
        /// Teilt HTML in Blöcke nach h2-Überschriften.
        /// Die Reihenfolge von <p> innerhalb eines Blocks wird beibehalten.
        /// </summary>
        private static List<HtmlBlock> SplitByH2(string html)
        {
            // Elements are read in document order, so content before the first h2 collects in an
            // untitled block.
            var blocks = new List<HtmlBlock>();
            var currentBlock = new HtmlBlock();

            // H2 = Section-Start,  normale P und H3 = Content,  li = Liste
            var matches = Regex.Matches(html,
                @"<h2[^>]*>(.*?)</h2>|<h3[^>]*>(.*?)</h3>|<p[^>]*>(.*?)</p>|<li[^>]*>(.*?)</li>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // An h3 waits for the next non-empty paragraph and is paired with it as question and
            // answer; an h2 discards a waiting h3.
            string? pendingH3 = null;

            foreach (Match match in matches)
            {
                // Group 1 is h2, 2 is h3, 3 is p, 4 is li; exactly one succeeds per match.
                if (match.Groups[1].Success)
                {
                    // h2-Überschrift = neuer Block
                    if (!string.IsNullOrEmpty(currentBlock.Title) ||
                        currentBlock.Paragraphs.Count > 0 ||
                        currentBlock.ListItems.Count > 0)
                    {
                        // This check ignores H3Pairs, so an untitled block holding only h3 pairs
                        // is dropped when the next h2 starts; the final check includes them.
                        blocks.Add(currentBlock);
                    }
                    currentBlock = new HtmlBlock { Title = StripHtml(match.Groups[1].Value).Trim() };
                    pendingH3 = null;
                }
                else if (match.Groups[2].Success)
                {
                    // h3-Überschrift (z. B. FAQ-Frage)
                    pendingH3 = StripHtml(match.Groups[2].Value).Trim();
                }
                else if (match.Groups[3].Success)
                {
                    // Normaler Absatz
                    string pContent = match.Groups[3].Value.Trim();
                    // Paragraphs that are empty after tag removal, such as "<p>&nbsp;</p>", are
                    // skipped and do not consume a waiting h3.
                    if (!string.IsNullOrWhiteSpace(StripHtml(pContent)))
                    {
                        if (pendingH3 != null)
                        {
                            currentBlock.H3Pairs.Add((pendingH3, pContent));
                            pendingH3 = null;
                        }
                        else
                        {
                            currentBlock.Paragraphs.Add(pContent);
                        }
                    }
                }
                else if (match.Groups[4].Success)
                {
                    // Liste
                    string liContent = match.Groups[4].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(StripHtml(liContent)))
                    {
                        currentBlock.ListItems.Add(liContent);
                    }
                }
            }

            // Letzten Block hinzufügen
            if (!string.IsNullOrEmpty(currentBlock.Title) ||
                currentBlock.Paragraphs.Count > 0 ||
                currentBlock.ListItems.Count > 0 ||
                currentBlock.H3Pairs.Count > 0)
            {
                blocks.Add(currentBlock);
            }

            return blocks;
        }

        // ============================================================
        // SPEZIELLE BLOCK-PARSER
        // ============================================================

        /// <summary>
        /// Parst einen FAQ-Block. 
        /// Unterstützt sowohl H3-Fragen mit Antwort-Absatz als auch 
        /// einfache Absatzfolgen aus Frage und Antwort.
        /// </summary>
        private static FaqContent? ParseFaqBlock(HtmlBlock block)
        {
            // Structured data output stays off; the flag is never set to true here.
            var faq = new FaqContent
            {
                Title = CleanTitle(block.Title),
                IncludeJsonLd = false
            };

            // Wenn H3-Paare vorhanden (Frage + Antwort)
            foreach (var (question, answer) in block.H3Pairs)
            {
                // The question is already plain text from SplitByH2; the answer is stripped here.
                faq.Items.Add(new FaqItem
                {
                    Question = question,
                    Answer = StripHtml(answer)
                });
            }

            // Falls keine H3-Paare vorhanden sind,
            // Absätze paarweise als Frage und Antwort deuten
            if (faq.Items.Count == 0 && block.Paragraphs.Count > 0)
            {
                // Absatz als Frage übernehmen, wenn er auf ? endet,
                // den nächsten Absatz als Antwort
                for (int i = 0; i < block.Paragraphs.Count - 1; i++)
                {
                    // A paragraph that is no question is skipped on its own; a question takes the
                    // next paragraph as its answer, so an intro paragraph does not shift the pairs.
                    // The last paragraph is never read as a question, so the fallback to an empty
                    // answer never applies.
                    string question = StripHtml(block.Paragraphs[i]);
                    string answer = i + 1 < block.Paragraphs.Count
                        ? StripHtml(block.Paragraphs[i + 1])
                        : "";

                    // The question is already stripped, so the "<strong>" test only matches if the text
                    // itself contains that string; in practice only questions ending in "?" are
                    // kept.
                    if (question.EndsWith("?") || question.Contains("<strong>"))
                    {
                        faq.Items.Add(new FaqItem { Question = question, Answer = answer });
                        i++;
                    }
                }
            }

            // Null when nothing qualified, so the page shows no FAQ rather than an empty one.
            return faq.Items.Count > 0 ? faq : null;
        }

        /// <summary>
        /// Parst technische Spezifikationen aus einem Block.
        /// Listenpunkte werden auf zwei Spalten verteilt (links die erste Hälfte).
        /// Ohne Listenpunkte werden die Absätze einspaltig links übernommen.
        /// </summary>
        private static TechSpecsContent? ParseTechSpecsBlock(HtmlBlock block)
        {
            var specs = new TechSpecsContent
            {
                Title = CleanTitle(block.Title)
            };

            var allItems = block.ListItems.ToList();
            // Rounds up so the left column gets the extra item: 5 items give 3 left and 2 right.
            int half = (allItems.Count + 1) / 2;
            specs.LeftItems = allItems.Take(half).ToList();
            specs.RightItems = allItems.Skip(half).ToList();

            // Keine Listen vorhanden → Absätze einspaltig links
            if (specs.LeftItems.Count == 0 && block.Paragraphs.Count > 0)
                specs.LeftItems = block.Paragraphs;

            // Null for a block with no list items and no paragraphs, so no empty spec table is
            // shown.
            return specs.LeftItems.Count > 0 || specs.RightItems.Count > 0 ? specs : null;
        }

        // ============================================================
        // BADGE-EXTRAKTION
        // ============================================================

        /// <summary>
        /// Extrahiert Badges aus dem HTML
        /// Sucht nach <strong> Tags oder li-Anfangsworten
        /// </summary>
        private static List<string> ExtractBadges(string html, string artikelName)
        {
            var badges = new List<string>();

            // Methode 1: Suche nach <strong> Tags im gesamten HTML (häufiges Muster)
            var strongMatches = Regex.Matches(html, @"<strong>(.*?)</strong>", RegexOptions.IgnoreCase);
            // Searches the whole HTML, including FAQ and notice text, and keeps the first six
            // distinct short labels in document order.
            foreach (Match sMatch in strongMatches)
            {
                string text = StripHtml(sMatch.Groups[1].Value).Trim();
                // Badge ist kurz (3-40 Zeichen), ohne Punkt und ohne Doppelpunkt am Ende
                if (text.Length >= 3 && text.Length <= 40 &&
                    !text.Contains(".") && !text.EndsWith(":") &&
                    badges.Count < 6 &&
                    !badges.Any(b => b.Equals(text, StringComparison.OrdinalIgnoreCase)))
                {
                    badges.Add(text);
                }
            }

            // Methode 2: Falls zu wenige Badges, li-Anfangswörter prüfen
            if (badges.Count < 3)
            {
                // Only runs when fewer than three badges were found; it reads bold text at the
                // start of list items, trailing colon removed, such as
                // "<li><strong>Wasserdicht:</strong>".
                var liMatches = Regex.Matches(html, @"<li[^>]*>\s*<strong>(.*?)</strong>", RegexOptions.IgnoreCase);
                foreach (Match liMatch in liMatches)
                {
                    string text = StripHtml(liMatch.Groups[1].Value).Trim().TrimEnd(':');
                    if (text.Length >= 3 && text.Length <= 40 &&
                        badges.Count < 6 &&
                        !badges.Any(b => b.Equals(text, StringComparison.OrdinalIgnoreCase)))
                    {
                        badges.Add(text);
                    }
                }
            }

            return badges;
        }

        // ============================================================
        // HILFSMETHODEN
        // ============================================================

        /// <summary>
        /// Entfernt alle HTML-Tags und dekodiert HTML-Entities
        /// </summary>
        private static string StripHtml(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            // Tags become spaces so adjacent words stay apart; decoding comes after so encoded
            // "&lt;" is not removed as a tag.
            string noTags = Regex.Replace(html, @"<[^>]+>", " ");
            string decoded = System.Net.WebUtility.HtmlDecode(noTags);
            // Mehrfache Leerzeichen reduzieren
            return Regex.Replace(decoded, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Bereinigt eine Überschrift (entfernt Tags, trimmt)
        /// </summary>
        private static string CleanTitle(string title)
        {
            return StripHtml(title).Trim();
        }

        private static string TruncateToPhrase(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text;
            // Beim letzten Leerzeichen innerhalb maxLength abschneiden
            int cutAt = text.LastIndexOf(' ', maxLength);
            // If there is no space in the first maxLength+1 characters, or only one at position 0,
            // the text is cut hard at maxLength.
            if (cutAt <= 0) return text.Substring(0, maxLength);
            return text.Substring(0, cutAt);
        }

        private static LayoutContent CreateMinimalContent(string artikelName, string kategorie)
        {
            return new LayoutContent
            {
                Title = artikelName,
                Tag = kategorie,
                Subtitle = artikelName
            };
        }

        private static readonly string[] FaqTitleKeywords = new[]
        {
            "faq", "häufige fragen", "haeufige fragen", "frequently asked",
            "fragen und antworten", "fragen & antworten"
        };

        private static readonly string[] TechTitleKeywords = new[]
        {
            "technische", "spezifikation", "technical", "datenblatt",
            "technische details", "technische daten", "technische informationen"
        };

        private static readonly string[] NoticeTitleKeywords = new[]
        {
            "hinweis", "wichtig", "notice", "achtung", "disclaimer"
        };

        // ============================================================
        // INTERNAL DATA STRUCTURES
        // ============================================================

        private class HtmlBlock
        {
            public string Title { get; set; } = "";
            public List<string> Paragraphs { get; set; } = new();
            public List<string> ListItems { get; set; } = new();
            public List<(string Question, string Answer)> H3Pairs { get; set; } = new();
        }
    }
}
