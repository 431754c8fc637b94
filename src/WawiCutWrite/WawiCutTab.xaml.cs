/*
 * Cuts out each chosen image through a background-removal client and lets the user crop the result
 * and pick a background and output format. It then composes the image with the settings and saves
 * it beside the source under the source's name plus "_freigestellt". Files are handled one after
 * another, and the quota is checked before each, so a batch stops once the trial quota runs out. A
 * used image is reported as soon as the cut-out succeeds, before cropping, so a cancelled crop
 * still counts. Every outcome adds a line to the result list.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BelnoTo.WawiCreatorSuite.Manager;
using BelnoTo.WawiCutWrite.Helpers;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// "Bilder freistellen": cuts out the chosen images through the background service, lets the
    /// user crop them and choose background and format, adds the watermark and saves each beside its
    /// original. Every cut-out counts against the image quota.
    /// </summary>
    public partial class WawiCutTab : UserControl
    {
        private readonly MainWindow main;

        public WawiCutTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        /// <summary>Called after the database connects; cutting out images needs no database, so nothing loads here.</summary>
        public void EnableButtons()
        {
        }

        /// <summary>
        /// True only without a valid licence and with trial images at or below zero; a valid
        /// licence is never stopped here.
        /// </summary>
        private bool ImageQuotaExhausted => !main.licenseTab.LizenzGueltig && main.licenseTab.BilderVerfuegbarTrial <= 0;

        private async void SelectImagesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Multiselect = true, Filter = "Bilder|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Alle Dateien|*.*" };
            if (dialog.ShowDialog() != true) return;
            // Disabled for the whole batch so a second selection cannot interleave with it; the
            // finally block enables it again.
            SelectImagesButton.IsEnabled = false;
            try
            {
                foreach (var file in dialog.FileNames)
                {
                    if (ImageQuotaExhausted)
                    {
                        main.ShowGlobalProgressWarning("Kontingent aufgebraucht", "Ihr tägliches kostenfreies Bildkontingent ist aufgebraucht.",
                            $"Verfügbar: {main.licenseTab.BilderVerfuegbarTrial}/{main.licenseTab.BilderTrial} Bilder");
                        break;
                    }
                    // Files are awaited one at a time. ProcessAsync catches its own exceptions, so
                    // one failing file does not end the loop.
                    await ProcessAsync(file);
                }
            }
            finally
            {
                SelectImagesButton.IsEnabled = true;
            }
        }

        private async Task ProcessAsync(string file)
        {
            try
            {
                // Taken from the source's extension, because the crop dialog receives only the
                // cut-out image and could not tell otherwise.
                bool isWebP = Path.GetExtension(file).Equals(".webp", StringComparison.OrdinalIgnoreCase);
                main.ShowGlobalProgressCustom(true, "Bild wird freigestellt", Path.GetFileName(file), "Freistellen");
                main.SetGlobalProgressStep(1);
                var (cutOut, error) = await PixianApiClient.RemoveBackgroundAsync(ImageOutput.Load(file));
                main.SetGlobalProgressDone();
                // The progress overlay is hidden before the modal crop dialog opens.
                main.ShowGlobalProgressCustom(false);
                if (cutOut == null)
                {
                    main.ShowGlobalProgressError("Freistellen fehlgeschlagen", Path.GetFileName(file), error);
                    ResultList.Items.Add($"❌ {Path.GetFileName(file)}: {error}");
                    return;
                }
                // Charged only for a non-null cut-out, and before the user decides whether to keep
                // it.
                main.licenseTab.ReportUsedImages(1);

                var crop = new CropDialogRobust(cutOut, isFreigestellt: true, sourceIsWebP: isWebP);
                crop.ShowDialog();
                if (!crop.CropDialogResult)
                {
                    ResultList.Items.Add($"↷ {Path.GetFileName(file)}: nicht übernommen");
                    return;
                }
                var image = ImageOutput.Compose(crop.CroppedImage, crop.OutputBackgroundColor, main.settingsTab);
                // The target path has no extension. Save receives the chosen format and returns
                // the full saved path, which is what the list shows. For example, C:\img\shoe.jpg
                // leads to C:\img\shoe_freigestellt plus whatever extension Save adds.
                var target = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_freigestellt");
                var saved = ImageOutput.Save(image, target, crop.OutputFormat, crop.OutputJpegQuality, crop.OutputConvertWebPToPng);
                ResultList.Items.Add($"✅ {saved}");
                main.ShowToastSuccess("Gespeichert: " + Path.GetFileName(saved));
            }
            catch (Exception ex)
            {
                // Hides the overlay in case the exception came while it was still shown.
                main.ShowGlobalProgressCustom(false);
                main.ShowGlobalProgressError("Fehler beim Freistellen", ex.Message);
                Logger.WriteLog("Fehler beim Freistellen: " + ex.Message, 1, "", ex, "Methode: ProcessAsync", "Klasse: WawiCutTab");
            }
        }
    }
}
