/*
 * Code-behind for the updates tab: it shows the installed version, fetches releases and their
 * changes from ReleaseManager, lists them newest first, and compares the newest release number
 * with the running assembly version to show or hide an update notice. The Releases collection is
 * both the list's ItemsSource and UpdateChecker.Releases, so the download button works on whatever
 * the last load produced. LoadReleases runs at construction and again on each click of the check
 * button, which stays disabled while a load runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    public partial class UpdateTab : UserControl
    {
        private MainWindow main = null;

        public UpdateChecker UpdateChecker { get; set; }

        public ObservableCollection<ReleaseViewModel> Releases { get; set; }

        public UpdateTab(MainWindow parent)
        {
            InitializeComponent();
            main = parent;
            UpdateChecker = new UpdateChecker();
            Releases = new ObservableCollection<ReleaseViewModel>();
            ReleasesItemsControl.ItemsSource = Releases;

            LoadCurrentVersion();
            LoadReleases();
        }

        private void LoadCurrentVersion()
        {
            // Uses the entry assembly's version, not this control's assembly, and shows
            // "Unbekannt" when none can be read.
            CurrentVersionText.Text = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unbekannt";
        }

        /// <summary>
        /// As async void it cannot be awaited by callers, so its own try/catch is the only handler
        /// for errors from the server calls.
        /// </summary>
        private async void LoadReleases()
        {
            try
            {
                CheckForUpdatesButton.IsEnabled = false;
                CheckForUpdatesButton.Content = "🔄 Prüfe...";

                // Cleared before fetching, so the list stays empty during the load and after a
                // failed one.
                Releases.Clear();

                // Releases und Changes über den ReleaseManager laden
                var releasesFromServer = await ReleaseManager.GetReleases();
                var changesFromServer = await ReleaseManager.GetChanges();

                // Sortiere Releases nach Datum (neueste zuerst)
                var sortedReleases = releasesFromServer.OrderByDescending(r => r.date);

                // Konvertiere zu ViewModels
                foreach (var release in sortedReleases)
                {
                    var releaseViewModel = new ReleaseViewModel
                    {
                        ReleaseNumber = release.releaseNumber,
                        Date = release.date,
                        UpgradeNecessary = release.upgradeNecessary,
                        Changes = new ObservableCollection<ChangeViewModel>()
                    };

                    // Filtere Changes für dieses Release
                    foreach (var change in changesFromServer)
                    {
                        if (change.releaseId == release.id)
                        {
                            releaseViewModel.Changes.Add(new ChangeViewModel
                            {
                                Title = change.title,
                                Text = change.text,
                                IsFix = change.fix,
                                IsNewFeature = change.newFeature,
                                IsChange = change.change
                            });
                        }
                    }

                    Releases.Add(releaseViewModel);
                }

                ReleasesItemsControl.ItemsSource = Releases;

                // Update UpdateChecker mit Releases
                UpdateChecker.Releases = Releases;

                // Prüfe auf Updates (neuestes Release)
                var latestRelease = Releases.FirstOrDefault();
                // With no releases, the status text is left unchanged.
                if (latestRelease != null)
                {
                    var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
                    if (IsNewerVersion(latestRelease.ReleaseNumber, currentVersion))
                    {
                        ShowUpdateAvailable(latestRelease.ReleaseNumber);
                    }
                    else
                    {
                        UpdateStatusText.Text = "✅ Auf dem neuesten Stand";
                        UpdateAvailablePanel.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Fehler beim Update-Check: {ex.Message}", SeverityLevel: 1, ex: ex, FunctionContext: "Methode: CheckForUpdatesButton_Click", ClassContext: "Klasse: UpdateTab");
                UpdateStatusText.Text = "❌ Update-Check fehlgeschlagen";
            }
            finally
            {
                CheckForUpdatesButton.IsEnabled = true;
                CheckForUpdatesButton.Content = "🔄 Nach Updates suchen";
            }
        }

        private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            LoadReleases();
        }

        private void ShowUpdateAvailable(string newVersion)
        {
            UpdateStatusText.Text = "🎉 Update verfügbar!";
            UpdateAvailableText.Text = "🎉 Neue Version " + newVersion + " verfügbar!";
            UpdateDescriptionText.Text = "Version " + newVersion + " ist zum Download bereit.";
            UpdateAvailablePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Starts UpdateChecker only when at least one release was loaded; failures are logged
        /// without a message to the user.
        /// </summary>
        private async void DownloadUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var latestRelease = Releases.FirstOrDefault();
                if (latestRelease != null)
                {
                    await UpdateChecker.CheckForUpdatesAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Fehler beim Update-Download: {ex.Message}", SeverityLevel: 1, ex: ex, FunctionContext: "Methode: DownloadUpdateButton_Click", ClassContext: "Klasse: UpdateTab");
            }
        }

        private bool IsNewerVersion(string serverVersion, string currentVersion)
        {
            if (Version.TryParse(serverVersion, out Version serverVer) &&
                Version.TryParse(currentVersion, out Version currentVer))
            {
                return serverVer > currentVer;
            }
            return false;
        }
    }
}
