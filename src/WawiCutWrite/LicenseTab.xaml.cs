/*
 * Shows and stores the licence email and code, and checks the subscription asynchronously.
 * Depending on the result, it unlocks the licence-gated tabs and sets LicenseManager.IsTrial. Word
 * and image usage reported by other tabs goes either to subscription billing, with local counters
 * kept, or to the trial managers, whose counts are read live. ShowQuotas runs after every change
 * and also refreshes the main window's footer.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelnoTo.Licensing;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// "Abo": licence email and code (license.json), the subscription check through Stripe, and the
    /// word and image quotas of the subscription or, without one, of the daily free trial.
    /// </summary>
    public partial class LicenseTab : UserControl
    {
        private readonly MainWindow main;
        private readonly string licensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "license.json");
        /// <summary>
        /// Set by each successful subscription check and passed with every usage report, so
        /// subscription billing can attribute usage; it stays "" until then.
        /// </summary>
        private string customerId = "";

        public bool LizenzGueltig { get; private set; }

        public int BilderAbo { get; private set; }
        public int BilderVerbrauchtAbo { get; private set; }
        /// <summary>
        /// Not clamped: if reported usage exceeds the quota, the available count goes negative and
        /// is shown that way.
        /// </summary>
        public int BilderVerfuegbar => BilderAbo - BilderVerbrauchtAbo;
        public int WoerterAbo { get; private set; }
        public int WoerterVerbrauchtAbo { get; private set; }
        public int WoerterVerfuegbar => WoerterAbo - WoerterVerbrauchtAbo;

        public int BilderTrial => TrialManager.DailyImageQuota;
        public int BilderVerbrauchtTrial => TrialManager.ImageCount;
        public int BilderVerfuegbarTrial => BilderTrial - BilderVerbrauchtTrial;
        public int WoerterTrial => TrialManager.DailyWordQuota;
        /// <summary>
        /// Trial figures are computed on each read from TrialManager and LicenseManager, so the
        /// displayed values always reflect their current counts.
        /// </summary>
        public int WoerterVerbrauchtTrial => LicenseManager.GetTrialWordCount();
        public int WoerterVerfuegbarTrial => WoerterTrial - WoerterVerbrauchtTrial;

        public LicenseTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
            var (email, code) = LoadLicense();
            EmailInput.Text = email;
            LicenseCodeInput.Text = code;
            // Shows the trial view first, because LizenzGueltig is still false. The check below
            // only runs when an email was stored, and it updates the display when it completes.
            ShowQuotas();
            // Checked at start (the result arrives after MainWindow has created all tabs).
            if (!string.IsNullOrWhiteSpace(email))
                _ = CheckSubscriptionAsync();
        }

        private (string email, string code) LoadLicense()
        {
            try
            {
                if (!File.Exists(licensePath)) return ("", "");
                using var doc = JsonDocument.Parse(File.ReadAllText(licensePath));
                // A missing key or a JSON null gives "". A non-string value makes GetString throw,
                // which lands in the catch, so both fields come back empty.
                string Get(string key) => doc.RootElement.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
                return (Get("email"), Get("license_code"));
            }
            catch (Exception ex)
            {
                Logger.WriteLog("license.json nicht lesbar: " + ex.Message, 2, "", ex, "Methode: LoadLicense", "Klasse: LicenseTab");
                return ("", "");
            }
        }

        private async void SaveLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(licensePath));
            // The values are stored trimmed, the same way the check reads them, so the file and
            // the checked credentials match.
            File.WriteAllText(licensePath, JsonSerializer.Serialize(new { email = EmailInput.Text.Trim(), license_code = LicenseCodeInput.Text.Trim() },
                new JsonSerializerOptions { WriteIndented = true }));
            main?.ShowToastSuccess("Lizenzdaten gespeichert");
            await CheckSubscriptionAsync();
        }

        /// <summary>Asks Stripe for the subscription; a valid one unlocks the licence-gated tabs.</summary>
        private async Task CheckSubscriptionAsync()
        {
            // Disabling the button blocks starting a second save and check while this one is
            // awaiting; finally re-enables it on every path.
            SaveLicenseButton.IsEnabled = false;
            LicenseStatusText.Text = "Abo wird geprüft...";
            try
            {
                var info = await StripeManager.CheckSubscriptionAsync(EmailInput.Text.Trim(), LicenseCodeInput.Text.Trim());
                LizenzGueltig = info.Active;
                customerId = info.CustomerId;
                (WoerterAbo, WoerterVerbrauchtAbo, BilderAbo, BilderVerbrauchtAbo) = (info.WordQuota, info.WordsUsed, info.ImageQuota, info.ImagesUsed);
            }
            catch (Exception ex)
            {
                // On failure, only the validity flag is reset. customerId and the subscription
                // counters keep the values from the last successful check.
                LizenzGueltig = false;
                Logger.WriteLog("Abo-Prüfung fehlgeschlagen: " + ex.Message, 1, "", ex, "Methode: CheckSubscriptionAsync", "Klasse: LicenseTab");
            }
            finally
            {
                SaveLicenseButton.IsEnabled = true;
            }

            // Keeps LicenseManager's trial flag the inverse of the check result. ReportUsedImages
            // branches on that flag, while ReportUsedWords branches on LizenzGueltig.
            LicenseManager.IsTrial = !LizenzGueltig;
            if (LizenzGueltig)
            {
                // This method only ever enables the tabs; an invalid result does not disable tabs
                // unlocked by an earlier check.
                main.AktiviereWawiWrite(true);
                main.AktiviereReadinessTab(true);
                main.AktiviereWawiCut(true);
                main.AktiviereWawiPicKat(true);
            }
            ShowQuotas();
        }

        /// <summary>Hands used words to the trial or the subscription billing and shows the new balance.</summary>
        public void ReportUsedWords(int words)
        {
            LicenseManager.ReportUsedWords(words, customerId);
            // The trial word count is not updated here, because WoerterVerbrauchtTrial reads it
            // from LicenseManager. Only the local subscription counter needs adding to.
            if (LizenzGueltig) WoerterVerbrauchtAbo += words;
            ShowQuotas();
        }

        /// <summary>Counts cut-out images against the trial's or the subscription's image quota.</summary>
        public void ReportUsedImages(int images)
        {
            if (LicenseManager.IsTrial)
                TrialManager.ReportUsedImages(images);
            else
            {
                // The report is not awaited, and the local counter is raised regardless of whether
                // it succeeds. Example: quota 100 with 40 used, reporting 5 shows 45 used and 55
                // available.
                _ = StripeManager.ReportUsageAsync(StripeManager.ImagesEvent, images, customerId);
                BilderVerbrauchtAbo += images;
            }
            ShowQuotas();
        }

        private void ShowQuotas()
        {
            LicenseStatusText.Text = LizenzGueltig ? "✅ Gültige Lizenz und aktives Abo" : "Trial – kein aktives Abo gefunden";
            LicenseStatusText.Foreground = LizenzGueltig ? Brushes.Green : Brushes.DarkOrange;
            // Subscription figures use N0, which adds the current culture's group separators;
            // trial figures are shown unformatted.
            WordQuotaText.Text = LizenzGueltig
                ? $"Wörter: {WoerterVerbrauchtAbo:N0} von {WoerterAbo:N0} verbraucht ({WoerterVerfuegbar:N0} verfügbar)"
                : $"Wörter heute: {WoerterVerbrauchtTrial} von {WoerterTrial} verbraucht ({WoerterVerfuegbarTrial} verfügbar)";
            ImageQuotaText.Text = LizenzGueltig
                ? $"Bilder: {BilderVerbrauchtAbo} von {BilderAbo} verbraucht ({BilderVerfuegbar} verfügbar)"
                : $"Bilder heute: {BilderVerbrauchtTrial} von {BilderTrial} verbraucht ({BilderVerfuegbarTrial} verfügbar)";
            main?.UpdateFooterStatus();
        }
    }
}
