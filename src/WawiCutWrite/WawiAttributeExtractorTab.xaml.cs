/*
 * Asks the AI to read attribute name/value pairs from one article's descriptions, then lists them
 * in a grid for copying. The article picker supplies the article along with its language, platform
 * and shop. Choosing an article clears the grid and enables extraction. Extraction loads the
 * texts, strips their HTML and asks for a JSON array. It parses the reply into the attributes list
 * and charges the word count of the formatted attributes against the licence. Copy puts that same
 * formatted text on the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>"Attribute extrahieren": the AI reads attribute name/value pairs from an article's descriptions.</summary>
    public partial class WawiAttributeExtractorTab : UserControl
    {
        private readonly MainWindow main;
        private ProductScanResult article;
        /// <summary>
        /// Starts as an empty list rather than null, so formatting works before the first
        /// extraction. Each successful reply replaces it.
        /// </summary>
        private List<ExtractedAttribute> attributes = new();

        public WawiAttributeExtractorTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void EnableButtons()
        {
            Dispatcher.Invoke(() => ArticlePicker.Load(main));
        }

        private void ArticlePicker_ArticleChosen(object sender, ProductScanResult chosen)
        {
            article = chosen;
            ArticleHeaderText.Text = $"{chosen.ArtNr} – {chosen.Name}";
            AttributeGrid.ItemsSource = null;
            ExtractButton.IsEnabled = true;
            // Copy stays disabled until the next extraction, because attributes still holds the
            // previous article's list.
            CopyButton.IsEnabled = false;
        }

        private async void ExtractButton_Click(object sender, RoutedEventArgs e)
        {
            if (article == null) return;
            // Without a valid licence, a call is blocked only when the trial words are at or below
            // zero. Any positive remainder lets the call through, however long the reply turns out
            // to be.
            if (!main.licenseTab.LizenzGueltig && main.licenseTab.WoerterVerfuegbarTrial <= 0)
            {
                main.ShowGlobalProgressWarning("Kontingent", "Wortkontingent aufgebraucht.");
                return;
            }
            var busy = new ProgressDialog { Owner = Window.GetWindow(this) };
            ExtractButton.IsEnabled = false;
            busy.Show();
            try
            {
                // The texts load synchronously on the UI thread, before the AI call is awaited.
                var texts = ErpData.LoadArticleTexts(main.settingsTab.DbConnection, article.KArtikel, ArticlePicker.KSprache, ArticlePicker.KPlattform, ArticlePicker.KShop);
                string prompt = $"Lies aus den Beschreibungen des Artikels alle Attribute (Eigenschaften wie Farbe, Material, Maße, Leistung) mit ihrem Wert aus. " +
                                $"Nur Angaben, die im Text stehen.\n\nArtikel: {article.Name}\n\nKurzbeschreibung:\n{ProductTextEinzelTab.StripHtml(texts.Kurzbeschreibung)}\n\n" +
                                $"Beschreibung:\n{ProductTextEinzelTab.StripHtml(texts.Beschreibung)}\n\n" +
                                "Antworte nur mit einem JSON-Array: [{\"name\": \"Attribut\", \"wert\": \"Wert\"}]";
                var result = await AiApiService.CallStandard("Du extrahierst Produktattribute aus E-Commerce-Texten. Antworte ausschliesslich mit validem JSON.", prompt);
                // The busy dialog is hidden before the result is checked, so error and success
                // messages show without it behind them. The finally block still closes it.
                busy.Hide();
                if (!result.Success)
                {
                    main.ShowGlobalProgressError("Extraktion fehlgeschlagen", result.Error);
                    return;
                }
                attributes = ContentTools.ParseAttributes(result.Content);
                AttributeGrid.ItemsSource = attributes;
                CopyButton.IsEnabled = attributes.Count > 0;
                // Only the formatted, parsed attributes are counted, not the raw reply. A count of
                // zero reports nothing.
                int words = WordCountHelper.CountWords(ContentTools.FormatAttributes(attributes));
                if (words > 0) main.licenseTab.ReportUsedWords(words);
                if (attributes.Count == 0) main.ShowGlobalProgressWarning("Keine Attribute", "Die Antwort enthielt keine Attribute.");
                else main.ShowToastSuccess($"{attributes.Count} Attribute gefunden");
            }
            catch (Exception ex)
            {
                busy.Hide();
                main.ShowGlobalProgressError("Fehler bei der Extraktion", ex.Message);
                Logger.WriteLog("Fehler bei der Attribut-Extraktion: " + ex.Message, 1, "", ex, "Methode: ExtractButton_Click", "Klasse: WawiAttributeExtractorTab");
            }
            finally
            {
                // Runs on every path, including the early return after a failed AI result.
                busy.Close();
                ExtractButton.IsEnabled = true;
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(ContentTools.FormatAttributes(attributes));
            main.ShowToastSuccess("Attribute kopiert");
        }
    }
}
