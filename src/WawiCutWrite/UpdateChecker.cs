using System.Collections.ObjectModel;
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
    /// Compares the newest release with the program's version and tells the user. It holds nothing
    /// to release, so it stays usable after Dispose.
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

                MessageBox.Show($"Version {newestVersion} ist verfügbar (installiert: {current}).\nDetails im Tab \"Updates\".",
                    "Update verfügbar", MessageBoxButton.OK, MessageBoxImage.Information);
                return MessageBoxResult.Yes;
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Update-Prüfung fehlgeschlagen: " + ex.Message, 1, "", ex, "Methode: CheckForUpdatesAsync", "Klasse: UpdateChecker");
                return MessageBoxResult.Cancel;
            }
        }

        public void Dispose()
        {
        }
    }
}
