/*
 * Writes a blog post for a chosen category and topic in two steps, shown in the main window's
 * global progress overlay. First it loads the category's articles and asks the AI service for text
 * with the "blog" profile; then it asks the linking service to weave links to up to three of those
 * articles into that text. The billed words of both steps are added up and reported to the license
 * tab only on success. TryLoadCategories must run after the database connects, because it fills
 * the tree and enables the generate button.
 */
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Controls;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// "Content-Planer": writes a blog post on a topic for a category (step 1) and links articles of
    /// that category in it (step 2).
    /// </summary>
    public partial class ContentPlanerTab : UserControl
    {
        /// <summary>
        /// Cap on inserted links; the real count is Math.Min(3, candidates), e.g. 2 articles in the
        /// category → 2 links.
        /// </summary>
        private const int MaxLinks = 3;
        private readonly MainWindow main;

        public ContentPlanerTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        /// <summary>Loads the categories when the database is connected; does nothing otherwise.</summary>
        public void TryLoadCategories()
        {
            // Returns silently while the settings tab or the connection is missing, leaving the
            // tree and the button as they were.
            if (main?.settingsTab?.DbConnected != true) return;
            try
            {
                // Language 1 and shop 0 select the JTL-Wawi category names; each node's Tag is
                // (id, name), which the click handler reads back.
                CategoryTreeFiller.Fill(CategoryTree, ErpData.LoadCategories(main.settingsTab.DbConnection, 1, 0), name => "📁 " + name);
                GenerateBlogButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Fehler beim Laden der Kategorien: " + ex.Message, 1, "", ex, "Methode: TryLoadCategories", "Klasse: ContentPlanerTab");
            }
        }

        private async void GenerateBlogButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag pattern matches the (int, string) tuple that CategoryTreeFiller stores; a
            // missing selection or a blank topic stops here.
            if ((CategoryTree.SelectedItem as TreeViewItem)?.Tag is not ValueTuple<int, string> category || string.IsNullOrWhiteSpace(TopicInput.Text))
            {
                main.ShowGlobalProgressWarning("Angaben fehlen", "Bitte eine Kategorie wählen und ein Thema eingeben.");
                return;
            }
            // Only an unlicensed user with no trial words left is blocked; a valid license skips
            // the quota check.
            if (!main.licenseTab.LizenzGueltig && main.licenseTab.WoerterVerfuegbarTrial <= 0)
            {
                main.ShowGlobalProgressWarning("Kontingent", "Wortkontingent aufgebraucht.");
                return;
            }

            // Disabled for the whole async run; the finally block re-enables it on every path,
            // including the early return on AI failure.
            GenerateBlogButton.IsEnabled = false;
            main.ShowGlobalProgressForBlog(true);
            try
            {
                // Articles come from JTL-Wawi descriptions in language 1, ordered by name.
                var articles = ErpData.LoadCategoryArticles(main.settingsTab.DbConnection, category.Item1, 1);
                main.SetGlobalProgressStep(1);
                // BlogVariables passes at most the first 20 article names; Textlaenge from the
                // prompt settings becomes the requested word count.
                var variables = ContentTools.BlogVariables(TopicInput.Text, category.Item2, articles.Select(a => a.Name),
                    JsonConfigManager.LoadPromptSettingsFromJson().Textlaenge);
                var blog = await AiApiService.Generate("blog", variables, new Progress<string>(main.UpdateGlobalProgress));
                if (!blog.Success || string.IsNullOrWhiteSpace(blog.Content))
                {
                    main.ShowGlobalProgressForBlog(false);
                    main.ShowGlobalProgressError("Blogbeitrag fehlgeschlagen", blog.Error);
                    return;
                }
                string text = blog.Content;
                // Billed words are derived from the counted words and the AI result, before any
                // links are added.
                int words = AiApiService.CalculateBilledWords(WordCountHelper.CountWords(text), blog);

                main.SetGlobalProgressStep(2);
                main.UpdateGlobalProgress("Interne Links werden eingebaut");
                string shopUrl = main.settingsTab.GetShopUrl();
                // Only the first 10 articles, in name order, become link candidates, each with a
                // URL built from the shop address and a slug of its name.
                var candidates = articles.Take(10).Select(a => new LinkCandidate
                {
                    KArtikel = a.KArtikel, Artikelnummer = a.Artikelnummer, Name = a.Name, KurzBeschreibung = a.Kurzbeschreibung,
                    Hersteller = a.Hersteller, ShopUrl = ErpData.ArticleUrl(shopUrl, a.Name)
                }).ToList();
                int linkCount = Math.Min(MaxLinks, candidates.Count);
                if (linkCount > 0)
                {
                    // An empty linking result keeps the unlinked text and adds no words.
                    var linked = await LinkingService.GenerateLinksForExistingText(text, candidates, linkCount, false);
                    if (!string.IsNullOrEmpty(linked))
                    {
                        text = linked;
                        // Adds a third of the short-description words of all candidates, in
                        // integer division, e.g. 10 + 20 + 15 = 45 → 15 words.
                        words += candidates.Sum(c => WordCountHelper.CountWords(c.KurzBeschreibung)) / 3;
                        // Usage is recorded only for candidates whose URL appears in the final
                        // text.
                        LinkingService.IncrementLinkUsageBatch(candidates.Where(c => text.Contains(c.ShopUrl)).Select(c => c.KArtikel).ToList(), 1, 1, 0);
                    }
                }

                ResultTextBox.Text = text;
                CopyButton.IsEnabled = true;
                // Words are reported once, after both steps have succeeded.
                main.licenseTab.ReportUsedWords(words);
                main.SetGlobalProgressDone();
                main.ShowGlobalProgressForBlog(false);
                main.ShowGlobalProgressSuccess("Blogbeitrag erstellt", $"Kategorie: {category.Item2}", $"Wörter: {words}");
            }
            catch (Exception ex)
            {
                // Any exception in either step hides the overlay, shows the message and logs it;
                // the button comes back in finally.
                main.ShowGlobalProgressForBlog(false);
                main.ShowGlobalProgressError("Fehler beim Blogbeitrag", ex.Message);
                Logger.WriteLog("Fehler beim Blogbeitrag: " + ex.Message, 1, "", ex, "Methode: GenerateBlogButton_Click", "Klasse: ContentPlanerTab");
            }
            finally
            {
                GenerateBlogButton.IsEnabled = true;
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(ResultTextBox.Text);
            main.ShowToastSuccess("Blogbeitrag kopiert");
        }
    }
}
