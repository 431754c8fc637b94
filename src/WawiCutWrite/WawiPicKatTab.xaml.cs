/*
 * Saves a cropped image as a category's picture, in a folder the user picks, under a file name
 * made from the category name. EnableButtons loads the categories into a tree and enables image
 * selection only once that succeeds. Saving needs a selected tree item that carries a category
 * tuple and an existing folder; the crop dialog then runs and its image is saved. There is no
 * compose step and no quota count here.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BelnoTo.WawiCutWrite.Controls;
using BelnoTo.WawiCutWrite.Helpers;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// "Bilder zu Kategorien": an image, cropped, saved as the chosen category's image file (named
    /// after the category) in a folder the user picks.
    /// </summary>
    public partial class WawiPicKatTab : UserControl
    {
        private readonly MainWindow main;

        public WawiPicKatTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void EnableButtons()
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // The selection check below relies on each tree item carrying an (int, string)
                    // tuple in its Tag. The folder prefix is display only.
                    CategoryTreeFiller.Fill(CategoryTree, ErpData.LoadCategories(main.settingsTab.DbConnection, 1, 0), name => "📁 " + name);
                    SelectImageButton.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    Logger.WriteLog("Fehler beim Laden der Kategorien: " + ex.Message, 1, "", ex, "Methode: EnableButtons", "Klasse: WawiPicKatTab");
                }
            });
        }

        private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Zielordner für Kategoriebilder" };
            if (dialog.ShowDialog() == true) TargetFolderTextBox.Text = dialog.FolderName;
        }

        private void SelectImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Fails when nothing is selected or the item's Tag is not that tuple. Item2 is the
            // name used both for the file name and for the result line.
            if ((CategoryTree.SelectedItem as TreeViewItem)?.Tag is not ValueTuple<int, string> category)
            {
                main.ShowGlobalProgressWarning("Keine Kategorie", "Bitte links eine Kategorie wählen.");
                return;
            }
            // Directory.Exists is false for empty text or a missing folder. A path typed into the
            // box works as long as it exists.
            if (!Directory.Exists(TargetFolderTextBox.Text))
            {
                main.ShowGlobalProgressWarning("Kein Zielordner", "Bitte zuerst den Zielordner wählen.");
                return;
            }
            var dialog = new OpenFileDialog { Filter = "Bilder|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Alle Dateien|*.*" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                bool isWebP = Path.GetExtension(dialog.FileName).Equals(".webp", StringComparison.OrdinalIgnoreCase);
                var crop = new CropDialogRobust(ImageOutput.Load(dialog.FileName), isFreigestellt: false, sourceIsWebP: isWebP);
                crop.ShowDialog();
                if (!crop.CropDialogResult) return;
                // The name passes through SafeFileName and carries no extension. Save appends one
                // for the chosen format and returns the saved path.
                var saved = ImageOutput.Save(crop.CroppedImage, Path.Combine(TargetFolderTextBox.Text, ContentTools.SafeFileName(category.Item2)),
                    crop.OutputFormat, crop.OutputJpegQuality, crop.OutputConvertWebPToPng);
                ResultList.Items.Add($"✅ {category.Item2}: {saved}");
                main.ShowToastSuccess("Kategoriebild gespeichert");
            }
            catch (Exception ex)
            {
                main.ShowGlobalProgressError("Fehler beim Speichern des Kategoriebilds", ex.Message);
                Logger.WriteLog("Fehler beim Kategoriebild: " + ex.Message, 1, "", ex, "Methode: SelectImageButton_Click", "Klasse: WawiPicKatTab");
            }
        }
    }
}
