using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>A release as the update tab lists it.</summary>
    public class ReleaseViewModel
    {
        public string ReleaseNumber { get; set; } = "";
        public DateTime Date { get; set; }
        public bool UpgradeNecessary { get; set; }
        public ObservableCollection<ChangeViewModel> Changes { get; set; } = new();
    }

    /// <summary>One change of a release.</summary>
    public class ChangeViewModel
    {
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public bool IsFix { get; set; }
        public bool IsNewFeature { get; set; }
        public bool IsChange { get; set; }
    }

    /// <summary>
    /// Compares the newest release with the program's version and offers to download and install it.
    /// It holds nothing to release, so it stays usable after Dispose.
    /// </summary>
    public class UpdateChecker : IDisposable
    {
        /// <summary>Set by the update tab once it has loaded them; loaded here when not.</summary>
        public ObservableCollection<ReleaseViewModel> Releases { get; set; }

        /// <summary>Yes: an update exists; No: up to date; Cancel: the check failed. Never throws.</summary>
        public async Task<MessageBoxResult> CheckForUpdatesAsync()
        {
            try
            {
                string newest;
                if (Releases != null && Releases.Count > 0)
                    newest = Releases.OrderByDescending(r => r.Date).First().ReleaseNumber;
                else
                    newest = (await ReleaseManager.GetReleases())?.OrderByDescending(r => r.date).FirstOrDefault()?.releaseNumber;

                var current = Assembly.GetEntryAssembly()?.GetName().Version;
                if (!Version.TryParse(newest, out var newestVersion) || current == null || newestVersion <= current)
                    return MessageBoxResult.No;

                if (MessageBox.Show($"Version {newestVersion} ist verfügbar (installiert: {current}).\nJetzt herunterladen und installieren?",
                        "Update verfügbar", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    await DownloadAndInstallAsync(newest);
                return MessageBoxResult.Yes;
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Update-Prüfung fehlgeschlagen: " + ex.Message, 1, "", ex, "Methode: CheckForUpdatesAsync", "Klasse: UpdateChecker");
                return MessageBoxResult.Cancel;
            }
        }

        /// <summary>Downloads the release's setup into the temp folder, starts it and ends the program.</summary>
        private static async Task DownloadAndInstallAsync(string releaseNumber)
        {
            var dialog = new UpdateProgressDialog();
            dialog.Show();
            try
            {
                var release = (await ReleaseManager.GetReleases()).First(r => r.releaseNumber == releaseNumber);
                var setupPath = Path.Combine(Path.GetTempPath(), $"WawiCreatorSuite_Setup_{releaseNumber}.exe");
                await ReleaseManager.DownloadSetup(release.id, setupPath, new Progress<double>(dialog.UpdateProgress));
                dialog.SetStatus("Installation wird gestartet...");
                Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                dialog.Close();
                Logger.WriteLog("Update-Download fehlgeschlagen: " + ex.Message, 1, "", ex, "Methode: DownloadAndInstallAsync", "Klasse: UpdateChecker");
                MessageBox.Show("Das Update konnte nicht heruntergeladen werden:\n" + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void Dispose()
        {
        }
    }
}
