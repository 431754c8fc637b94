/*
 * Builds the application's main window: a TabControl whose tabs each host a feature view, a footer
 * showing licence, quota, database and version state, a help side panel, a shared progress overlay
 * and a corner toast. The constructor creates every tab view with a reference back to the window
 * and adds them in display order. Most feature tabs start disabled until the Aktiviere methods
 * switch them on, and each of those methods then refreshes the footer from the licence and
 * settings tabs. Callers drive the overlay through the Show, Set and Update methods, all of which
 * marshal onto the UI thread via Dispatcher.Invoke. Those methods share one stopwatch, one
 * one-second timer and the ManualStepControl flag. A message shown in the overlay sets a flag that
 * blocks every programmatic hide until the user confirms with the close button.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using BelnoTo.WawiCreatorSuite.Manager;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Public references to each tab's view object, created once in the constructor; every view
        /// receives this window in its constructor and so can reach its public Aktiviere, footer
        /// and progress methods.
        /// </summary>
        public TabControl tabs;
        public StartScreenTab startTab;
        public SettingsTab settingsTab;
        public LicenseTab licenseTab;
        public ProductTextBatchTab productTextBatchTab;
        public WawiReadinessArticleTab wawiReadinessArticleTab;
        public WawiReadinessCategoryTab wawiReadinessCategoryTab;
        public WawiArticleCleanHTML wawiArticleCleanHtmlTab;
        public WawiPicKatTab wawiPicKatTab;
        public WawiCutTab wawiCutTab;
        public UpdateTab updateTab;
        public WawiAttributeExtractorTab wawiAttributeExtractorTab;
        public ShopAnalyseTab shopAnalyseTab;
        public WawiLayoutDesignTab layoutDesignTab;
        public ContentPlanerTab contentPlanerTab;
        public ProductTextEinzelTab productTextEinzelTab;
        public CategoryTextEinzelTab categoryTextEinzelTab;

        /// <summary>
        /// TabItem wrappers whose IsEnabled the Aktiviere methods toggle; each toggle method checks
        /// its field for null before using it.
        /// </summary>
        private TabItem cutTab;
        private TabItem productTextEinzelTabItem;
        private TabItem categoryTextEinzelTabItem;
        private TabItem contentPlanerTabItem;
        private TabItem layoutDesignTabItem;
        private TabItem writeArticleTab;
        private TabItem productTextBatchTabItem;
        private TabItem readinessArticleTab;
        private TabItem readinessCategoryTab;
        private TabItem cleanHtmlTab;
        private TabItem picKatTab;
        private TabItem updateTabItem;
        private TabItem attributeExtractorTab;
        private TabItem shopAnalyseTabItem;

        public string rembgExePath { get; set; }
        public bool debugMode { get; set; }

        /// <summary>
        /// Globaler (Tab-übergreifender) Fortschrittsstopper und -balken.
        /// </summary>
        private Stopwatch _progressStopwatch;
        /// <summary>
        /// Ticks once per second to copy the stopwatch's elapsed time into GlobalProgressTimer;
        /// every overlay show stops the previous instance before creating a new one, so at most one
        /// of these timers is running.
        /// </summary>
        private DispatcherTimer _progressTimer;

        /// <summary>
        /// Selects colours, icon glyph and default title in ShowGlobalProgressMessage and
        /// ShowToast; unmatched values fall into each switch's default branch, which is Success
        /// styling in the overlay and Info styling in the toast.
        /// </summary>
        public enum OverlayMessageType { Success, Error, Warning, Info }

        /// <summary>
        /// Actions handed in by ShowGlobalProgressBatch and run by the Pause and Cancel button
        /// handlers; they are cleared when the batch overlay is hidden, so a click afterwards does
        /// nothing.
        /// </summary>
        private Action _batchPauseCallback;
        private Action _batchCancelCallback;
        /// <summary>
        /// Set by ShowGlobalProgressMessage and cleared only by the close button; while true, every
        /// hide request on the overlay returns early, so the message stays until the user confirms
        /// it.
        /// </summary>
        private bool _suppressAutoHideForSuccess;
        /// <summary>
        /// Countdown for the current toast; ShowToast stops and replaces it, so a new toast
        /// restarts the full display time.
        /// </summary>
        private DispatcherTimer _toastTimer;

        public MainWindow()
        {
            // InitializeComponent must run first because it creates the named XAML elements used
            // below, such as MainContent, HelpPanelControl and the footer text blocks.
            InitializeComponent();
            this.UseLayoutRounding = true;

            this.Title = "WawiCreatorSuite";

            // PromptBuilder-Einstellungen laden
            PromptBuilder.Instance.Load();

            // TabControl als echter Wrapper-Container
            tabs = new TabControl();

            // Dashboard-Tab — Willkommensscreen mit Schnellstart
            startTab = new StartScreenTab(this);

            // Prompt builder settings are loaded above, before any tab view is constructed; items
            // appear as headers in the order they are added here, starting with the dashboard.
            var dashboardTab = new TabItem { Header = "Dashboard", Content = startTab };
            tabs.Items.Add(dashboardTab);


            // Einstellungen-Tab
            settingsTab = new SettingsTab(this);

            // licenseTab is built here but only added near the end. Because it is created early,
            // later tab constructors and UpdateFooterStatus find it assigned, and settingsTab,
            // created just before it, is assigned too.
            licenseTab = new LicenseTab(this);

            // Produkttexte-Einzel-Tab
            productTextEinzelTab = new ProductTextEinzelTab(this);
            // Header texts matter beyond display: LoadHelpForCurrentTab turns them into help keys,
            // so renaming a header also changes its key, here "produkttexte".
            productTextEinzelTabItem = new TabItem { Header = "Produkttexte", Content = productTextEinzelTab, IsEnabled = true };
            tabs.Items.Add(productTextEinzelTabItem);

            // Kategorietexte-Einzel-Tab
            categoryTextEinzelTab = new CategoryTextEinzelTab(this);
            categoryTextEinzelTabItem = new TabItem { Header = "Kategorietexte", Content = categoryTextEinzelTab, IsEnabled = true };
            tabs.Items.Add(categoryTextEinzelTabItem);

            // Produkttexte-Batch-Tab (gleiche Sichtbarkeit wie Einzel-Tab)
            productTextBatchTab = new ProductTextBatchTab(this);
            // The batch text tab starts enabled like the single-text tabs;
            // AktiviereWawiWriteBatchArticle or AktiviereWawiWrite can disable it later.
            productTextBatchTabItem = new TabItem { Header = "Produkttexte – Batch", Content = productTextBatchTab, IsEnabled = true };
            tabs.Items.Add(productTextBatchTabItem);

            // Shop-Analyse-Tab
            shopAnalyseTab = new ShopAnalyseTab(this);
            // Feature tabs from here on start disabled and become clickable only when the matching
            // Aktiviere method sets IsEnabled, for this one AktiviereShopAnalyse or
            // AktiviereWawiWrite.
            shopAnalyseTabItem = new TabItem { Header = "Shop-Analyse", Content = shopAnalyseTab, IsEnabled = false };
            tabs.Items.Add(shopAnalyseTabItem);

            // Artikel-Readiness-Tab (10-Kriterien-Analyse und Verbesserung)
            wawiReadinessArticleTab = new WawiReadinessArticleTab(this);
            // Enabled through AktiviereReadinessTab, which forwards to AktiviereWawiReadiness.
            readinessArticleTab = new TabItem { Header = "Artikel-Readiness", Content = wawiReadinessArticleTab, IsEnabled = false };
            tabs.Items.Add(readinessArticleTab);

            wawiArticleCleanHtmlTab = new WawiArticleCleanHTML(this);
            cleanHtmlTab = new TabItem { Header = "HTML-Bereinigung", Content = wawiArticleCleanHtmlTab, IsEnabled = false };
            tabs.Items.Add(cleanHtmlTab);

            wawiCutTab = new WawiCutTab(this);
            // Enabled through AktiviereWawiCut; the image-to-category tab below uses
            // AktiviereWawiPicKat in the same way.
            cutTab = new TabItem { Header = "Bilder freistellen", Content = wawiCutTab, IsEnabled = false};
            tabs.Items.Add(cutTab);

            wawiPicKatTab = new WawiPicKatTab(this);
            picKatTab = new TabItem { Header = "Bilder zu Kategorien", Content = wawiPicKatTab, IsEnabled = false };
            tabs.Items.Add(picKatTab);

            // Layout & Design Tab
            layoutDesignTab = new WawiLayoutDesignTab(this);
            layoutDesignTabItem = new TabItem { Header = "Layout & Design", Content = layoutDesignTab, IsEnabled = false };
            tabs.Items.Add(layoutDesignTabItem);

            // Content-Planer-Tab
            contentPlanerTab = new ContentPlanerTab(this);
            contentPlanerTabItem = new TabItem { Header = "Content-Planer", Content = contentPlanerTab, IsEnabled = false };
            tabs.Items.Add(contentPlanerTabItem);

            // Attribut-Extraktor-Tab
            wawiAttributeExtractorTab = new WawiAttributeExtractorTab(this);
            attributeExtractorTab = new TabItem { Header = "Attribute extrahieren", Content = wawiAttributeExtractorTab, IsEnabled = false };
            tabs.Items.Add(attributeExtractorTab);

            // Einstellungen-Tab
            var settingsTabItem = new TabItem { Header = "Einstellungen", Content = settingsTab };
            // Settings, subscription and update tabs have no IsEnabled setting and are not touched
            // by any Aktiviere method, so they stay usable in every licence state.
            tabs.Items.Add(settingsTabItem);

            // Abo-Tab
            var licenseTabItem = new TabItem { Header = "Abo", Content = licenseTab};
            tabs.Items.Add(licenseTabItem);

            // Update-Tab
            updateTab = new UpdateTab(this);
            updateTabItem = new TabItem { Header = "Updates", Content = updateTab };
            tabs.Items.Add(updateTabItem);

            // Content setzen — das TabControl ist der Wrapper
            MainContent.Content = tabs;

            // Tab-Wechsel-Listener für Hilfe-Panel
            tabs.SelectionChanged += Tabs_SelectionChanged;
            // A close request from the help panel goes through HideHelpPanel, the same path used
            // by Escape and the toggle button.
            HelpPanelControl.CloseRequested += (_, _) => HideHelpPanel();

            // The footer is filled once here, after licenseTab and settingsTab exist; later
            // refreshes come through the Aktiviere methods or other callers of UpdateFooterStatus.
            UpdateFooterStatus();
            // The update check starts without being awaited, so the constructor returns and the
            // window can show; because the task is discarded, exceptions from the check are not
            // observed here.
            _ = CheckForUpdatesAsync();
        }

        // ────────────────── Hilfe-Panel ──────────────────

        private void HelpToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleHelpPanel();
        }

        /// <summary>Keyboard-Shortcut: F1 toggelt Hilfe-Panel.</summary>
        private void MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F1 toggles regardless of the panel's state and marks the key handled. Escape is only
            // consumed while the panel is visible, so in other cases it stays available to other
            // handlers.
            if (e.Key == System.Windows.Input.Key.F1)
            {
                // F1 — immer togglen
                ToggleHelpPanel();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape &&
                     HelpPanelControl.Visibility == Visibility.Visible)
            {
                HideHelpPanel();
                e.Handled = true;
            }
        }

        private void ToggleHelpPanel()
        {
            // Visibility is the panel's only open/closed state: Visible counts as open, and
            // Collapsed or Hidden counts as closed and opens it.
            if (HelpPanelControl.Visibility == Visibility.Visible)
                HideHelpPanel();
            else
                ShowHelpPanel();
        }

        private void ShowHelpPanel()
        {
            // Help content is reloaded on every open, so it matches the tab selected at that
            // moment even if tabs changed while the panel was closed.
            HelpPanelControl.Visibility = Visibility.Visible;
            LoadHelpForCurrentTab();
        }

        private void HideHelpPanel()
        {
            // Collapsed rather than Hidden, so the panel gives up its layout space.
            HelpPanelControl.Visibility = Visibility.Collapsed;
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from selectors inside the
            // tab pages, such as a ComboBox; checking the source keeps those from reloading help.
            // While the panel is closed, tab changes do nothing here.
            if (e.Source is not TabControl) return;
            if (HelpPanelControl.Visibility == Visibility.Visible)
                LoadHelpForCurrentTab();
        }

        /// <summary>
        /// Lädt passendes Hilfethema basierend auf dem aktuell angezeigten Tab.
        /// </summary>
        private void LoadHelpForCurrentTab()
        {
            // Only TabItems with a plain string header get help loaded; no selection or a
            // non-string header leaves the panel's previous content in place.
            if (tabs.SelectedItem is TabItem tab && tab.Header is string header)
            {
                // HelpContent-Key aus Header ableiten (kleingeschrieben, ohne Sonderzeichen).
                string contentKey = HelpKeyFromHeader(header);
                // ShowHelpFor receives both the original header and the key derived from it.
                HelpPanelControl.ShowHelpFor(header, contentKey);
            }
        }

        /// <summary>
        /// Turns a tab header into a lowercase, hyphenated key. For "Produkttexte – Batch",
        /// lowercasing gives "produkttexte – batch", the en dash becomes "-" and the spaces become
        /// "-", giving "produkttexte---batch", which the collapse loop reduces to
        /// "produkttexte-batch". "Layout &amp; Design" becomes "layout-und-design", and a null or
        /// blank header returns "unknown".
        /// </summary>
        private static string HelpKeyFromHeader(string header)
        {
            if (string.IsNullOrWhiteSpace(header)) return "unknown";

            // Umlaute/Sonderzeichen konsistent abbilden.
            string normalized = header
                .ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                .Replace("–", "-").Replace("—", "-")
                .Replace("&", "und")
                .Replace(" ", "-");

            // Alles Nicht-alphanumerische außer "-" entfernen
            var cleanedChars = new System.Text.StringBuilder(normalized.Length);
            // Lowercasing runs before the umlaut replacements, so an uppercase "Ä" is also mapped,
            // via "ä", to "ae". Punctuation and symbols are dropped here, while other letters such
            // as "é" pass IsLetterOrDigit and stay in the key.
            foreach (char c in normalized)
            {
                if (char.IsLetterOrDigit(c) || c == '-')
                    cleanedChars.Append(c);
            }

            // Mehrfaches "-" zusammenfassen
            while (cleanedChars.ToString().Contains("--"))
                cleanedChars.Replace("--", "-");

            // StringBuilder.Replace works left to right without overlap, so "---" becomes "--" in
            // one pass and the loop repeats until no double hyphen remains. Edge hyphens are then
            // trimmed: "– Test" becomes "--test", then "-test", then "test".
            return cleanedChars.ToString().Trim('-');
        }

        /// <summary>
        /// Waits two seconds after construction, and two more if the update tab has neither
        /// releases nor a checker yet, then runs the checker once and disposes it. Because the
        /// method is started from the constructor on the UI thread, each continuation after an
        /// await resumes on that thread.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            await Task.Delay(2000);
            if (updateTab.Releases == null && updateTab.UpdateChecker == null)
            {
                await Task.Delay(2000);
            }

            var result = await updateTab.UpdateChecker.CheckForUpdatesAsync();
            updateTab.UpdateChecker.Dispose();

            // Both listed results, like any other, lead to no further action in the window.
            switch (result)
            {
                case MessageBoxResult.Yes:    // Update vorhanden
                    break;

                case MessageBoxResult.Cancel: // Fehler beim Check
                    break;
            }
        }

        /// <summary>
        /// Every Aktiviere method follows the same pattern: it toggles the TabItem's IsEnabled if
        /// the field is set, then rebuilds the footer so the licence and quota text reflect the
        /// current state. Disabling only blocks clicking the header; the view object behind it
        /// stays alive.
        /// </summary>
        public void AktiviereWawiCut(bool aktiv)
        {
            if (cutTab != null)
                cutTab.IsEnabled = aktiv;

            UpdateFooterStatus();
        }

        public void AktiviereWawiPicKat(bool aktiv)
        {
            if (picKatTab != null)
                picKatTab.IsEnabled = aktiv;

            UpdateFooterStatus();
        }

        public void AktiviereWawiWriteArticle(bool aktiv)
        {
            if (writeArticleTab != null)
                writeArticleTab.IsEnabled = aktiv;

            UpdateFooterStatus();
        }

        public void AktiviereWawiWriteBatchArticle(bool aktiv)
        {
            if (productTextBatchTabItem != null)
                productTextBatchTabItem.IsEnabled = aktiv;

            UpdateFooterStatus();
        }

        public void AktiviereWawiAttributeExtractor(bool aktiv)
        {
            if (attributeExtractorTab != null)
                attributeExtractorTab.IsEnabled = aktiv;

            UpdateFooterStatus();
        }

        /// <summary>
        /// One flag drives both readiness items, each with its own null check.
        /// </summary>
        public void AktiviereWawiReadiness(bool aktiv)
        {
            if (readinessArticleTab != null)
                readinessArticleTab.IsEnabled = aktiv;
            if (readinessCategoryTab != null)
                readinessCategoryTab.IsEnabled = aktiv;
            UpdateFooterStatus();
        }

        public void AktiviereShopAnalyse(bool aktiv)
        {
            if (shopAnalyseTabItem != null)
                shopAnalyseTabItem.IsEnabled = aktiv;
            UpdateFooterStatus();
        }

        public void AktiviereLayoutDesign(bool aktiv)
        {
            if (layoutDesignTabItem != null)
                layoutDesignTabItem.IsEnabled = aktiv;

            UpdateFooterStatus();
        }

        public void AktiviereContentPlaner(bool aktiv)
        {
            if (contentPlanerTabItem != null)
                contentPlanerTabItem.IsEnabled = aktiv;

            UpdateFooterStatus();
        }

        public void AktiviereWawiArticleCleanHTML(bool aktiv)
        {
            if(cleanHtmlTab != null)
                cleanHtmlTab.IsEnabled = aktiv;

            UpdateFooterStatus();
        }

        /// <summary>
        /// Writes every footer text block from licenseTab and settingsTab. It returns early while
        /// licenseTab is unassigned; because settingsTab is created before licenseTab in the
        /// constructor, passing this check also means settingsTab is set.
        /// </summary>
        public void UpdateFooterStatus()
        {
            if (licenseTab == null)
                return;

            // LizenzGueltig decides which quota set is shown: subscription figures when true and
            // trial figures when false. The product line reads "Vollversion" in both cases.
            if (licenseTab.LizenzGueltig)
            {
                LicenseStatusFooter.Text = "Gültige Lizenz und aktives Abo";
                LicenseStatusFooter.Foreground = Brushes.LightGreen;
            }
            else
            {
                LicenseStatusFooter.Text = "Trial - Kein aktives Abo gefunden";
                LicenseStatusFooter.Foreground = Brushes.Orange;
            }

            ProductStatusFooter.Text = "Produkt: Vollversion";
            ProductStatusFooter.Foreground = Brushes.White;

            // Kontingent-Anzeige - zeigt je nach Lizenz-Status Trial oder Abo-Kontingent
            if (licenseTab.LizenzGueltig)
            {
                // Vollversion - Abo-Kontingente anzeigen
                if (licenseTab.BilderAbo > 0)
                {
                    // With a subscription, more than 10 available images shows green, 1 to 10
                    // orange, and 0 or less red; for example, 8 available shows orange. A quota of
                    // 0 or less shows "-/-" in gray instead of numbers.
                    ImageQuotaFooter.Text = $"Bilder: {licenseTab.BilderVerbrauchtAbo}/{licenseTab.BilderAbo} ({licenseTab.BilderVerfuegbar} verfügbar)";
                    ImageQuotaFooter.Foreground = licenseTab.BilderVerfuegbar > 10 ? Brushes.LightGreen :
                                                  licenseTab.BilderVerfuegbar > 0 ? Brushes.Orange : Brushes.Red;
                }
                else
                {
                    ImageQuotaFooter.Text = "Bilder: -/-";
                    ImageQuotaFooter.Foreground = Brushes.Gray;
                }

                if (licenseTab.WoerterAbo > 0)
                {
                    // Word figures use the N0 format, which adds the current culture's group
                    // separators; 12345 prints as "12.345" under German culture. Green needs more
                    // than 100 words left.
                    WordQuotaFooter.Text = $"Wörter: {licenseTab.WoerterVerbrauchtAbo:N0}/{licenseTab.WoerterAbo:N0} ({licenseTab.WoerterVerfuegbar:N0} verfügbar)";
                    WordQuotaFooter.Foreground = licenseTab.WoerterVerfuegbar > 100 ? Brushes.LightGreen :
                                                 licenseTab.WoerterVerfuegbar > 0 ? Brushes.Orange : Brushes.Red;
                }
                else
                {
                    WordQuotaFooter.Text = "Wörter: -/-";
                    WordQuotaFooter.Foreground = Brushes.Gray;
                }
            }
            else
            {
                // Trial - Trial-Kontingente anzeigen
                if (licenseTab.BilderTrial > 0)
                {
                    // Trial image thresholds are lower: more than 3 available is green, so exactly
                    // 3 left already shows orange.
                    ImageQuotaFooter.Text = $"Bilder: {licenseTab.BilderVerbrauchtTrial}/{licenseTab.BilderTrial} ({licenseTab.BilderVerfuegbarTrial} verfügbar)";
                    ImageQuotaFooter.Foreground = licenseTab.BilderVerfuegbarTrial > 3 ? Brushes.LightGreen :
                                                  licenseTab.BilderVerfuegbarTrial > 0 ? Brushes.Orange : Brushes.Red;
                }
                else
                {
                    ImageQuotaFooter.Text = "Bilder: -/-";
                    ImageQuotaFooter.Foreground = Brushes.Gray;
                }

                if (licenseTab.WoerterTrial > 0)
                {
                    // Trial word numbers are printed without N0, so they have no group separators.
                    // Green needs more than 1000 words left, so exactly 1000 shows orange.
                    WordQuotaFooter.Text = $"Wörter: {licenseTab.WoerterVerbrauchtTrial}/{licenseTab.WoerterTrial} ({licenseTab.WoerterVerfuegbarTrial} verfügbar)";
                    WordQuotaFooter.Foreground = licenseTab.WoerterVerfuegbarTrial > 1000 ? Brushes.LightGreen :
                                                 licenseTab.WoerterVerfuegbarTrial > 0 ? Brushes.Orange : Brushes.Red;
                }
                else
                {
                    WordQuotaFooter.Text = "Wörter: -/-";
                    WordQuotaFooter.Foreground = Brushes.Gray;
                }
            }

            // DB-Status
            if (settingsTab.DbConnected)
            {
                // DbConnected is read as it stands at call time; the footer only changes when
                // UpdateFooterStatus runs again.
                DbStatusFooter.Text = "Datenbank: Verbunden";
                DbStatusFooter.Foreground = Brushes.LightGreen;
            }
            else
            {
                DbStatusFooter.Text = "Datenbank: Nicht verbunden";
                DbStatusFooter.Foreground = Brushes.Orange;
            }

            // Shows the entry assembly's version; if that version is null, the text ends after
            // "Version: ".
            VersionFooter.Text = "Version: " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version?.ToString();
        }

        /// <summary>
        /// Aktiviert/deaktiviert alle WawiWrite-relevanten Tabs.
        /// </summary>
        public void AktiviereWawiWrite(bool aktiv)
        {
            // Covers the text-related tabs but not the image or readiness tabs, which have their
            // own switches. Each of the seven calls refreshes the footer, so it is rebuilt seven
            // times per call.
            AktiviereWawiWriteArticle(aktiv);
            AktiviereWawiWriteBatchArticle(aktiv);
            AktiviereWawiArticleCleanHTML(aktiv);
            AktiviereWawiAttributeExtractor(aktiv);
            AktiviereShopAnalyse(aktiv);
            AktiviereLayoutDesign(aktiv);
            AktiviereContentPlaner(aktiv);
        }

        public void AktiviereReadinessTab(bool aktiv)
        {
            AktiviereWawiReadiness(aktiv);
        }

        // ───────── Globaler Fortschrittsbalken ─────────

        public void ShowGlobalProgressCustom(bool visible, string title = "", string hint = "", params string[] stepLabels)
        {
            // Dispatcher.Invoke runs the block synchronously on the UI thread, so the method can
            // be called from worker threads and returns only after the overlay is updated.
            Dispatcher.Invoke(() =>
            {
                if (visible)
                {
                    // The number of visible steps is clamped to 1..4: no labels gives one empty
                    // step, and five labels show only the first four.
                    int count = Math.Clamp(stepLabels?.Length ?? 0, 1, 4);

                    // Sicherstellen: normales Schritte-Grid, Batch-Panel verstecken
                    GlobalProgressStepsGrid.Visibility = Visibility.Visible;
                    // The custom layout always uses the step grid, so a batch panel left visible
                    // by an earlier batch run is hidden here.
                    GlobalProgressBatchPanel.Visibility = Visibility.Collapsed;

                    // Alle Step-Balken auf "inaktiv" setzen
                    var inactive = new SolidColorBrush(Colors.LightGray);
                    // Every step is reset to gray before labels are written, so colours from a
                    // previous run do not carry over.
                    var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999"));
                    GStep1Bar.Background = inactive; GStep2Bar.Background = inactive;
                    GStep3Bar.Background = inactive; GStep4Bar.Background = inactive;
                    GStep1Label.Foreground = inactiveFg; GStep2Label.Foreground = inactiveFg;
                    GStep3Label.Foreground = inactiveFg; GStep4Label.Foreground = inactiveFg;

                    // Labels setzen/leeren
                    GStep1Label.Text = count >= 1 && stepLabels?.Length > 0 ? stepLabels![0] : "";
                    // The count checks guarantee that the indexed label exists. With two labels
                    // the count is 2, so only indices 0 and 1 are read and steps 3 and 4 are
                    // blanked.
                    GStep2Label.Text = count >= 2 ? stepLabels![1] : "";
                    GStep3Label.Text = count >= 3 ? stepLabels![2] : "";
                    GStep4Label.Text = count >= 4 ? stepLabels![3] : "";

                    // Sichtbarkeit: 1 bis 4 Schritte dynamisch
                    GStep1Bar.Visibility = Visibility.Visible;
                    GStep1Label.Visibility = Visibility.Visible;

                    GStep2Bar.Visibility = count >= 2 ? Visibility.Visible : Visibility.Collapsed;
                    GStep2Label.Visibility = count >= 2 ? Visibility.Visible : Visibility.Collapsed;

                    GStep3Bar.Visibility = count >= 3 ? Visibility.Visible : Visibility.Collapsed;
                    GStep3Label.Visibility = count >= 3 ? Visibility.Visible : Visibility.Collapsed;

                    GStep4Bar.Visibility = count >= 4 ? Visibility.Visible : Visibility.Collapsed;
                    GStep4Label.Visibility = count >= 4 ? Visibility.Visible : Visibility.Collapsed;

                    // Grid-Spalten anpassen — nicht sichtbare Spalten auf Breite 0 setzen
                    GStep1Gap.Width = new GridLength(count >= 2 ? 8 : 0);
                    // Hidden steps get zero-width columns and no gap before them, so they take no
                    // space. A count of 3 sets GStep1Gap 8, GStep2Col 100, GStep2Gap 8, GStep3Col
                    // 100, GStep3Gap 0 and GStep4Col 0.
                    GStep2Col.Width = new GridLength(count >= 2 ? 100 : 0);
                    GStep2Gap.Width = new GridLength(count >= 3 ? 8 : 0);
                    GStep3Col.Width = new GridLength(count >= 3 ? 100 : 0);
                    GStep3Gap.Width = new GridLength(count >= 4 ? 8 : 0);
                    GStep4Col.Width = new GridLength(count >= 4 ? 100 : 0);

                    // An empty title or hint falls back to the default text. The title colour is
                    // reset because the message and done methods recolour it.
                    GlobalProgressText.Text = string.IsNullOrEmpty(title) ? "Vorgang laeuft..." : title;
                    GlobalProgressText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333"));
                    GlobalProgressStep.Text = "";
                    GlobalProgressTimer.Text = "00:00";
                    GlobalProgressHint.Text = string.IsNullOrEmpty(hint) ? "Bitte warten..." : hint;

                    // With ManualStepControl true, UpdateGlobalProgress only changes the message
                    // text and leaves step colours to SetGlobalProgressStep.
                    ManualStepControl = true;
                    GlobalProgressOverlay.Visibility = Visibility.Visible;
                    // Each show gets a fresh stopwatch, so the display restarts at 00:00. The old
                    // DispatcherTimer is stopped before it is replaced, so its tick does not keep
                    // firing alongside the new one.
                    _progressStopwatch = Stopwatch.StartNew();
                    _progressTimer?.Stop();
                    _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    // mm\:ss shows only the minutes component of the elapsed TimeSpan, so after
                    // one hour the display starts again at 00:00.
                    _progressTimer.Tick += (s, e) =>
                    {
                        if (_progressStopwatch != null)
                            GlobalProgressTimer.Text = _progressStopwatch.Elapsed.ToString(@"mm\:ss");
                    };
                    _progressTimer.Start();
                }
                else
                {
                    // While a confirmation message is on screen, the hide is skipped entirely,
                    // including the timer stop and the column reset.
                    if (_suppressAutoHideForSuccess)
                        return;
                    _progressTimer?.Stop();
                    _progressStopwatch?.Stop();
                    GlobalProgressOverlay.Visibility = Visibility.Collapsed;
                    ManualStepControl = false;

                    // Spaltenbreiten auf Default zurücksetzen (4 Schritte)
                    GStep1Gap.Width = new GridLength(8);
                    // Columns return to the four-step layout, so a later show that does not set
                    // widths itself starts from full width.
                    GStep2Col.Width = new GridLength(100);
                    GStep2Gap.Width = new GridLength(8);
                    GStep3Col.Width = new GridLength(100);
                    GStep3Gap.Width = new GridLength(8);
                    GStep4Col.Width = new GridLength(100);
                }
            });
        }

        // ───────── Batch-Verarbeitung: Progress-Bar ─────────

        /// <summary>
        /// Zeigt das Overlay im Modus "Batch-Verarbeitung läuft".
        /// - Eine Progress-Bar ersetzt die Schritt-Balken.
        /// - Optional werden Pause- und Abbrechen-Buttons eingeblendet.
        /// </summary>
        public void ShowGlobalProgressBatch(bool visible, string title = "", string hint = "", int totalCount = 0,
                                            Action onPause = null, Action onCancel = null)
        {
            // Uses the same dispatcher, stopwatch and timer handling as ShowGlobalProgressCustom,
            // but swaps the step grid for the batch panel.
            Dispatcher.Invoke(() =>
            {
                if (visible)
                {
                    GlobalProgressStepsGrid.Visibility = Visibility.Collapsed;
                    GlobalProgressBatchPanel.Visibility = Visibility.Visible;

                    // Defaults for an empty title or hint, and the title colour is reset as in the
                    // custom layout.
                    GlobalProgressText.Text = string.IsNullOrEmpty(title) ? "Batch-Verarbeitung laeuft" : title;
                    GlobalProgressText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333"));
                    GlobalProgressStep.Text = "";
                    GlobalProgressTimer.Text = "00:00";
                    GlobalProgressHint.Text = string.IsNullOrEmpty(hint) ? "Bitte warten..." : hint;

                    GlobalProgressBatchBar.Value = 0;
                    // The maximum is at least 1, so a totalCount of 0 still gives a valid bar
                    // range while the counter text shows "0 / 0".
                    GlobalProgressBatchBar.Maximum = Math.Max(1, totalCount);
                    GlobalProgressBatchItem.Text = "";
                    GlobalProgressBatchCount.Text = $"0 / {totalCount}";

                    // Pause/Abbrechen-Callbacks speichern und Buttons konfigurieren
                    _batchPauseCallback  = onPause;
                    _batchCancelCallback = onCancel;

                    // The action row appears if at least one callback is given, and each button
                    // appears only for its own callback. The pause text is reset because
                    // SetGlobalProgressBatchPauseText may have changed it during an earlier run.
                    GlobalProgressBatchActions.Visibility =
                        (onPause != null || onCancel != null) ? Visibility.Visible : Visibility.Collapsed;
                    GlobalProgressBatchPauseText.Text = "⏸ Pause";
                    GlobalProgressBatchPauseButton.Visibility  = onPause  != null ? Visibility.Visible : Visibility.Collapsed;
                    GlobalProgressBatchCancelButton.Visibility = onCancel != null ? Visibility.Visible : Visibility.Collapsed;

                    // ManualStepControl is set here too, so keyword-based step colouring in
                    // UpdateGlobalProgress stays off during a batch.
                    ManualStepControl = true;
                    GlobalProgressOverlay.Visibility = Visibility.Visible;
                    _progressStopwatch = Stopwatch.StartNew();
                    _progressTimer?.Stop();
                    _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _progressTimer.Tick += (s, e) =>
                    {
                        if (_progressStopwatch != null)
                            GlobalProgressTimer.Text = _progressStopwatch.Elapsed.ToString(@"mm\:ss");
                    };
                    _progressTimer.Start();
                }
                else
                {
                    if (_suppressAutoHideForSuccess)
                        return;

                    _progressTimer?.Stop();
                    _progressStopwatch?.Stop();
                    GlobalProgressOverlay.Visibility = Visibility.Collapsed;
                    ManualStepControl = false;
                    // Clearing the callbacks means a button click after hiding runs nothing; the
                    // step grid is made visible again for the next non-batch show.
                    _batchPauseCallback  = null;
                    _batchCancelCallback = null;
                    GlobalProgressBatchActions.Visibility = Visibility.Collapsed;
                    GlobalProgressBatchPanel.Visibility       = Visibility.Collapsed;
                    GlobalProgressStepsGrid.Visibility        = Visibility.Visible;
                }
            });
        }

        /// <summary>Setzt den Text des Pause-Buttons.</summary>
        public void SetGlobalProgressBatchPauseText(string text)
        {
            // Lets the caller switch the label, for instance between pause and resume, because the
            // button handler only invokes the callback and never changes its own text.
            Dispatcher.Invoke(() => GlobalProgressBatchPauseText.Text = text);
        }

        private void GlobalProgressBatchPauseButton_Click(object sender, RoutedEventArgs e)
        {
            // The click is only forwarded; pausing, resuming and cancelling are done by the
            // caller's action, if one was given.
            _batchPauseCallback?.Invoke();
        }

        private void GlobalProgressBatchCancelButton_Click(object sender, RoutedEventArgs e)
        {
            _batchCancelCallback?.Invoke();
        }

        /// <summary>Aktualisiert den Fortschritt der Batch-Progress-Bar.</summary>
        public void UpdateGlobalProgressBatch(int current, int total, string currentItemLabel = "")
        {
            Dispatcher.Invoke(() =>
            {
                // Maximum and value are recomputed on every call, so the total can change during a
                // run. The value is clamped to 0..total while the text shows the raw numbers:
                // current 3 with total 10 fills 30% and reads "3 / 10". A null label clears the
                // item text.
                GlobalProgressBatchBar.Maximum = Math.Max(1, total);
                GlobalProgressBatchBar.Value = Math.Clamp(current, 0, total);
                GlobalProgressBatchCount.Text = $"{current} / {total}";
                GlobalProgressBatchItem.Text = currentItemLabel ?? "";
            });
        }

        /// <summary>
        /// Plain text-generation variant with a single "Textgenerierung" step. Neither the show nor
        /// the hide path changes ManualStepControl or the column widths, so both keep whatever
        /// earlier calls left.
        /// </summary>
        public void ShowGlobalProgress(bool visible)
        {
            Dispatcher.Invoke(() =>
            {
                // Wenn ein Erfolgs-Block aktiv ist, darf kein Auto-Hide das Overlay schließen.
                if (!visible && _suppressAutoHideForSuccess)
                    return;

                GlobalProgressOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

                if (visible)
                {
                    // ResetGlobalProgressSteps runs inside the dispatched block, after the overlay
                    // has already been made visible.
                    ResetGlobalProgressSteps();
                    _progressStopwatch = Stopwatch.StartNew();
                    _progressTimer?.Stop();
                    _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _progressTimer.Tick += (s, e) =>
                    {
                        if (_progressStopwatch != null)
                            GlobalProgressTimer.Text = _progressStopwatch.Elapsed.ToString(@"mm\:ss");
                    };
                    _progressTimer.Start();
                }
                else
                {
                    // Hiding here only stops the timing; batch state, column widths and
                    // ManualStepControl are left as they are.
                    _progressTimer?.Stop();
                    _progressStopwatch?.Stop();
                }
            });
        }

        /// <summary>
        /// Called only from ShowGlobalProgress while already on the UI thread, so it touches the
        /// controls without a Dispatcher.Invoke of its own.
        /// </summary>
        private void ResetGlobalProgressSteps()
        {
            var inactive   = new SolidColorBrush(Colors.LightGray);
            var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999"));
            GStep1Bar.Background  = inactive;  GStep2Bar.Background  = inactive;
            GStep3Bar.Background  = inactive;  GStep4Bar.Background  = inactive;
            GStep1Label.Foreground = inactiveFg; GStep2Label.Foreground = inactiveFg;
            GStep3Label.Foreground = inactiveFg; GStep4Label.Foreground = inactiveFg;

            // Nur den ersten Schritt anzeigen (Produkttext-Generierung)
            GStep1Label.Text = "Textgenerierung";
            GStep1Bar.Visibility     = Visibility.Visible;
            GStep1Label.Visibility   = Visibility.Visible;
            GStep2Bar.Visibility     = Visibility.Collapsed;
            GStep2Label.Visibility   = Visibility.Collapsed;
            GStep3Bar.Visibility     = Visibility.Collapsed;
            GStep3Label.Visibility   = Visibility.Collapsed;
            GStep4Bar.Visibility     = Visibility.Collapsed;
            GStep4Label.Visibility   = Visibility.Collapsed;

            // Title and hint are fixed texts; unlike the custom layout, the title colour is not
            // reset here.
            GlobalProgressText.Text = "Generiere Text...";
            GlobalProgressTimer.Text = "00:00";
            GlobalProgressHint.Text = "Bitte warten – die KI generiert den Text.";
        }

        /// <summary>
        /// Four-step linking layout with fixed labels. ManualStepControl, the title colour and the
        /// column widths are not touched, so step colouring follows whatever ManualStepControl
        /// currently holds.
        /// </summary>
        public void ShowGlobalProgressForLinking(bool visible)
        {
            Dispatcher.Invoke(() =>
            {
                if (visible)
                {
                    var inactive   = new SolidColorBrush(Colors.LightGray);
                    var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999"));
                    GStep1Bar.Background  = inactive; GStep2Bar.Background  = inactive;
                    GStep3Bar.Background  = inactive; GStep4Bar.Background  = inactive;
                    GStep1Label.Foreground = inactiveFg; GStep2Label.Foreground = inactiveFg;
                    GStep3Label.Foreground = inactiveFg; GStep4Label.Foreground = inactiveFg;

                    // Alle 4 Schritte für Produktlinks-Workflow
                    GStep1Label.Text = "1. Kandidaten";
                    GStep2Label.Text = "2. Links einfügen";
                    GStep3Label.Text = "3. Validierung";
                    GStep4Label.Text = "4. Reparatur";
                    GStep1Bar.Visibility     = Visibility.Visible;
                    GStep1Label.Visibility   = Visibility.Visible;
                    GStep2Bar.Visibility     = Visibility.Visible;
                    GStep2Label.Visibility   = Visibility.Visible;
                    GStep3Bar.Visibility     = Visibility.Visible;
                    GStep3Label.Visibility   = Visibility.Visible;
                    GStep4Bar.Visibility     = Visibility.Visible;
                    GStep4Label.Visibility   = Visibility.Visible;

                    GlobalProgressText.Text = "Produktlinks generieren...";
                    GlobalProgressTimer.Text = "00:00";
                    GlobalProgressHint.Text = "Bitte warten – die KI fügt interne Links ein.";
                    GlobalProgressOverlay.Visibility = Visibility.Visible;
                    _progressStopwatch = Stopwatch.StartNew();
                    _progressTimer?.Stop();
                    _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _progressTimer.Tick += (s, e) =>
                    {
                        if (_progressStopwatch != null)
                            GlobalProgressTimer.Text = _progressStopwatch.Elapsed.ToString(@"mm\:ss");
                    };
                    _progressTimer.Start();
                }
                else
                {
                    if (_suppressAutoHideForSuccess)
                        return;
                    _progressTimer?.Stop();
                    _progressStopwatch?.Stop();
                    GlobalProgressOverlay.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Two-step blog layout. Only GStep2Gap and the step 3 and 4 columns are set; GStep1Gap and
        /// GStep2Col keep their current widths.
        /// </summary>
        public void ShowGlobalProgressForBlog(bool visible)
        {
            Dispatcher.Invoke(() =>
            {
                if (visible)
                {
                    var inactive   = new SolidColorBrush(Colors.LightGray);
                    var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999"));
                    GStep1Bar.Background  = inactive; GStep2Bar.Background  = inactive;
                    GStep3Bar.Background  = inactive; GStep4Bar.Background  = inactive;
                    GStep1Label.Foreground = inactiveFg; GStep2Label.Foreground = inactiveFg;
                    GStep3Label.Foreground = inactiveFg; GStep4Label.Foreground = inactiveFg;

                    // 2 Schritte für Blogbeitrag
                    GStep1Label.Text = "1. Blogbeitrag";
                    GStep2Label.Text = "2. Interne Links";
                    GStep1Bar.Visibility     = Visibility.Visible;
                    GStep1Label.Visibility   = Visibility.Visible;
                    GStep2Bar.Visibility     = Visibility.Visible;
                    GStep2Label.Visibility   = Visibility.Visible;
                    GStep3Bar.Visibility     = Visibility.Collapsed;
                    GStep3Label.Visibility   = Visibility.Collapsed;
                    GStep4Bar.Visibility     = Visibility.Collapsed;
                    GStep4Label.Visibility   = Visibility.Collapsed;

                    // Spaltenbreiten für 2 Schritte anpassen (analog ShowGlobalProgressCustom)
                    GStep2Gap.Width = new GridLength(8);
                    GStep3Col.Width = new GridLength(0);
                    GStep3Gap.Width = new GridLength(0);
                    GStep4Col.Width = new GridLength(0);

                    GlobalProgressText.Text = "Blogbeitrag wird erstellt";
                    GlobalProgressText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333"));
                    GlobalProgressStep.Text = "";
                    GlobalProgressTimer.Text = "00:00";
                    GlobalProgressHint.Text = "Bitte warten – die KI generiert den Blog-Beitrag.";

                    // With ManualStepControl set, the blog steps are coloured only through
                    // SetGlobalProgressStep.
                    ManualStepControl = true;
                    GlobalProgressOverlay.Visibility = Visibility.Visible;
                    _progressStopwatch = Stopwatch.StartNew();
                    _progressTimer?.Stop();
                    _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _progressTimer.Tick += (s, e) =>
                    {
                        if (_progressStopwatch != null)
                            GlobalProgressTimer.Text = _progressStopwatch.Elapsed.ToString(@"mm\:ss");
                    };
                    _progressTimer.Start();
                }
                else
                {
                    if (_suppressAutoHideForSuccess)
                        return;
                    _progressTimer?.Stop();
                    _progressStopwatch?.Stop();
                    GlobalProgressOverlay.Visibility = Visibility.Collapsed;
                    // Hiding restores the step 3 and 4 columns and the gap before step 4, which
                    // the show path had set to zero.
                    ManualStepControl = false;
                    // Spaltenbreiten wiederherstellen (4 Schritte)
                    GStep3Col.Width = new GridLength(100);
                    GStep3Gap.Width = new GridLength(8);
                    GStep4Col.Width = new GridLength(100);
                }
            });
        }

        public void SetGlobalProgressLabel(string label)
        {
            Dispatcher.Invoke(() => { GlobalProgressText.Text = label; });
        }

        /// <summary>
        /// Colours the step bars as a sequence: every step is first reset to gray, steps below the
        /// given number turn green, and the given step turns orange. Step 3 makes steps 1 and 2
        /// green, 3 orange and 4 gray; step 5 makes 1 to 3 green and leaves 4 gray; 0 or less
        /// leaves everything gray.
        /// </summary>
        public void SetGlobalProgressStep(int step)
        {
            Dispatcher.Invoke(() =>
            {
                var orange = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
                var green  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                var gray   = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0"));
                var grayFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));

                // Alle Schritte zurücksetzen
                GStep1Bar.Background = gray; GStep1Label.Foreground = grayFg;
                GStep2Bar.Background = gray; GStep2Label.Foreground = grayFg;
                GStep3Bar.Background = gray; GStep3Label.Foreground = grayFg;
                GStep4Bar.Background = gray; GStep4Label.Foreground = grayFg;

                if (step > 1) { GStep1Bar.Background = green; GStep1Label.Foreground = green; }
                if (step > 2) { GStep2Bar.Background = green; GStep2Label.Foreground = green; }
                if (step > 3) { GStep3Bar.Background = green; GStep3Label.Foreground = green; }

                switch (step)
                {
                    case 1: GStep1Bar.Background = orange; GStep1Label.Foreground = orange; break;
                    case 2: GStep2Bar.Background = orange; GStep2Label.Foreground = orange; break;
                    case 3: GStep3Bar.Background = orange; GStep3Label.Foreground = orange; break;
                    case 4: GStep4Bar.Background = orange; GStep4Label.Foreground = orange; break;
                }
            });
        }

        /// <summary>
        /// Set true by the custom, batch and blog shows, and set false by their hides and the close
        /// button; ShowGlobalProgress and ShowGlobalProgressForLinking leave it unchanged.
        /// </summary>
        public bool ManualStepControl { get; set; }

        /// <summary>
        /// Always writes the message; only when ManualStepControl is false does it also derive a
        /// step from keywords.
        /// </summary>
        public void UpdateGlobalProgress(string message)
        {
            Dispatcher.Invoke(() =>
            {
                GlobalProgressStep.Text = message;

                if (ManualStepControl) return;

                var orange = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
                var green  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));

                // Step-Logik anhand der Nachricht ermitteln
                int activeStep = 0;
                // "Redaktionsplan" marks step 1 orange; "Generiere Text" or "Textgenerierung"
                // marks step 1 green and step 2 orange. Any other message changes no colours, and
                // nothing is reset first, so earlier colours stay.
                if (message.Contains("Redaktionsplan")) activeStep = 1;
                else if (message.Contains("Generiere Text") || message.Contains("Textgenerierung")) activeStep = 2;

                // Vorherige Steps grün markieren
                if (activeStep > 1) { GStep1Bar.Background = green; GStep1Label.Foreground = green; }

                // Aktuellen Step orange markieren
                switch (activeStep)
                {
                    case 1: GStep1Bar.Background = orange; GStep1Label.Foreground = orange; break;
                    case 2: GStep2Bar.Background = orange; GStep2Label.Foreground = orange; break;
                }
            });
        }

        /// <summary>
        /// Shows all four steps with the given labels in gray and sets a fixed category-text title
        /// and hint. It neither makes the overlay visible nor starts the timer, so a Show call is
        /// still needed for that.
        /// </summary>
        public void SetGlobalProgressStepLabels(string step1, string step2, string step3, string step4)
        {
            Dispatcher.Invoke(() =>
            {
                GStep1Label.Text = step1;
                GStep2Label.Text = step2;
                GStep3Label.Text = step3;
                GStep4Label.Text = step4;
                GStep1Bar.Visibility     = Visibility.Visible;
                GStep1Label.Visibility   = Visibility.Visible;
                GStep2Bar.Visibility     = Visibility.Visible;
                GStep2Label.Visibility   = Visibility.Visible;
                GStep3Bar.Visibility     = Visibility.Visible;
                GStep3Label.Visibility   = Visibility.Visible;
                GStep4Bar.Visibility     = Visibility.Visible;
                GStep4Label.Visibility   = Visibility.Visible;
                var inactive   = new SolidColorBrush(Colors.LightGray);
                var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999"));
                GStep1Bar.Background  = inactive; GStep2Bar.Background  = inactive;
                GStep3Bar.Background  = inactive; GStep4Bar.Background  = inactive;
                GStep1Label.Foreground = inactiveFg; GStep2Label.Foreground = inactiveFg;
                GStep3Label.Foreground = inactiveFg; GStep4Label.Foreground = inactiveFg;
                GlobalProgressText.Text = "Ihr Kategorietext wird erstellt";
                GlobalProgressText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333"));
                GlobalProgressHint.Text = "Bitte warten — dieser Vorgang dauert ca. 90 bis 120 Sekunden.";
            });
        }

        /// <summary>
        /// Marks completion: the title becomes "Fertig!" and the timer stops, but the overlay stays
        /// visible, so hiding is left to a later show call with false.
        /// </summary>
        public void SetGlobalProgressDone()
        {
            Dispatcher.Invoke(() =>
            {
                var green = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                // Nur sichtbare Steps auf grün setzen
                GStep1Bar.Background = green; GStep1Label.Foreground = green;
                GStep2Bar.Background = green; GStep2Label.Foreground = green;
                // Steps 1 and 2 turn green unconditionally, while steps 3 and 4 count only when
                // visible, so a two-step blog run finishes with two green bars.
                if (GStep3Bar.Visibility == Visibility.Visible)
                { GStep3Bar.Background = green; GStep3Label.Foreground = green; }
                if (GStep4Bar.Visibility == Visibility.Visible)
                { GStep4Bar.Background = green; GStep4Label.Foreground = green; }
                GlobalProgressText.Text = "Fertig!";
                GlobalProgressText.Foreground = green;
                _progressTimer?.Stop();
                _progressStopwatch?.Stop();
            });
        }

        // Helper: Brush aus Hex-Farbe erstellen
        private static SolidColorBrush Brush(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Zeigt eine Erfolgs-Nachricht im globalen Fortschrittsbalken-Overlay an.
        /// Die Balken werden ausgeblendet, eine grüne Box mit Details erscheint.
        /// Der Benutzer muss explizit bestätigen (Button), nur dann wird der Balken geschlossen.
        /// </summary>
        public void ShowGlobalProgressSuccess(string title, params string[] detailLines)
            => ShowGlobalProgressMessage(OverlayMessageType.Success, title, detailLines);

        /// <summary>Zeigt eine Fehlermeldung im Overlay an (rote Box, Fehler-Icon).</summary>
        public void ShowGlobalProgressError(string title, params string[] detailLines)
            => ShowGlobalProgressMessage(OverlayMessageType.Error, title, detailLines);

        /// <summary>Zeigt eine Warnung im Overlay an (gelbe Box, Warnsymbol).</summary>
        public void ShowGlobalProgressWarning(string title, params string[] detailLines)
            => ShowGlobalProgressMessage(OverlayMessageType.Warning, title, detailLines);

        /// <summary>Zeigt eine Information im Overlay an (blaue Box, Info-Icon).</summary>
        public void ShowGlobalProgressInfo(string title, params string[] detailLines)
            => ShowGlobalProgressMessage(OverlayMessageType.Info, title, detailLines);

        /// <summary>
        /// Zeigt eine interaktive Nachricht (Fehler/Warnung/Hinweis/Erfolg) im globalen
        /// Fortschrittsbalken-Overlay. Balken ausblenden, farbige Box einblenden, Nutzer
        /// muss explizit bestätigen.
        /// </summary>
        public void ShowGlobalProgressMessage(OverlayMessageType type, string title, params string[] detailLines)
        {
            // Applies the type's colours, stops the timer, hides the steps, batch panel, hint and
            // timer, fills the message box and then sets _suppressAutoHideForSuccess. The overlay
            // therefore stays until GlobalProgressSuccessCloseButton_Click.
            Dispatcher.Invoke(() =>
            {
                // ── Farb-Schema je nach Typ ──
                string bgHex, bdHex, titleHex, icon, defaultTitle;
                switch (type)
                {
                    case OverlayMessageType.Error:
                        bgHex = "#FFEBEE"; bdHex = "#F44336"; titleHex = "#B71C1C"; icon = "✕"; defaultTitle = "Fehler";
                        break;
                    case OverlayMessageType.Warning:
                        bgHex = "#FFF8E1"; bdHex = "#F9A825"; titleHex = "#E65100"; icon = "⚠"; defaultTitle = "Hinweis";
                        break;
                    case OverlayMessageType.Info:
                        bgHex = "#E3F2FD"; bdHex = "#1976D2"; titleHex = "#0D47A1"; icon = "ℹ"; defaultTitle = "Information";
                        break;
                    default:
                        bgHex = "#E8F5E9"; bdHex = "#4CAF50"; titleHex = "#2E7D32"; icon = "✓"; defaultTitle = "Erfolgreich abgeschlossen";
                        break;
                }

                GlobalProgressMessageBox.Background = Brush(bgHex);
                GlobalProgressMessageIcon.Text = icon;
                GlobalProgressMessageIcon.Foreground = Brush(bdHex);
                GlobalProgressSuccessTitle.Foreground = Brush(titleHex);
                // The header line reads "Fertig!" for success and the type's default title
                // otherwise. The box title is the caller's title, or that default when blank;
                // Error with an empty title shows "Fehler" in both places.
                GlobalProgressText.Text = type == OverlayMessageType.Success ? "Fertig!" : defaultTitle;
                GlobalProgressText.Foreground = Brush(bdHex);
                GlobalProgressStep.Text = "";

                // Timer stoppen
                _progressTimer?.Stop();
                _progressStopwatch?.Stop();

                // Alle interaktiven Elemente ausblenden
                GlobalProgressStepsGrid.Visibility = Visibility.Collapsed;
                GlobalProgressBatchPanel.Visibility = Visibility.Collapsed;
                GlobalProgressHint.Visibility = Visibility.Collapsed;
                GlobalProgressTimer.Visibility = Visibility.Collapsed;

                // ── Nachrichten-Box füllen ──
                GlobalProgressSuccessTitle.Text = string.IsNullOrWhiteSpace(title) ? defaultTitle : title;
                // Old details are cleared first. A null array or blank entries add nothing, so
                // passing no details gives a box with only the title.
                GlobalProgressSuccessDetails.Children.Clear();
                if (detailLines != null)
                {
                    foreach (var line in detailLines)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // Each non-blank line becomes a centred, wrapped TextBlock in the
                            // type's title colour.
                            var tb = new TextBlock
                            {
                                Text = line,
                                FontSize = 12,
                                Foreground = Brush(titleHex),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Margin = new Thickness(0, 2, 0, 0),
                                TextWrapping = TextWrapping.Wrap,
                                TextAlignment = TextAlignment.Center
                            };
                            GlobalProgressSuccessDetails.Children.Add(tb);
                        }
                    }
                }

                // Message-Panel einblenden, Overlay-Rahmen sichtbar
                GlobalProgressSuccessPanel.Visibility = Visibility.Visible;
                // The overlay is forced visible, so a message also appears when no progress was
                // showing before.
                GlobalProgressOverlay.Visibility = Visibility.Visible;
                _suppressAutoHideForSuccess = true;
            });
        }

        /// <summary>
        /// Button-Klick: Erfolg bestätigt — Overlay schließen, Balken wieder sichtbar.
        /// </summary>
        private void GlobalProgressSuccessCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the block flag first, then restores the hint and timer that
            // ShowGlobalProgressMessage hid, so the next show displays them again. As a click
            // handler it already runs on the UI thread and needs no Dispatcher.Invoke.
            _suppressAutoHideForSuccess = false;
            GlobalProgressSuccessPanel.Visibility = Visibility.Collapsed;
            GlobalProgressHint.Visibility = Visibility.Visible;
            GlobalProgressTimer.Visibility = Visibility.Visible;

            _progressTimer?.Stop();
            _progressStopwatch?.Stop();

            GlobalProgressOverlay.Visibility = Visibility.Collapsed;
            ManualStepControl = false;

            // Spalten zurück auf 4-Schritt-Layout
            GStep1Gap.Width = new GridLength(8);
            // The column and panel reset matches the custom and batch hide paths, leaving the
            // overlay ready for any show method.
            GStep2Col.Width = new GridLength(100);
            GStep2Gap.Width = new GridLength(8);
            GStep3Col.Width = new GridLength(100);
            GStep3Gap.Width = new GridLength(8);
            GStep4Col.Width = new GridLength(100);

            GlobalProgressBatchActions.Visibility = Visibility.Collapsed;
            GlobalProgressBatchPanel.Visibility = Visibility.Collapsed;
            GlobalProgressStepsGrid.Visibility = Visibility.Visible;
        }

        // ───────── Kleines Info-Toast ─────────

        /// <summary>Zeigt ein kurzes, nicht-blockierendes Erfolgshinweis-Toast in der rechten unteren Ecke.</summary>
        public void ShowToastSuccess(string message) => ShowToast(message, OverlayMessageType.Success);

        /// <summary>Zeigt ein kurzes, nicht-blockierendes Fehlerhinweis-Toast (rot).</summary>
        public void ShowToastError(string message) => ShowToast(message, OverlayMessageType.Error);

        /// <summary>Zeigt ein kurzes, nicht-blockierendes Warnhinweis-Toast (gelb).</summary>
        public void ShowToastWarning(string message) => ShowToast(message, OverlayMessageType.Warning);

        /// <summary>Zeigt ein kurzes, nicht-blockierendes Infohinweis-Toast (blau).</summary>
        public void ShowToastInfo(string message) => ShowToast(message, OverlayMessageType.Info);

        /// <summary>
        /// Zeigt ein kurzes, nicht-blockierendes Info-Toast in der rechten unteren Ecke.
        /// Beim Typ <see cref="OverlayMessageType.Success"/> erscheint ein grünes Icon,
        /// bei anderen Typen werden die entsprechenden Farben verwendet.
        /// Verschwindet automatisch nach 3 Sekunden.
        /// </summary>
        public void ShowToast(string message, OverlayMessageType type = OverlayMessageType.Info)
        {
            // A null or blank message is ignored before dispatching, so no empty toast appears.
            if (string.IsNullOrWhiteSpace(message)) return;

            Dispatcher.Invoke(() =>
            {
                // Farben je nach Typ
                string borderHex, iconGlyph;
                // Only the icon glyph and its colour differ per type; Info and any unmatched value
                // use the default branch.
                switch (type)
                {
                    case OverlayMessageType.Success:
                        borderHex = "#4CAF50";
                        iconGlyph = "✓";
                        break;
                    case OverlayMessageType.Error:
                        borderHex = "#F44336";
                        iconGlyph = "✕";
                        break;
                    case OverlayMessageType.Warning:
                        borderHex = "#FFB300";
                        iconGlyph = "⚠";
                        break;
                    default:
                        borderHex = "#64B5F6";
                        iconGlyph = "ℹ";
                        break;
                }

                ToastIcon.Text = iconGlyph;
                ToastIcon.Foreground = Brush(borderHex);
                ToastText.Text = message;
                // Opacity starts at 0 before the toast becomes visible, and the 200 ms fade-in
                // below takes it to 1.
                ToastBorder.Opacity = 0;
                ToastBorder.Visibility = Visibility.Visible;

                // Fade-In
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0, To = 1,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                // BeginAnimation on Opacity replaces any opacity animation already running on the
                // toast, such as the fade-out of a previous message.
                ToastBorder.BeginAnimation(OpacityProperty, fadeIn);

                // Timer: Fade-Out nach 3 Sekunden
                _toastTimer?.Stop();
                // Each call replaces the timer, so a second toast within three seconds moves the
                // fade-out to three seconds after the latest message.
                _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _toastTimer.Tick += (s, e) =>
                {
                    // The timer stops at its first tick, so the fade-out runs once per toast.
                    _toastTimer?.Stop();
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1, To = 0,
                        Duration = TimeSpan.FromMilliseconds(300)
                    };
                    // The toast is collapsed only after the 300 ms fade-out finishes, so it fades
                    // out instead of vanishing at once.
                    fadeOut.Completed += (sender, args) =>
                    {
                        ToastBorder.Visibility = Visibility.Collapsed;
                    };
                    ToastBorder.BeginAnimation(OpacityProperty, fadeOut);
                };
                _toastTimer.Start();
            });
        }
    }
}
