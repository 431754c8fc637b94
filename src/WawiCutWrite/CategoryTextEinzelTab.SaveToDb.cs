/*
 * Handles the tab's save button: it checks that there is HTML text and a selected category, then
 * awaits SaveCategoryTextToDatabase with the button disabled. A true result clears the
 * unsaved-changes hint and lists the category, language, platform and shop in a success message. A
 * false result shows a warning, and an exception is logged and shown as an error. Every message
 * goes through the optional main window reference.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BelnoTo.WawiCutWrite.Logging;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite
{
    public partial class CategoryTextEinzelTab : UserControl
    {
        private async void SaveToDbButton_Click(object sender, RoutedEventArgs e)
        {
            // Both checks return before the try block, so the button is never disabled on these
            // paths.
            if (string.IsNullOrWhiteSpace(HtmlTextBox.Text))
            {
                main?.ShowGlobalProgressWarning("Kein Text", new[] { "Es gibt keinen Text zum Speichern." });
                return;
            }
            
            // A category key of zero counts as no category selected.
            if (currentKKategorie == 0)
            {
                main?.ShowGlobalProgressWarning("Keine Kategorie", new[] { "Keine Kategorie ausgewählt." });
                return;
            }

            try
            {
                // While the save is awaited, the disabled button stops a second click from
                // starting a parallel save.
                SaveToDbButton.IsEnabled = false;

                // Speichere Text via BL
                bool success = await SaveCategoryTextToDatabase();

                if (success)
                {
                    // The unsaved-changes hint is cleared only when the save reports success.
                    ShowUnsavedChangesHint(false);

                    var msg = new[]
                    {
                        $"Kategorie: {currentKategorieName}",
                        $"Sprache: {currentKSprache}",
                        $"Plattform: {currentKPlattform}",
                        $"Shop: {currentKShop}",
                        "",
                        "WICHTIG: Damit die Änderungen im Shop sichtbar werden, müssen Sie in JTL-Wawi:",
                        "1. Die Kategorie öffnen und speichern",
                        "2. Einen Shop-Abgleich durchführen"
                    };

                    main?.ShowGlobalProgressSuccess("Erfolgreich gespeichert", msg);
                }
                else
                {
                    main?.ShowGlobalProgressWarning("Speichern fehlgeschlagen",
                        new[] { "Der Text konnte nicht gespeichert werden (keine Zeilen betroffen)." });
                }
            }
            catch (Exception ex)
            {
                // The error is logged before it is shown, so it is recorded even when main is
                // null.
                Logger.WriteLog($"Fehler beim Speichern: {ex.Message}", 1,
                    "", ex,
                    "Methode: SaveToDbButton_Click",
                    "Klasse: CategoryTextEinzelTab");

                main?.ShowGlobalProgressError("Fehler beim Speichern",
                    new[] { ex.Message });
            }
            finally
            {
                // This runs on success, on failure and after an exception, so the button is always
                // usable again.
                SaveToDbButton.IsEnabled = true;
            }
        }
    }
}
