/*
 * Settings page that opens and holds the shared SQL Server connection, checks the database schema,
 * the AI proxy and the shop plugin's tables, and keeps user settings in JSON files under the
 * roaming AppData WawiCut folder. The constructor restores those files into the controls before it
 * attaches the save-on-change handlers, so loading does not write the files back. A successful
 * connect stores the credentials, updates the status, starts a background schema check and enables
 * the other tabs through the main window. A two-hour debug mode and a standalone prompt analysis,
 * which generates texts for sampled articles and scores them, round out the page.
 */
using DevExpress.Xpf.Editors;
using Microsoft.Data.SqlClient;
using BelnoTo.WawiCreatorSuite.Manager;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;                  // <-- für Visibility, RoutedEventArgs
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;

namespace BelnoTo.WawiCutWrite
{
    public partial class SettingsTab : UserControl
    {
        /*************************/
        #region SettingsTab - Declarations
        private MainWindow main;
        /// <summary>
        /// Token source for the once-per-second debug countdown; StopCountdownTimer cancels,
        /// disposes and nulls it, and StartDebugModus creates a new one on every start.
        /// </summary>
        private System.Threading.CancellationTokenSource _countdownCancellationTokenSource;
        /// <summary>
        /// Token source for the delayed auto-collapse of the schema panel; each schema run cancels
        /// and replaces it, so a pending collapse from an earlier run cannot close the panel of a
        /// newer run.
        /// </summary>
        private System.Threading.CancellationTokenSource _schemaCollapseTokenSource;
        /// <summary>
        /// Re-entry guard for the prompt analysis: set before the run starts and cleared in its
        /// finally block, so a second click during a run only shows an info message.
        /// </summary>
        private bool _promptAnalyseRunning = false;
        /// <summary>
        /// Backing field for DeveloperMode; the loader writes it directly, so restoring
        /// display.json neither saves the file again nor raises DeveloperModeChanged.
        /// </summary>
        private bool _developerMode = false;
        /// <summary>
        /// Shared connection opened by ValidateDbConnection and used synchronously by the
        /// prompt-analysis loaders; each successful connect replaces it with a new connection
        /// instead of reopening it.
        /// </summary>
        public SqlConnection DbConnection { get; private set; }
        /// <summary>
        /// True only while a connection exists and reports the Open state; a connection that broke
        /// after opening reads as not connected.
        /// </summary>
        public bool DbConnected =>
            DbConnection != null && DbConnection.State == System.Data.ConnectionState.Open;


        // Wasserzeichen-Eigenschaften
        public string WasserzeichenText { get; private set; } = "WawiCutWrite";
        /// <summary>
        /// The watermark values keep these defaults until LoadWatermarkConfig or the save handler
        /// copies control values into them; other code can only read them through the public
        /// getters.
        /// </summary>
        public string WasserzeichenPosition { get; private set; } = "Rechts unten";
        public bool WasserzeichenAktiv { get; private set; } = true;
        public int WasserzeichenSchriftgroesse { get; private set; } = 24;
        public int WasserzeichenRot { get; private set; } = 255;
        public int WasserzeichenGruen { get; private set; } = 255;
        public int WasserzeichenBlau { get; private set; } = 255;
        public int WasserzeichenTransparenz { get; private set; } = 180;
        /// <summary>
        /// All settings files share one folder; the constructor creates it once, and the save
        /// methods that make no CreateDirectory call of their own rely on that.
        /// </summary>
        private readonly string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "config.json");
        private readonly string licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "license.json");
        private readonly string shopUrlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "shop-url.json");
        /// <summary>
        /// Indented JSON of the latest prompt analysis; it stays empty until a run produces at
        /// least one result, and while it is empty the save button only shows an info message.
        /// </summary>
        private string _lastPromptAnalyseJson = "";

        /// <summary>
        /// Also settable from outside; SetShowAutoWorkflowInfo changes it and also writes it to
        /// display.json.
        /// </summary>
        public bool ShowAutoWorkflowInfo { get; set; } = true;
        #endregion
        /*************************/
        #region SettingsTab - Constructor
        public SettingsTab(MainWindow parent)
        {
            // The controls must exist before any loader writes into them, so InitializeComponent
            // comes first.
            InitializeComponent();
            main = parent;
            // Creates the shared WawiCut folder once; the config, display and watermark writers
            // rely on it existing.
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            // Fills the connection fields only; no connection is opened at startup, so the user
            // has to connect explicitly.
            LoadConfig();
            LoadWatermarkConfig(); // Wasserzeichen-Konfiguration laden
            LoadShopUrlConfig(); // Shop-URL laden
            LoadModelSettings(); // KI-Modelle laden
            SetupWatermarkPreviewEvents(); // Event-Handler für Vorschau
            // Loads display.json before the Checked/Unchecked handlers below are attached, so
            // setting the check boxes here does not trigger SaveDisplaySettings.
            LoadShowAllChannelsSetting(); // filterChannels-Setting laden
            
            // Events für sofortiges Speichern hinzufügen
            ShowAllChannelsCheckBox.Checked += (s, e) => SaveShowAllChannelsSetting();
            // Each toggle saves the whole display.json, because SaveDisplaySettings always writes
            // all four display values together.
            ShowAllChannelsCheckBox.Unchecked += (s, e) => SaveShowAllChannelsSetting();
            
            ShowOnlyActiveArticlesCheckBox.Checked += (s, e) => SaveDisplaySettings();
            ShowOnlyActiveArticlesCheckBox.Unchecked += (s, e) => SaveDisplaySettings();

            // Debug start
            if (Properties.Settings.Default.DebugModusStarted)
            {
                // Elapsed time since debug mode was switched on, taken from the stored timestamp,
                // so the two-hour window continues across restarts of the application. Example: a
                // start 90 minutes ago gives 1.5 hours, still inside the window.
                TimeSpan debugDuration = DateTime.Now - Properties.Settings.Default.DebugModusStartTimeStamp;
                if (debugDuration.TotalHours < 2)
                {
                    // Resumes the mode: StartDebugModus sees the flag already set, keeps the
                    // stored timestamp and counts down only what is left, e.g. 30 minutes after a
                    // start 90 minutes ago.
                    main.debugMode = true;
                    StartDebugModus();
                    SettingsUserControl_DebugModusOnOff.IsChecked = true;
                }
                else
                {
                    // The window ran out while the application was closed: debug mode stays off
                    // and the started flag is cleared.
                    main.debugMode = false;
                    Properties.Settings.Default.DebugModusStarted = false;
                }
            }

            // Starts in the disconnected state; this call also makes the main window refresh its
            // footer status.
            ShowDbStatus(false); // Initial ist nicht verbunden - bitte zuerst in der Datenbank anmelden
        }

        #endregion
        /*************************/
        #region SettingsTab - Public Methods
        /// <summary>
        /// Handler für den "Verbindung herstellen" Button
        /// </summary>
        private void ConnectToDatabase_Click(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded; ValidateDbConnection catches and reports its own
            // errors, and passing true here makes the user see a toast or an error dialog.
            _ = ValidateDbConnection(true);
        }

        /// <summary>
        /// Prüft, ob die Datenbankverbindung erfolgreich hergestellt werden kann.
        /// Wird vom HardResetButton vor Löschoperation aufgerufen.
        /// </summary>
        /// <returns>True, wenn erfolgreich, sonst False</returns>
        public async Task<bool> ValidateDbConnection(bool messages)
        {
            // The connection values are read from the input fields on every call, so an edit takes
            // effect on the next connect without saving first.
            string server = ServerInput.Text.Trim();
            string db = DatabaseInput.Text.Trim();
            string user = UsernameInput.Text.Trim();
            string pass = PasswordInput.Password; // WARNUNG: Sicherer Passwortumgang ist besser!

            // The builder assembles a SQL Server connection string with SQL authentication from
            // the four fields; the same string goes to the schema check so it can open its own
            // connection.
            var connBuilder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = db,
                UserID = user,
                Password = pass,
                TrustServerCertificate = true
            };
            string connString = connBuilder.ConnectionString;

            try
            {
                // The new connection is opened before the old one is touched, so a failed attempt
                // throws before DbConnection is reassigned.
                var conn = new SqlConnection(connString);
                await conn.OpenAsync();
                // A connection opened before is closed and released once the new one replaces it.
                var previous = DbConnection;
                DbConnection = conn;
                previous?.Dispose();
                // With messages false, success produces no message and a failure is only logged.
                if(messages) main?.ShowToastSuccess("JTL-Datenbankverbindung hergestellt.");

                // Credentials are written only after the server has accepted them, so config.json
                // holds the last connection that worked.
                SaveConfig(server, db, user, pass);
                // DbConnection is already assigned here, so the footer refresh triggered by
                // ShowDbStatus sees the open connection.
                ShowDbStatus(true); // Zeige den Verbindungsstatus jetzt an

                // Schema-Validierung im Hintergrund starten (fire-and-forget).
                // Eigene Connection, damit der bestehende Reader nicht kollidiert.
                _ = RunSchemaValidationAnimatedAsync(connString);

                // Enabling the other tabs is awaited, so the method returns true only after their
                // buttons have been switched on.
                await EnableDbFunctionsAsync();
            }
            catch (Exception ex)
            {
                // Any failure while opening, saving or enabling ends up here; the schema panel is
                // hidden so results from an earlier run do not look like a current check.
                if (messages) main?.ShowGlobalProgressError("Fehler bei JTL-Datenbankverbindung", new[] {ex.Message});
                Logging.Logger.WriteLog("Fehler bei JTL-Datenbankverbindung: " + ex.Message, 1, "", ex, "Methode: ConnectToDatabase_Click", "Klasse: SettingsTab");
                ShowDbStatus(false);
                SchemaCheckSection.Visibility = Visibility.Collapsed;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Führt die Schema-Validierung mit Animation aus.
        /// Zeigt ein aufklappbares Panel mit Details zu jeder Tabelle.
        /// </summary>
        private async Task RunSchemaValidationAnimatedAsync(string connectionString)
        {
            // All the work sits inside one try, so any error during the queries or the row
            // building turns the summary into a failure message instead of escaping the discarded
            // task.
            try
            {
                // Vorherigen Countdown abbrechen, falls noch einer läuft
                _schemaCollapseTokenSource?.Cancel();
                _schemaCollapseTokenSource?.Dispose();
                // A fresh source for each run; its token is captured only if this run ends without
                // problems.
                _schemaCollapseTokenSource = new System.Threading.CancellationTokenSource();

                // Sektion sichtbar machen
                SchemaCheckSection.Visibility = Visibility.Visible;
                // The panel opens and is cleared at the start, so rows from an earlier run never
                // mix with the new ones.
                SchemaCheckExpander.IsExpanded = true;
                SchemaCheckRows.Children.Clear();
                SchemaCheckSummary.Text = "Prüfe...";
                SchemaCheckSummary.Foreground = new SolidColorBrush(Colors.Gray);
                SchemaCheckFooter.Text = "";

                // Times the whole check for the footer, including the 100 ms display pause per
                // table.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                // Schema im Hintergrund prüfen (auf eigener Connection)
                HashSet<string> existingTables = null;
                Dictionary<string, HashSet<string>> existingColumns = null;

                // The two catalogue queries run on a thread pool thread with their own connection;
                // the await resumes on the UI thread, where the rows are built.
                await Task.Run(async () =>
                {
                    // using var closes this extra connection as soon as the lambda finishes,
                    // independently of the shared DbConnection.
                    using var schemaConn = new SqlConnection(connectionString);
                    await schemaConn.OpenAsync();
                    existingTables = await DatabaseSchemaValidator.GetExistingTablesAsync(schemaConn);
                    existingColumns = await DatabaseSchemaValidator.GetExistingColumnsAsync(schemaConn);
                });

                int okCount = 0;
                // The total is the number of required tables, not of displayed children, because
                // problem tables add a detail panel to the same container.
                int totalCount = DatabaseSchemaValidator.RequiredSchema.Count;
                bool hasProblems = false;

                // Ergebnisse einzeln abarbeiten für Animation
                foreach (var (tableName, requirement) in DatabaseSchemaValidator.RequiredSchema)
                {
                    // Each required table is checked against the sets fetched once above, so the
                    // loop makes no further database calls.
                    var result = DatabaseSchemaValidator.ValidateTable(tableName, requirement, existingTables, existingColumns);
                    if (result.Severity == DatabaseSchemaValidator.IssueSeverity.OK) okCount++;
                    else hasProblems = true;

                    AddSchemaCheckRow(result);

                    // Zusammenfassung während der Prüfung aktualisieren
                    int checkedCount = SchemaCheckRows.Children.OfType<Grid>().Count();
                    SchemaCheckSummary.Text = $"{okCount}/{checkedCount} geprüft...";

                    // Kurze Pause für visuellen Effekt
                    await Task.Delay(100);
                }

                stopwatch.Stop();

                // Abschließende Zusammenfassung
                if (hasProblems)
                {
                    // Each row Grid's Tag holds its severity as text; the detail panels have no
                    // Tag and are not counted. Example: 12 tables with 2 Critical, 1 Warning and 9
                    // OK give "9/12 ⚠️  (2 kritisch, 1 Warnungen)".
                    int critical = SchemaCheckRows.Children.OfType<FrameworkElement>().Count(fe => fe.Tag?.ToString() == "Critical");
                    int warnings = SchemaCheckRows.Children.OfType<FrameworkElement>().Count(fe => fe.Tag?.ToString() == "Warning");
                    string details = "";
                    if (critical > 0) details += $"{critical} kritisch";
                    // The separator is added only when a critical part comes before it, so a
                    // result with warnings only reads "1 Warnungen" without a leading comma.
                    if (warnings > 0) details += (details.Length > 0 ? ", " : "") + $"{warnings} Warnungen";

                    SchemaCheckSummary.Text = $"{okCount}/{totalCount} ⚠️  ({details})";
                    // Any critical table gives the summary the critical color even when warnings
                    // also exist; warnings alone get the warning color.
                    SchemaCheckSummary.Foreground = critical > 0
                        ? new SolidColorBrush(Color.FromRgb(220, 53, 69))   // Rot
                        : new SolidColorBrush(Color.FromRgb(255, 152, 0));  // Orange
                }
                else
                {
                    SchemaCheckSummary.Text = $"{okCount}/{totalCount} ✅";
                    SchemaCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Grün
                }

                // Footer
                SchemaCheckFooter.Text = $"Prüfung abgeschlossen in {stopwatch.ElapsedMilliseconds}ms  •  " +
                                         $"{totalCount} Tabellen  •  " +
                                         $"{DatabaseSchemaValidator.RequiredSchema.Values.Sum(t => t.RequiredColumns.Count)} Spalten";

                // Every run is logged at level 0 whether or not problems were found; the failure
                // branch below logs at level 1.
                Logging.Logger.WriteLog(
                    $"Schema-Prüfung: {okCount}/{totalCount} OK" + (hasProblems ? " – Abweichungen gefunden" : " – Alles in Ordnung"),
                    0, "", null, "Methode: RunSchemaValidationAnimatedAsync", "Klasse: SettingsTab");

                // Ohne Abweichungen nach 10 Sekunden automatisch einklappen (Token kann abgebrochen werden)
                if (!hasProblems)
                {
                    // Only a clean run collapses itself. The token is copied from the current
                    // source, so a newer run that cancels this source also stops this delay.
                    var token = _schemaCollapseTokenSource.Token;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // A cancellation makes Task.Delay throw, and the exception is
                            // swallowed below; the IsCancellationRequested check covers a cancel
                            // that arrives just after the delay finished.
                            await Task.Delay(10000, token);
                            if (!token.IsCancellationRequested)
                            {
                                // The delay runs on the thread pool, so the expander has to be
                                // changed through the dispatcher.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    SchemaCheckExpander.IsExpanded = false;
                                });
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }, token);
                }
            }
            catch (Exception ex)
            {
                // The footer shows the exception message, and the full exception goes to the log.
                SchemaCheckSummary.Text = "Fehler ❌";
                SchemaCheckSummary.Foreground = new SolidColorBrush(Colors.Red);
                SchemaCheckFooter.Text = "Prüfung fehlgeschlagen: " + ex.Message;
                Logging.Logger.WriteLog("Schema-Prüfung fehlgeschlagen: " + ex.Message, 1, "", ex, "Methode: RunSchemaValidationAnimatedAsync", "Klasse: SettingsTab");
            }
        }

        /// <summary>
        /// Fügt eine einzelne Schema-Check-Zeile zur Anzeige hinzu.
        /// </summary>
        private void AddSchemaCheckRow(DatabaseSchemaValidator.TableValidationResult result)
        {
            // Zeile als Grid
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // Three columns: the name at 220 px, the status filling the remaining width and the
            // icon at 30 px; the shop table rows use the same layout with a 200 px name column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });  // Tabellenname
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Status
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });  // Icon

            // Tabellenname
            var nameBlock = new TextBlock
            {
                Text = result.TableName,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = result.Severity == DatabaseSchemaValidator.IssueSeverity.Critical
                    ? new SolidColorBrush(Color.FromRgb(220, 53, 69))
                    : new SolidColorBrush(Color.FromRgb(51, 51, 51))
            };
            Grid.SetColumn(nameBlock, 0);
            grid.Children.Add(nameBlock);

            // Statustext
            var statusColor = result.Severity switch
            {
                DatabaseSchemaValidator.IssueSeverity.OK => Color.FromRgb(76, 175, 80),
                DatabaseSchemaValidator.IssueSeverity.Warning => Color.FromRgb(255, 152, 0),
                DatabaseSchemaValidator.IssueSeverity.Critical => Color.FromRgb(220, 53, 69),
                _ => Colors.Gray
            };
            // The status text takes the color chosen above by severity, which falls back to gray
            // for any value other than OK, Warning and Critical.
            var statusBlock = new TextBlock
            {
                Text = result.StatusText,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(statusColor)
            };
            Grid.SetColumn(statusBlock, 1);
            grid.Children.Add(statusBlock);

            // Emoji-Icon
            var iconBlock = new TextBlock
            {
                Text = result.StatusIcon,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(iconBlock, 2);
            grid.Children.Add(iconBlock);

            // RunSchemaValidationAnimatedAsync counts this Tag text for its critical and warning
            // totals, so it depends on the enum's ToString producing "Critical" and "Warning".
            grid.Tag = result.Severity.ToString();
            // A problem row shows the validator's detail text as its tooltip; an OK row instead
            // lists the modules that use the table and whether access is read-only or read-write.
            if (result.Severity != DatabaseSchemaValidator.IssueSeverity.OK)
            {
                // Tooltip für Tabellenzeile
                grid.ToolTip = result.DetailText;
            }
            else
            {
                var zugriff = result.AccessMode == DatabaseSchemaValidator.AccessMode.ReadWrite ? "Lesen + Schreiben" : "Nur Lesen";
                grid.ToolTip = $"Module: {string.Join(", ", result.AffectedModules)}\nZugriff: {zugriff}";
            }
            // The row Grid is added before its detail panel, so each problem table appears as a
            // Grid followed by one StackPanel.
            SchemaCheckRows.Children.Add(grid);

            // Details-Zeile (für Probleme)
            if (result.Severity != DatabaseSchemaValidator.IssueSeverity.OK)
            {
                var detailPanel = new StackPanel { Margin = new Thickness(20, 0, 0, 4) };

                // A missing table gets only the affected-modules line, since no column detail
                // applies; an existing table lists each missing critical column, then each missing
                // optional column, then the modules.
                if (!result.TableExists)
                {
                    detailPanel.Children.Add(new TextBlock
                    {
                        Text = $"→ Betroffen: {string.Join(", ", result.AffectedModules)}",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)),
                        FontStyle = FontStyles.Italic
                    });
                }
                else
                {
                    foreach (var col in result.MissingCriticalColumns)
                    {
                        detailPanel.Children.Add(new TextBlock
                        {
                            Text = $"→ ❌ Spalte '{col}' fehlt (kritisch)",
                            FontSize = 11,
                            Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69))
                        });
                    }
                    foreach (var col in result.MissingOptionalColumns)
                    {
                        detailPanel.Children.Add(new TextBlock
                        {
                            Text = $"→ ⚠️ Spalte '{col}' fehlt (optional)",
                            FontSize = 11,
                            Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0))
                        });
                    }
                    detailPanel.Children.Add(new TextBlock
                    {
                        Text = $"→ Betroffen: {string.Join(", ", result.AffectedModules)}",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Colors.Gray),
                        FontStyle = FontStyles.Italic
                    });
                }

                SchemaCheckRows.Children.Add(detailPanel);
            }
        }

        /// <summary>
        /// Prüft die Verbindung zum Claude-API-Proxy.
        /// Sendet einen minimalen Request um zu testen ob der Proxy erreichbar ist.
        /// </summary>
        private void ClaudeApiCheck_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded; RunClaudeProxyCheckAsync catches its own exceptions and
            // writes every result into its panel.
            _ = RunClaudeProxyCheckAsync();
        }

        /// <summary>
        /// Führt die eigentliche Claude-Proxy-Prüfung aus.
        /// </summary>
        public async Task RunClaudeProxyCheckAsync()
        {
            // Resets the panel before the request, so an old result is not shown while the new
            // check runs.
            ClaudeApiCheckExpander.IsExpanded = true;
            ClaudeApiCheckSummary.Text = "Prüfe...";
            ClaudeApiCheckSummary.Foreground = new SolidColorBrush(Colors.Gray);
            ClaudeApiCheckDetail.Text = "";

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // A new client for each check, with a 15-second timeout; it is disposed when the
                // method leaves.
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                // Minimaler Test-Request an den Proxy
                var proxyUrl = AiApiService.ProxyUrl;
                // A minimal chat request with a ten-token limit; any success status counts as
                // connected, and the response body is never read.
                var testBody = JsonSerializer.Serialize(new
                {
                    model = "claude-haiku",
                    messages = new[] { new { role = "user", content = "ping" } },
                    reasoning_effort = "low",
                    max_tokens = 10
                });

                using var content = new System.Net.Http.StringContent(testBody, System.Text.Encoding.UTF8, "application/json");
                var response = await client.PostAsync(proxyUrl, content);

                // The elapsed time covers the full round trip up to the received response and is
                // shown as the response time on success.
                stopwatch.Stop();

                if (response.IsSuccessStatusCode)
                {
                    ClaudeApiCheckSummary.Text = "Verbunden ✅";
                    ClaudeApiCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    ClaudeApiCheckDetail.Text = $"Antwortzeit: {stopwatch.ElapsedMilliseconds}ms";
                    ClaudeApiCheckDetail.Foreground = new SolidColorBrush(Colors.Gray);
                }
                else
                {
                    // A non-success status still means the proxy answered; the numeric status and
                    // the reason phrase are shown.
                    ClaudeApiCheckSummary.Text = "Fehler ❌";
                    ClaudeApiCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                    ClaudeApiCheckDetail.Text = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
                    ClaudeApiCheckDetail.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                }
            }
            catch (TaskCanceledException)
            {
                stopwatch.Stop();
                // HttpClient reports its own timeout as a TaskCanceledException, so this branch
                // stands for the 15-second limit set above.
                ClaudeApiCheckSummary.Text = "Timeout ❌";
                ClaudeApiCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                ClaudeApiCheckDetail.Text = "Server antwortet nicht (Timeout nach 15s)";
                ClaudeApiCheckDetail.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Other errors, such as a failed name lookup or a refused connection, show their
                // message directly.
                ClaudeApiCheckSummary.Text = "Nicht erreichbar ❌";
                ClaudeApiCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                ClaudeApiCheckDetail.Text = ex.Message;
                ClaudeApiCheckDetail.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
            }
        }

        /// <summary>
        /// Prüft, ob die WCS-Datenbanktabellen in der Shop-Datenbank vorhanden sind.
        /// Holt die Prüfung vom WCS Structured Data Plugin im Shop.
        /// </summary>
        private void ShopDbCheck_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded; RunShopTableCheckAsync reports every outcome in its own
            // panel.
            _ = RunShopTableCheckAsync();
        }

        /// <summary>
        /// Führt die Shop-Tabellen-Prüfung aus.
        /// </summary>
        public async Task RunShopTableCheckAsync()
        {
            // Clears the old rows and footer before any early return, so a missing URL or license
            // shows only the new warning.
            ShopDbCheckExpander.IsExpanded = true;
            ShopDbCheckSummary.Text = "Prüfe...";
            ShopDbCheckSummary.Foreground = new SolidColorBrush(Colors.Gray);
            ShopDbCheckRows.Children.Clear();
            ShopDbCheckFooter.Text = "";

            // Shop-URL aus Einstellungen holen
            string shopUrl = GetShopUrl();
            if (string.IsNullOrEmpty(shopUrl))
            {
                ShopDbCheckSummary.Text = "Keine Shop-URL ⚠️";
                ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                ShopDbCheckFooter.Text = "Bitte zuerst eine Shop-URL eingeben und speichern.";
                return;
            }

            // Lizenzdaten laden
            string licenseEmail = "";
            string licenseCode = "";
            // A missing, unreadable or incomplete license.json leaves both values empty, and the
            // check below reports that as no license.
            try
            {
                if (File.Exists(licensePath))
                {
                    var licenseJson = File.ReadAllText(licensePath);
                    var licenseDoc = JsonSerializer.Deserialize<JsonElement>(licenseJson);
                    licenseEmail = licenseDoc.GetProperty("email").GetString() ?? "";
                    licenseCode = licenseDoc.GetProperty("license_code").GetString() ?? "";
                }
            }
            catch { }

            // Both email and code are required, because both are sent as query parameters below.
            if (string.IsNullOrEmpty(licenseEmail) || string.IsNullOrEmpty(licenseCode))
            {
                ShopDbCheckSummary.Text = "Keine Lizenz ⚠️";
                ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                ShopDbCheckFooter.Text = "Bitte zuerst Ihre Lizenz aktivieren.";
                return;
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Prüfung vom Shop holen
                var checkUrl = shopUrl.TrimEnd('/') + "?wcs_api=check_tables"
                    + "&auth_email=" + Uri.EscapeDataString(licenseEmail)
                    + "&auth_code=" + Uri.EscapeDataString(licenseCode);

                // The query string built above carries the action name and the escaped license
                // values; GetShopUrl already removed trailing slashes, and TrimEnd applies the
                // same rule again.
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);
                var response = await client.GetAsync(checkUrl);
                // The body is read whatever the status code, so an error status with a JSON body
                // still goes through the success and error checks below.
                var responseJson = await response.Content.ReadAsStringAsync();

                stopwatch.Stop();

                JsonElement root;
                try
                {
                    // Any body that is not JSON, such as an HTML error page, is treated as if the
                    // plugin were absent.
                    root = JsonSerializer.Deserialize<JsonElement>(responseJson);
                }
                catch
                {
                    // Fehlerseite statt JSON → wahrscheinlich Plugin nicht konfiguriert
                    ShopDbCheckSummary.Text = "Plugin nicht installiert ⚠️";
                    ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                    ShopDbCheckFooter.Text = "Bitte installieren Sie das WCS Structured Data Plugin in Ihrem JTL-Shop.";
                    return;
                }

                // Auth-Fehler prüfen
                if (root.TryGetProperty("success", out var successProp) && !successProp.GetBoolean())
                {
                    // Reached only when success is present and false; a missing error field
                    // becomes an empty message.
                    var error = root.TryGetProperty("error", out var errProp) ? errProp.GetString() ?? "" : "";

                    // Auth-Fehler → hilfreiche Meldung
                    if (error.Contains("Authentication", StringComparison.OrdinalIgnoreCase) ||
                        error.Contains("credentials", StringComparison.OrdinalIgnoreCase))
                    {
                        // Messages that mention authentication or credentials, in any letter case,
                        // become a hint about the license data; any other error text is shown as
                        // it is.
                        ShopDbCheckSummary.Text = "Auth fehlgeschlagen ❌";
                        ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                        ShopDbCheckFooter.Text = "Authentifizierung fehlgeschlagen. Prüfen Sie Ihre Lizenzdaten.";
                        return;
                    }

                    ShopDbCheckSummary.Text = "Fehler ❌";
                    ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                    ShopDbCheckFooter.Text = error;
                    return;
                }

                // Antwort ohne "tables" → Plugin fehlt
                if (!root.TryGetProperty("tables", out var tables))
                {
                    // A JSON answer without a tables property is treated like a missing plugin,
                    // even when success is true.
                    ShopDbCheckSummary.Text = "Plugin nicht installiert ⚠️";
                    ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                    ShopDbCheckFooter.Text = "Bitte installieren Sie das WCS Structured Data Plugin in Ihrem JTL-Shop.";
                    return;
                }

                int okCount = 0;
                int totalCount = 0;
                // Each entry must provide table, description, exists and row_count; a missing
                // property throws and ends in the general error branch, and the rows added so far
                // stay visible.
                foreach (var table in tables.EnumerateArray())
                {
                    totalCount++;
                    var tableName = table.GetProperty("table").GetString() ?? "";
                    var desc = table.GetProperty("description").GetString() ?? "";
                    var exists = table.GetProperty("exists").GetBoolean();
                    var rowCount = table.GetProperty("row_count").GetInt32();

                    if (exists) okCount++;
                    AddShopDbCheckRow(tableName, desc, exists, rowCount);
                    // Progress shows found/processed; the 100 ms pause per entry only paces the
                    // display.
                    ShopDbCheckSummary.Text = $"{okCount}/{totalCount} geprüft...";
                    await Task.Delay(100);
                }

                // With an empty tables array both counts are 0, and the result counts as complete.
                if (okCount == totalCount)
                {
                    ShopDbCheckSummary.Text = $"{okCount}/{totalCount} ✅";
                    ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                }
                else
                {
                    // Example: 5 of 7 tables exist → "5/7 ⚠️ (2 fehlt)".
                    int missing = totalCount - okCount;
                    ShopDbCheckSummary.Text = $"{okCount}/{totalCount} ⚠️ ({missing} fehlt)";
                    ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                }

                // Footer: DB-Version und Plugin-Version
                var dbVersion = root.TryGetProperty("db_version", out var dbv) ? dbv.GetString() ?? "" : "";
                // Both version fields are optional; a missing one leaves an empty value in the
                // footer.
                var pluginVersion = root.TryGetProperty("plugin_version", out var pv) ? pv.GetString() ?? "" : "";
                ShopDbCheckFooter.Text = $"Prüfung in {stopwatch.ElapsedMilliseconds}ms  •  DB: {dbVersion}  •  Plugin: v{pluginVersion}";
            }
            catch (TaskCanceledException)
            {
                // Reached when the 15-second client timeout runs out.
                stopwatch.Stop();
                ShopDbCheckSummary.Text = "Timeout ❌";
                ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                ShopDbCheckFooter.Text = "Shop antwortet nicht (Timeout nach 15s)";
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Network-level failures keep their own message; other exceptions, including
                // missing JSON properties, fall through to the last branch.
                stopwatch.Stop();
                ShopDbCheckSummary.Text = "Nicht erreichbar ❌";
                ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                ShopDbCheckFooter.Text = "Shop nicht erreichbar: " + ex.Message;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                ShopDbCheckSummary.Text = "Fehler ❌";
                ShopDbCheckSummary.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                ShopDbCheckFooter.Text = ex.Message;
            }
        }

        /// <summary>
        /// Fügt eine Tabellenzeile zur DB-Prüfungs-Anzeige hinzu.
        /// </summary>
        private void AddShopDbCheckRow(string tableName, string description, bool exists, int rowCount)
        {
            // Same three-column row layout as the schema rows; color, text and icon depend only on
            // exists.
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            var nameBlock = new TextBlock
            {
                Text = tableName,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = exists
                    ? new SolidColorBrush(Color.FromRgb(51, 51, 51))
                    : new SolidColorBrush(Color.FromRgb(220, 53, 69))
            };
            Grid.SetColumn(nameBlock, 0);
            grid.Children.Add(nameBlock);

            // An existing table shows its row count, e.g. "description (42 Einträge)"; a missing
            // one shows the description followed by FEHLT.
            var statusText = exists ? $"{description} ({rowCount} Einträge)" : $"{description} — FEHLT";
            var statusBlock = new TextBlock
            {
                Text = statusText,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = exists
                    ? new SolidColorBrush(Color.FromRgb(76, 175, 80))
                    : new SolidColorBrush(Color.FromRgb(220, 53, 69))
            };
            Grid.SetColumn(statusBlock, 1);
            grid.Children.Add(statusBlock);

            var iconBlock = new TextBlock
            {
                Text = exists ? "✅" : "❌",
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(iconBlock, 2);
            grid.Children.Add(iconBlock);

            // The tooltip repeats name and description on separate lines and adds either the row
            // count or the note that the table is missing.
            grid.ToolTip = exists
                ? $"Tabelle: {tableName}\n{description}\nEinträge: {rowCount}"
                : $"Tabelle: {tableName}\n{description}\nTabelle fehlt in der Shop-Datenbank!";

            ShopDbCheckRows.Children.Add(grid);
        }

        /// <summary>
        /// Zeigt den Verbindungsstatus an
        /// </summary>
        public void ShowDbStatus(bool connected)
        {
            // Only the label changes here; the connection itself is not touched, so callers must
            // keep DbConnection and this display in step.
            if (connected)
            {
                DbStatusText.Text = "Verbunden";
                DbStatusText.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                DbStatusText.Text = "Nicht verbunden";
                DbStatusText.Foreground = new SolidColorBrush(Colors.Red);
            }

            // The main window refreshes its footer on every call, including the initial
            // disconnected call from the constructor.
            main.UpdateFooterStatus();
        }

        /// <summary>
        /// Aktiviert die Datenbankfunktionen
        /// </summary>
        public async Task EnableDbFunctionsAsync()
        {
            // Awaiting a trivial task with ConfigureAwait(false) lets the rest of the method run
            // on a thread pool thread, which is why the tab updates below go back through the
            // dispatcher.
            await Task.Run(() =>
            {
                // Direkt true zurückgeben
                return true;
            }).ConfigureAwait(false); // wichtig: nicht zurück auf SynchronizationContext

            // zurück auf UI-Thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Each tab enables its buttons; the content planner instead tries to load its
                // categories now that the database can be reached.
                main.productTextEinzelTab?.EnableButtons();
                main.categoryTextEinzelTab?.EnableButtons();
                main.productTextBatchTab?.EnableButtons();
                main.shopAnalyseTab.EnableButtons();
                main.wawiArticleCleanHtmlTab.EnableButtons();
                main.wawiCutTab.EnableButtons();
                main.wawiPicKatTab.EnableButtons();
                main.layoutDesignTab?.EnableButtons();
                main.contentPlanerTab?.TryLoadCategories();
                main.wawiAttributeExtractorTab.EnableButtons();
                main.wawiReadinessArticleTab?.EnableButtons();
            });
        }

        /// <summary>
        /// Speichert die eingegebene Verbindung in der config.json
        /// </summary>
        /// <param name="server">Servername</param>
        /// <param name="db">Mandanten DB-Name</param>
        /// <param name="user">Username f. DB</param>
        /// <param name="pass">Userpassword f. DB</param>
        private void SaveConfig(string server, string db, string user, string pass)
        {
            // The property names of this anonymous object become the JSON keys, and LoadConfig
            // reads them back under the same names.
            var cfg = new
            {
                server = server,
                database = db,
                username = user,
                password = pass
            };

            // Overwrites the whole file; the folder was created by the constructor.
            File.WriteAllText(configPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Läd die config.json
        /// </summary>
        private void LoadConfig()
        {
            // With no file the fields keep their designer values; when the file exists, all four
            // keys must be present, because they are read with GetProperty.
            if (File.Exists(configPath))
            {
                var json = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(configPath));
                // Textfelder
                ServerInput.Text = json.GetProperty("server").GetString();
                DatabaseInput.Text = json.GetProperty("database").GetString();
                UsernameInput.Text = json.GetProperty("username").GetString();
                PasswordInput.Password = json.GetProperty("password").GetString();
            }
        }
        #endregion
        /*************************/
        #region SettingsTab - Wasserzeichen - Methods

        /// <summary>
        /// Gibt die Shop-URL zurück (ohne trailing slash)
        /// </summary>
        public string GetShopUrl()
        {
            // Trims whitespace and every trailing slash, so a value with surrounding spaces and
            // two slashes at the end comes back without either; a null Text gives an empty string.
            return ShopUrlInput.Text?.Trim().TrimEnd('/') ?? "";
        }

        /// <summary>
        /// Lädt die Shop-URL aus der shop-url.json
        /// </summary>
        private void LoadShopUrlConfig()
        {
            try
            {
                // Only the shop_url key is read; a missing file, a missing key or content that
                // cannot be parsed leaves the field unchanged.
                if (File.Exists(shopUrlPath))
                {
                    var json = File.ReadAllText(shopUrlPath);
                    var config = JsonSerializer.Deserialize<JsonElement>(json);
                    if (config.TryGetProperty("shop_url", out var val))
                        ShopUrlInput.Text = val.GetString() ?? "";
                }
            }
            catch { }
        }

        /// <summary>
        /// Speichert die Shop-URL in shop-url.json
        /// </summary>
        private bool SaveShopUrlConfig()
        {
            try
            {
                // Creates the folder itself and saves the cleaned field value; any IO or
                // serialization error returns false, and the caller then shows its error message.
                Directory.CreateDirectory(Path.GetDirectoryName(shopUrlPath)!);
                var data = new { shop_url = GetShopUrl() };
                File.WriteAllText(shopUrlPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Handler für "Shop-URL speichern"
        /// </summary>
        private void SaveShopUrl_Click(object sender, RoutedEventArgs e)
        {
            // Validation and scheme prefixing work on the cleaned value from GetShopUrl.
            string url = GetShopUrl();
            if (string.IsNullOrWhiteSpace(url))
            {
                main?.ShowGlobalProgressWarning("Fehler", new[] { "Bitte eine Shop-URL eingeben." });
                return;
            }
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                url = "https://" + url;
                ShopUrlInput.Text = url;
            }
            if (!SaveShopUrlConfig())
            {
                main?.ShowGlobalProgressError("Fehler", new[] { "Die Shop-URL konnte nicht gespeichert werden." });
                return;
            }
            // The layout tab is asked to refresh its displayed URL only after the write succeeded.
            main?.layoutDesignTab?.UpdateShopUrlDisplay();
            main?.ShowToastSuccess("Shop-URL gespeichert: " + url);
        }

        /// <summary>
        /// Copies the current control values into the public watermark properties and writes them
        /// to watermark.json; the key names must match those LoadWatermarkConfig reads, with the
        /// transparency stored under alpha.
        /// </summary>
        private void SaveWatermarkSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var text = WatermarkTextInput.Text?.Trim() ?? "";
                // Only a null Text falls back to the default position; an empty string stays
                // empty.
                var position = WatermarkPositionInput.Text?.Trim() ?? "Rechts unten";
                bool aktiv = WatermarkActiveInput.IsChecked ?? true;
                // Numeric editor and slider values are truncated to int, e.g. 24.7 → 24.
                int fontSize = (int)WatermarkFontSizeInput.Value;
                int rot = (int)RedSlider.Value;
                int gruen = (int)GreenSlider.Value;
                int blau = (int)BlueSlider.Value;
                int transparenz = (int)AlphaSlider.Value;

                // In aktuellen Instanzvariablen speichern
                WasserzeichenText = text;
                WasserzeichenPosition = position;
                WasserzeichenAktiv = aktiv;
                WasserzeichenSchriftgroesse = fontSize;
                WasserzeichenRot = rot;
                WasserzeichenGruen = gruen;
                WasserzeichenBlau = blau;
                WasserzeichenTransparenz = transparenz;

                // In JSON-Datei speichern
                var watermarkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "watermark.json");
                // The path is built locally, not taken from a field; LoadWatermarkConfig builds
                // the same path.
                var config = new
                {
                    text = text,
                    position = position,
                    aktiv = aktiv,
                    fontSize = fontSize,
                    rot = rot,
                    gruen = gruen,
                    blau = blau,
                    alpha = transparenz
                };

                // The properties were updated before this write, so they hold the new values even
                // when the write fails and the error dialog appears.
                File.WriteAllText(watermarkPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
                main?.ShowToastSuccess("Wasserzeichen-Einstellungen gespeichert.");

            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Speichern", new[] { ex.Message });
                Logging.Logger.WriteLog("Fehler beim Speichern der Wasserzeichen-Einstellungen: " + ex.Message, 1, "", ex, "Methode: SaveWatermarkSettings_Click", "Klasse: SettingsTab");
            }
        }

        /// <summary>
        /// Lädt die Wasserzeichen-Einstellungen aus der JSON-Datei
        /// </summary>
        private void LoadWatermarkConfig()
        {
            try
            {
                var watermarkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "watermark.json");

                // Every key is optional; only the keys present update their control, and the
                // others keep their designer values.
                if (File.Exists(watermarkPath))
                {
                    var jsonContent = File.ReadAllText(watermarkPath);
                    var watermarkConfig = JsonSerializer.Deserialize<JsonElement>(jsonContent);

                    // Textfelder
                    if (watermarkConfig.TryGetProperty("text", out var textProp))
                        WatermarkTextInput.Text = textProp.GetString();

                    // Position
                    if (watermarkConfig.TryGetProperty("position", out var posProp))
                        WatermarkPositionInput.Text = posProp.GetString();

                    // Aktiv-Status
                    if (watermarkConfig.TryGetProperty("aktiv", out var aktivProp))
                        WatermarkActiveInput.IsChecked = aktivProp.GetBoolean();

                    // Schriftgröße
                    if (watermarkConfig.TryGetProperty("fontSize", out var fontSizeProp))
                        WatermarkFontSizeInput.Value = fontSizeProp.GetInt32();

                    // RGB-Farben
                    if (watermarkConfig.TryGetProperty("rot", out var rotProp))
                        RedSlider.Value = rotProp.GetInt32();

                    if (watermarkConfig.TryGetProperty("gruen", out var gruenProp))
                        GreenSlider.Value = gruenProp.GetInt32();

                    if (watermarkConfig.TryGetProperty("blau", out var blauProp))
                        BlueSlider.Value = blauProp.GetInt32();

                    // Transparenz
                    if (watermarkConfig.TryGetProperty("alpha", out var alphaProp))
                        AlphaSlider.Value = alphaProp.GetInt32();

                    // Instanzvariablen synchronisieren
                    WasserzeichenText = WatermarkTextInput.Text ?? "WawiCutWrite";
                    // The properties are read back from the controls, not from the JSON, so a key
                    // missing from the file yields the control's current value.
                    WasserzeichenPosition = WatermarkPositionInput.Text ?? "Rechts unten";
                    WasserzeichenAktiv = WatermarkActiveInput.IsChecked ?? true;
                    WasserzeichenSchriftgroesse = (int)WatermarkFontSizeInput.Value;
                    WasserzeichenRot = (int)RedSlider.Value;
                    WasserzeichenGruen = (int)GreenSlider.Value;
                    WasserzeichenBlau = (int)BlueSlider.Value;
                    WasserzeichenTransparenz = (int)AlphaSlider.Value;
                }
                else
                {
                    // Standard-Werte setzen
                    WatermarkPositionInput.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.WriteLog("Fehler beim Laden der Wasserzeichen-Einstellungen: " + ex.Message, 1, "", ex, "Methode: LoadWatermarkConfig", "Klasse: SettingsTab");
                // After a read or parse error the position selection is reset; any values applied
                // to controls before the error stay in place.
                WatermarkPositionInput.SelectedIndex = 0;
            }

            // The preview is refreshed in every case, once the controls hold their final values.
            UpdateWatermarkPreview();
        }

        /// <summary>
        /// Copies text, font size and ARGB color from the controls into the preview text block;
        /// called from the control change handlers and after loading.
        /// </summary>
        private void UpdateWatermarkPreview()
        {
            try
            {
                // Returns early when the preview element is null.
                if (WatermarkPreview == null) return;

                WatermarkPreview.Text = WatermarkTextInput?.Text ?? "WawiCutWrite";
                // A null editor or value falls back to font size 24.
                WatermarkPreview.FontSize = (double)(WatermarkFontSizeInput?.Value ?? 24);

                if (RedSlider != null && GreenSlider != null && BlueSlider != null && AlphaSlider != null)
                {
                    // Slider values are cast to byte with alpha first, as FromArgb expects; the
                    // defaults alpha 180 with red, green and blue at 255 give a partly transparent
                    // color.
                    var color = Color.FromArgb(
                        (byte)AlphaSlider.Value,
                        (byte)RedSlider.Value,
                        (byte)GreenSlider.Value,
                        (byte)BlueSlider.Value
                    );
                    WatermarkPreview.Foreground = new SolidColorBrush(color);
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.WriteLog("Fehler bei Wasserzeichen-Vorschau: " + ex.Message, 1, "", ex, "Methode: UpdateWatermarkPreview", "Klasse: SettingsTab");
            }
        }

        /// <summary>
        /// Hooks every watermark control to UpdateWatermarkPreview so the preview follows edits
        /// live; nothing is saved until the save button is used.
        /// </summary>
        private void SetupWatermarkPreviewEvents()
        {
            // Events für Live-Vorschau hinzufügen
            WatermarkTextInput.EditValueChanged += (s, e) => UpdateWatermarkPreview();
            WatermarkFontSizeInput.EditValueChanged += (s, e) => UpdateWatermarkPreview();
            WatermarkActiveInput.EditValueChanged += (s, e) => UpdateWatermarkPreview();
            WatermarkFontSizeInput.EditValueChanged += (s, e) => UpdateWatermarkPreview();

            RedSlider.ValueChanged += (s, e) => UpdateWatermarkPreview();
            GreenSlider.ValueChanged += (s, e) => UpdateWatermarkPreview();
            BlueSlider.ValueChanged += (s, e) => UpdateWatermarkPreview();
            AlphaSlider.ValueChanged += (s, e) => UpdateWatermarkPreview();
        }
        #endregion
        #region SettingsTab - channelFilter

        /// <summary>
        /// Reads and writes the check box directly; a missing box or an undetermined state reads as
        /// false.
        /// </summary>
        public bool ShowAllChannels
        {
            get => ShowAllChannelsCheckBox?.IsChecked ?? false;
            set
            {
                if (ShowAllChannelsCheckBox != null)
                    ShowAllChannelsCheckBox.IsChecked = value;
            }
        }

        /// <summary>
        /// Reads as true when the box is missing or its state is null, matching the fallback in
        /// LoadShowAllChannelsSetting.
        /// </summary>
        public bool ShowOnlyActiveArticles
        {
            get => ShowOnlyActiveArticlesCheckBox?.IsChecked ?? true;
            set
            {
                if (ShowOnlyActiveArticlesCheckBox != null)
                    ShowOnlyActiveArticlesCheckBox.IsChecked = value;
            }
        }

        /// <summary>
        /// Only a real change saves display.json and raises DeveloperModeChanged, so assigning the
        /// same value twice has no side effects.
        /// </summary>
        public bool DeveloperMode
        {
            get => _developerMode;
            set
            {
                if (_developerMode != value)
                {
                    _developerMode = value;
                    SaveDisplaySettings();
                    DeveloperModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Setzt ShowAutoWorkflowInfo ohne Events (wird vom WorkflowTab beim Start verwendet)
        /// </summary>
        public void SetShowAutoWorkflowInfo(bool value)
        {
            // Also writes the other display settings again with their current values, since
            // SaveDisplaySettings always writes all four.
            ShowAutoWorkflowInfo = value;
            SaveDisplaySettings();
        }

        /// <summary>
        /// Raised by the DeveloperMode setter after the new value has been saved; it is not raised
        /// when the value is loaded at startup.
        /// </summary>
        public event EventHandler DeveloperModeChanged;

        /// <summary>
        /// Writes all four display values as one JSON object; the keys must match those read in
        /// LoadShowAllChannelsSetting, and failures are only logged.
        /// </summary>
        private void SaveDisplaySettings()
        {
            try
            {
                // This local path hides the configPath field, which points to config.json.
                var configPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WawiCut", "display.json");

                var config = new
                {
                    showAllChannels = ShowAllChannels,
                    showOnlyActiveArticles = ShowOnlyActiveArticles,
                    developerMode = DeveloperMode,
                    showAutoWorkflowInfo = ShowAutoWorkflowInfo
                };

                File.WriteAllText(configPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Logging.Logger.WriteLog("Fehler beim Speichern der Anzeige-Einstellungen: " + ex.Message, 1, "", ex, "Methode: SaveDisplaySettings", "Klasse: SettingsTab");
            }
        }

        /// <summary>
        /// Named target for the channel check box handlers; it only passes the call on.
        /// </summary>
        private void SaveShowAllChannelsSetting()
        {
            SaveDisplaySettings(); // Delegieren an gemeinsame Methode
        }

        /// <summary>
        /// Restores display.json into the check boxes, the developer-mode field and
        /// ShowAutoWorkflowInfo; keys missing from the file leave their current values in place.
        /// </summary>
        private void LoadShowAllChannelsSetting()
        {
            try
            {
                var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "display.json");

                if (File.Exists(configPath))
                {
                    var jsonContent = File.ReadAllText(configPath);
                    var config = JsonSerializer.Deserialize<JsonElement>(jsonContent);

                    if (config.TryGetProperty("showAllChannels", out var showAllChannelsProp))
                        ShowAllChannelsCheckBox.IsChecked = showAllChannelsProp.GetBoolean();

                    if (config.TryGetProperty("showOnlyActiveArticles", out var showOnlyActiveArticlesProp))
                        ShowOnlyActiveArticlesCheckBox.IsChecked = showOnlyActiveArticlesProp.GetBoolean();

                    // Assigned to the field, bypassing the DeveloperMode setter along with its
                    // save and its event.
                    if (config.TryGetProperty("developerMode", out var developerModeProp))
                        _developerMode = developerModeProp.GetBoolean();

                    if (config.TryGetProperty("showAutoWorkflowInfo", out var showAutoWorkflowInfoProp))
                        ShowAutoWorkflowInfo = showAutoWorkflowInfoProp.GetBoolean();
                }
            }
            catch (Exception ex)
            {
                // Standardwerte wenn Konfiguration fehlt
                ShowAllChannelsCheckBox.IsChecked = false;
                // A file that cannot be read or parsed resets the check boxes and developer mode
                // to the same defaults the property getters use; ShowAutoWorkflowInfo keeps its
                // value.
                ShowOnlyActiveArticlesCheckBox.IsChecked = true;
                _developerMode = false;

                Logging.Logger.WriteLog("Fehler beim Laden der Anzeige-Einstellungen: " + ex.Message, 1, "", ex, "Methode: LoadShowAllChannelsSetting", "Klasse: SettingsTab");
            }
        }

        #endregion

        #region SettingsTab - Debug start
        /// <summary>
        /// Toggle on: sets the flag on the main window and starts or resumes the two-hour
        /// countdown.
        /// </summary>
        private void SettingsUserControl_DebugModusOnOff_Checked(object sender, RoutedEventArgs e)
        {
            main.debugMode = true;
            StartDebugModus();
        }

        /// <summary>
        /// Toggle off: clears the main window's flag, turns error reporting off, stops the
        /// countdown and stores that the mode is off.
        /// </summary>
        private void SettingsUserControl_DebugModusOnOff_Unchecked(object sender, RoutedEventArgs e)
        {
            main.debugMode = false;
            StopDebugModus();
        }

        private void StartDebugModus()
        {
            // Turns on error reporting in the logger while debug mode lasts; StopDebugModus turns
            // it off again.
            Logging.Logger.SetReportError(true);
            // Stopping first makes a repeated start replace the countdown instead of running two
            // loops.
            StopCountdownTimer(); // Stoppe vorhandenen Timer
            _countdownCancellationTokenSource = new System.Threading.CancellationTokenSource();

            // The timestamp is written only when the mode was not already running, so a resume
            // after a restart keeps the original start time.
            if (!Properties.Settings.Default.DebugModusStarted)
            {
                Properties.Settings.Default.DebugModusStarted = true;
                Properties.Settings.Default.DebugModusStartTimeStamp= DateTime.Now;
                Properties.Settings.Default.Save();
            }

            DateTime startTime = Properties.Settings.Default.DebugModusStartTimeStamp;
            // MinValue stands for an unset timestamp; treating it as now gives a full two-hour
            // window.
            if (startTime == DateTime.MinValue) // Neuer Start, wenn keine Zeit gespeichert ist
            {
                startTime = DateTime.Now;
            }

            TimeSpan timeSinceStart = DateTime.Now - startTime;

            // Example: a start 45 minutes ago leaves 1:15:00, shown as "01:15:00". When two hours
            // or more have passed, "02:00:00" is shown briefly, the loop below ends at once and
            // the mode is switched off.
            if (timeSinceStart.TotalHours < 2)
            {
                TimeSpan remaining = TimeSpan.FromHours(2) - timeSinceStart;
                SettingsUserControl_DebugModusStillActiveTime.Content =
                    $"{remaining.Hours:D2}:{remaining.Minutes:D2}:{remaining.Seconds:D2}";
            }
            else
            {
                SettingsUserControl_DebugModusStillActiveTime.Content = "02:00:00";
            }

            // The task keeps its own token, since StopCountdownTimer disposes and clears the field.
            var countdownToken = _countdownCancellationTokenSource.Token;
            Task.Run(async () =>
            {
                // The end time is fixed from the start time captured above, so the remaining time
                // is computed from the clock on each pass instead of being counted down.
                DateTime endTime = startTime.AddHours(2);

                // Each pass writes the remaining time through the dispatcher and then waits one
                // second; cancelling the token ends the wait with an exception that breaks the
                // loop.
                while (DateTime.Now < endTime && !countdownToken.IsCancellationRequested)
                    {
                        TimeSpan remainingTimeSpan = endTime - DateTime.Now;
                        string timeString = $"{remainingTimeSpan.Hours:D2}:{remainingTimeSpan.Minutes:D2}:{remainingTimeSpan.Seconds:D2}";

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            SettingsUserControl_DebugModusStillActiveTime.Content = timeString;
                        });

                        try
                        {
                            await Task.Delay(1000, countdownToken);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                    // Timer abgelaufen - Debug-Modus automatisch deaktivieren
                    if (!countdownToken.IsCancellationRequested)
                    {
                        // Reached only when the end time passed without a cancellation; a manual
                        // stop cancels the token, which skips this block.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            SettingsUserControl_DebugModusStillActiveTime.Content = "00:00:00";
                            // Ends debug mode as switching the toggle off does (Unchecked → StopDebugModus).
                            SettingsUserControl_DebugModusOnOff.IsChecked = false;
                        });
                        main.debugMode = false;
                    }
                }, countdownToken);

        }

        /// <summary>
        /// Saves that the mode is off, so the constructor does not resume it on the next start.
        /// </summary>
        private void StopDebugModus()
        {
            Logging.Logger.SetReportError(false);
            StopCountdownTimer();
            Properties.Settings.Default.DebugModusStarted = false;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// With no running timer the null-conditional calls do nothing; the field is cleared so the
        /// next start creates a fresh source, and the remaining-time label is emptied.
        /// </summary>
        private void StopCountdownTimer()
        {
            _countdownCancellationTokenSource?.Cancel();
            _countdownCancellationTokenSource?.Dispose();
            _countdownCancellationTokenSource = null;
            SettingsUserControl_DebugModusStillActiveTime.Content = "";
        }

        

        /// <summary>
        /// Debug Test-Log: Schreibt einen Test-Logeintrag
        /// </summary>
        private void SettingsUserControl_DebugModusResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Machine, network-adapter and hardware identifiers from the logging helper are
            // combined into the MachineName field of a fixed test entry.
            string machineId = Logging.UniqueId.GetMachineGuid();
            string macAddress = Logging.UniqueId.GetMacAddress();
            string hardwareId = Logging.UniqueId.GetHardwareId();

            var machineInfo = $"Maschine: {machineId}, MAC-Adresse: {macAddress}, Hardware-ID: {hardwareId}";

            var testlog = new BelnoTo.WawiCutWrite.Model.LogEntry()
            {
                TimeStamp = DateTime.Now,
                Level = 1,
                ExceptionTyp = "Debug Test",
                ExceptionText = "Dies ist ein Testeintrag für den Debug Modus.",
                Exception2Typ = "Test",
                Exception2Text = "Dies ist ein zweiter Testeintrag.",
                StackTrace = Environment.StackTrace,
                Project = "BelnoTo.Cyvinix",
                Comment1 = "Test Debug Modus",
                Comment2 = "Dies ist ein Testeintrag für den Debug Modus.",
                Comment3 = $"Weitere Informationen zum Debug Modus.",
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                MachineName = machineInfo,
                Source = "SettingsUserControlViewModel",
                User = Environment.UserName
            };

            // Writes the prepared entry directly through the LogEntry overload of WriteLog.
            Logging.Logger.WriteLog(testlog);
        }
        #endregion

        #region SettingsTab - Eigenständige Promptanalyse (kein JTL-Write)

        /// <summary>
        /// Standalone run that samples articles, generates a long text, a title and a meta
        /// description for each through the AI service and scores each article with the
        /// ten-criteria analysis; nothing is written back to the database. The button is disabled
        /// and the guard flag set for the run, and the finally block restores both on every exit,
        /// including early returns.
        /// </summary>
        private async void PromptAnalyseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_promptAnalyseRunning)
            {
                main?.ShowGlobalProgressInfo("Info", new[] { "Prompt-Analyse laeuft bereits." });
                return;
            }

            // Needs an open shared connection, because both loaders read through DbConnection.
            if (!DbConnected)
            {
                main?.ShowGlobalProgressWarning("Fehler", new[] { "Bitte zuerst die JTL-Datenbank verbinden." });
                return;
            }

            _promptAnalyseRunning = true;
            PromptAnalyseButton.IsEnabled = false;
            PromptAnalyseButtonText.Text = "Analyse laeuft...";
            PromptAnalyseProgress.Visibility = Visibility.Visible;
            PromptAnalyseErgebnis.Visibility = Visibility.Collapsed;
            PromptAnalyseProgressBar.Value = 0;
            PromptAnalyseStepText.Text = "Lade Artikel aus der Datenbank...";
            PromptAnalyseDetailText.Text = "";

            var results = new List<PromptAnalyseResult>();

            try
            {
                // Schritt 1: Artikel aus JTL-DB laden (diverse Kategorien)
                var articles = await Task.Run(() => LoadDiverseArticles());
                // The loader returns an empty list instead of throwing on database errors, so a
                // failed query also ends here with the no-articles warning.
                if (articles == null || articles.Count == 0)
                {
                    main?.ShowGlobalProgressWarning("Fehler", new[] { "Keine Artikel in der Datenbank gefunden." });
                    return;
                }

                PromptAnalyseStepText.Text = $"{articles.Count} Artikel geladen. Starte Generierung + Analyse...";

                // Generierungsparameter aus prompt.json laden
                string promptPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "prompt.json");
                // Defaults used when prompt.json or one of its keys is missing.
                string wortanzahl = "600";
                string stil = "sachlich";
                string anrede = "Du-Form";
                string emojis = "Nein";
                string cta = "Kein Call-to-Action";
                string expertise = "";
                string textformat = "mit 4 Absaetzen + 4 H2 + FAQ + Tech";
                string shortDescLength = "80";

                if (System.IO.File.Exists(promptPath))
                {
                    var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(System.IO.File.ReadAllText(promptPath));
                    // For each setting the newer key wins, and the older alternative is read only
                    // when the newer one is absent; ToString accepts the word count as a number or
                    // as a string.
                    if (doc.TryGetProperty("textlaenge", out var wortE)) wortanzahl = wortE.ToString();
                    else if (doc.TryGetProperty("wortanzahl", out var wortAlt)) wortanzahl = wortAlt.ToString();
                    if (doc.TryGetProperty("schreibstil", out var stilE)) stil = stilE.GetString() ?? "sachlich";
                    else if (doc.TryGetProperty("stil", out var stilAlt)) stil = stilAlt.GetString() ?? "sachlich";
                    if (doc.TryGetProperty("anredeform", out var anredeE)) anrede = anredeE.GetString() ?? "Du-Form";
                    else if (doc.TryGetProperty("anrede", out var anredeAlt)) anrede = anredeAlt.GetString() ?? "Du-Form";
                    // The older emojis key may hold a JSON boolean, which becomes Ja or Nein, or a
                    // string.
                    if (doc.TryGetProperty("emoji", out var emojiE)) emojis = emojiE.GetString() ?? "Nein";
                    else if (doc.TryGetProperty("emojis", out var emojiAlt)) emojis = emojiAlt.ValueKind == System.Text.Json.JsonValueKind.True ? "Ja" : emojiAlt.ValueKind == System.Text.Json.JsonValueKind.False ? "Nein" : emojiAlt.GetString() ?? "Nein";
                    if (doc.TryGetProperty("cta", out var ctaE)) cta = ctaE.GetString() ?? "Kein Call-to-Action";
                    if (doc.TryGetProperty("expertise", out var expE)) expertise = expE.GetString() ?? "";
                    if (doc.TryGetProperty("textformat", out var tfE)) textformat = tfE.GetString() ?? textformat;
                    if (doc.TryGetProperty("shortDescLength", out var sdlE)) shortDescLength = sdlE.ToString();
                }

                // H2-, Absatz-, FAQ- und Tech-Vorgaben aus dem Textformat ableiten
                string h2Anzahl = "0";
                string absatzAnzahl = "0";
                bool faqAktiv = false;
                bool techAktiv = false;
                // Derives the structure counts from free text. Example: the default "mit 4
                // Absaetzen + 4 H2 + FAQ + Tech" gives absatzAnzahl 4, h2Anzahl 4 and FAQ and Tech
                // switched on; "mit Überschriften" without numbers gives 4 paragraphs, and because
                // headings are requested, h2Anzahl copies that 4.
                if (!string.IsNullOrEmpty(textformat))
                {
                    // "ohne Überschrift" takes precedence, so a text that also contains the word
                    // Überschrift does not turn headings on; the bare "berschrift" pattern matches
                    // both spellings.
                    bool ohneH2 = textformat.Contains("ohne Überschrift") || textformat.Contains("ohne Ueberschrift");
                    bool mitH2 = !ohneH2 && (textformat.Contains("H2") || textformat.Contains("Überschrift") || textformat.Contains("berschrift"));
                    bool mitAbs = !textformat.Contains("ohne Absätze") && !textformat.Contains("in einem Block");
                    // A number right before "Abs" wins; otherwise four paragraphs are assumed
                    // unless the text rules paragraphs out. Example: "in einem Block" leaves
                    // absatzAnzahl at 0.
                    var absMatch = System.Text.RegularExpressions.Regex.Match(textformat, @"(\d+)\s*Abs");
                    if (absMatch.Success) absatzAnzahl = absMatch.Groups[1].Value;
                    else if (mitAbs && !textformat.Contains("ohne Abs")) absatzAnzahl = "4";
                    var h2Match = System.Text.RegularExpressions.Regex.Match(textformat, @"(\d+)\s*(H2|Überschrift|berschrift)");
                    if (h2Match.Success) h2Anzahl = h2Match.Groups[1].Value;
                    else if (mitH2) h2Anzahl = absatzAnzahl;
                    faqAktiv = textformat.Contains("FAQ");
                    techAktiv = textformat.Contains("Tech");
                }

                // Link-Verhalten: keine Verlinkung in der Analyse
                string linkAnzahl = "0";
                // The analysis generates texts without links, so a link count of 0 and verlinkung
                // Nein are passed for every article.
                string linkModus = "automatisch";
                string verlinkungAktiv = "Nein";

                // Schritt 2: Fuer jeden Artikel generieren + analysieren
                for (int i = 0; i < articles.Count; i++)
                {
                    // Only the id, number, name and category name are used; the category id that
                    // drove the sampling is discarded here.
                    var (kArtikel, artikelnummer, artikelname, _, kategorieName) = articles[i];
                    string kategorie = kategorieName;

                    PromptAnalyseStepText.Text = $"Artikel {i + 1}/{articles.Count}: {artikelname}";
                    PromptAnalyseDetailText.Text = "Lade Artikeldaten...";
                    // Progress reflects the articles finished before this one, e.g. the fourth of
                    // 10 articles starts at 30 percent; the bar reaches 100 only after the loop.
                    PromptAnalyseProgressBar.Value = (double)i / articles.Count * 100;

                    try
                    {
                        // Vollstaendige Artikeldaten aus DB laden
                        var articleData = await Task.Run(() => LoadArticleData(kArtikel));

                        // Platzhalter befuellen
                        string shortDesc = articleData.GetValueOrDefault("kurzbeschreibung", "");
                        string longDesc = articleData.GetValueOrDefault("beschreibung", "");
                        // Placeholder values for the prompt templates. LoadArticleData seeds
                        // hersteller with an empty string, so the pattern below is what turns an
                        // empty manufacturer into (unbekannt); empty descriptions become (keine
                        // vorhanden).
                        var placeholders = new Dictionary<string, string>
                        {
                            ["artikelname"] = artikelname ?? "",
                            ["hersteller"] = articleData.GetValueOrDefault("hersteller", "(unbekannt)") is var h && !string.IsNullOrEmpty(h) ? h : "(unbekannt)",
                            ["hauptkategorie"] = articleData.GetValueOrDefault("hauptkategorie", "(keine)"),
                            ["unterkategorie1"] = articleData.GetValueOrDefault("unterkategorie1", "(keine)"),
                            ["unterkategorie2"] = articleData.GetValueOrDefault("unterkategorie2", "(keine)"),
                            ["unterkategorie3"] = articleData.GetValueOrDefault("unterkategorie3", "(keine)"),
                            ["weitere_kategorien"] = articleData.GetValueOrDefault("weitere_kategorien", ""),
                            ["kurzbeschreibung"] = string.IsNullOrEmpty(shortDesc) ? "(keine vorhanden)" : shortDesc,
                            ["beschreibung"] = string.IsNullOrEmpty(longDesc) ? "(keine vorhanden)" : longDesc,
                            ["technische_daten"] = "", // Technische Daten nicht in Artikel-Query
                            ["link_kandidaten"] = "", // Keine Link-Kandidaten im Pre-hoc
                            ["wortanzahl"] = wortanzahl,
                            ["stil"] = stil,
                            ["anrede"] = anrede,
                            ["emojis"] = emojis,
                            ["cta"] = cta,
                            ["expertise"] = expertise,
                            ["spezielle_anforderungen"] = "",
                            ["textformat"] = textformat,
                            ["h2_anzahl"] = h2Anzahl,
                            ["absatz_anzahl"] = absatzAnzahl,
                            ["faq_anzahl"] = "5",
                            ["faq_aktiv"] = faqAktiv ? "Ja" : "Nein",
                            ["tech_aktiv"] = techAktiv ? "Ja" : "Nein",
                            ["link_anzahl"] = linkAnzahl,
                            ["link_modus"] = linkModus,
                            ["verlinkung_aktiv"] = verlinkungAktiv,
                            ["short_desc_length"] = shortDescLength,
                            ["redaktionsplan"] = "(kein Redaktionsplan - schreibe direkt basierend auf dem angegebenen Thema)",
                        };

                        PromptAnalyseDetailText.Text = "Generiere Langbeschreibung...";

                        // Langbeschreibung generieren mit product_long
                        var generateResult = await AiApiService.Generate(
                            "product_long", new Dictionary<string, string>(placeholders), null, System.Threading.CancellationToken.None);

                        // A failed or empty long text skips the article after a short pause that
                        // keeps the message readable; no title or meta is requested for it.
                        if (!generateResult.Success || string.IsNullOrWhiteSpace(generateResult.Content))
                        {
                            PromptAnalyseDetailText.Text = $"Generierung fehlgeschlagen fuer {artikelnummer}, ueberspringe...";
                            await Task.Delay(500);
                            continue;
                        }

                        string generatedHtml = generateResult.Content;

                        // Title + Meta Description nachgenerieren (separater API-Call pro Feld)
                        PromptAnalyseDetailText.Text = "Generiere Title Tag...";
                        // Each Generate call gets its own copy of the placeholders, so all three
                        // calls start from the same values whatever a call does with its
                        // dictionary. A failed title or meta becomes an empty string, and the
                        // article is still analysed.
                        var titleResult = await AiApiService.Generate("product_title", new Dictionary<string, string>(placeholders), null, System.Threading.CancellationToken.None);
                        string generatedTitle = titleResult.Success ? (titleResult.Content?.Trim() ?? "") : "";

                        PromptAnalyseDetailText.Text = "Generiere Meta Description...";
                        var metaResult = await AiApiService.Generate("product_meta", new Dictionary<string, string>(placeholders), null, System.Threading.CancellationToken.None);
                        string generatedMeta = metaResult.Success ? (metaResult.Content?.Trim() ?? "") : "";

                        PromptAnalyseDetailText.Text = "Fuehre 10-Kriterien-Analyse durch...";

                        // 10-Kriterien-Analyse
                        var analyseResult = await RunSingleAnalysis(
                            artikelname, generatedHtml, generatedTitle, generatedMeta,
                            articleData.GetValueOrDefault("kurzbeschreibung", ""));

                        // A null result, from a failed call or from JSON that could not be parsed,
                        // leaves the article out of the results without a message.
                        if (analyseResult != null)
                        {
                            var result = new PromptAnalyseResult
                            {
                                artikelnummer = artikelnummer,
                                artikelname = artikelname,
                                kategorie = kategorie,
                                generatedHtml = generatedHtml,
                                generatedTitle = generatedTitle,
                                generatedMeta = generatedMeta,
                                scores = analyseResult.Value.scores,
                                kommentare = analyseResult.Value.kommentare,
                            };
                            results.Add(result);
                        }
                    }
                    catch (Exception innerEx)
                    {
                        // An error for one article is logged and shown, and the loop then moves on
                        // to the next article.
                        Logging.Logger.WriteLog($"PromptAnalyse: Fehler bei Artikel {artikelnummer}: {innerEx.Message}", 1, "", innerEx, "Methode: PromptAnalyseButton_Click", "Klasse: SettingsTab");
                        PromptAnalyseDetailText.Text = $"Fehler bei {artikelnummer}: {innerEx.Message}";
                        await Task.Delay(500);
                    }
                }

                PromptAnalyseProgressBar.Value = 100;
                PromptAnalyseStepText.Text = $"Analyse abgeschlossen ({results.Count} Artikel ausgewertet)";

                // Results are shown only when at least one article was scored; otherwise the
                // result panel, hidden at the start, stays hidden.
                if (results.Count > 0)
                {
                    DisplayPromptAnalyseResults(results);
                }
                else
                {
                    PromptAnalyseDetailText.Text = "Keine Ergebnisse - alle Artikel fehlgeschlagen.";
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-article block, such as a failure while reading
                // prompt.json, end the whole run.
                Logging.Logger.WriteLog($"PromptAnalyse: Allgemeiner Fehler: {ex.Message}", 1, "", ex, "Methode: PromptAnalyseButton_Click", "Klasse: SettingsTab");
                main?.ShowGlobalProgressError("Fehler bei der Prompt-Analyse", new[] { ex.Message });
            }
            finally
            {
                // Runs on every exit path, including the early return when no articles are found;
                // the progress area stays visible afterwards.
                _promptAnalyseRunning = false;
                PromptAnalyseButton.IsEnabled = true;
                PromptAnalyseButtonText.Text = "Prompt-Analyse starten";
            }
        }

        /// <summary>
        /// Laedt diverse Artikel aus verschiedenen Kategorien der JTL-DB
        /// </summary>
        private List<(int kArtikel, string artikelnummer, string artikelname, int kKategorie, string kategorieName)> LoadDiverseArticles()
        {
            // Runs synchronously on the calling thread, here a thread pool thread through
            // Task.Run, and uses the shared connection.
            var result = new List<(int, string, string, int, string)>();
            try
            {
                var conn = DbConnection;
                // Without a connection an empty list is returned, and the caller reports that as
                // no articles.
                if (conn == null) return result;

                // Zufaellige Artikel mit Kategorie laden
                string sql = @"SELECT TOP 30 a.kArtikel, a.cArtNr,
                    COALESCE(ab.cName, a.cArtNr) AS Name,
                    ka.kKategorie,
                    COALESCE(ks.cName, CAST(ka.kKategorie AS NVARCHAR)) AS KategorieName
                FROM tArtikel a
                INNER JOIN tKategorieArtikel ka ON ka.kArtikel = a.kArtikel
                LEFT JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel
                    AND ab.kSprache = 1 AND ab.kPlattform = 1 AND ab.kShop = 0
                LEFT JOIN tKategorieSprache ks ON ks.kKategorie = ka.kKategorie
                    AND ks.kSprache = 1 AND ks.kPlattform = 1 AND ks.kShop = 0
                WHERE a.kVaterArtikel = 0
                ORDER BY NEWID()";

                // The query draws 30 random articles whose kVaterArtikel is 0, joined to their
                // categories, and falls back to the article number or the category id when no name
                // row exists. An article that belongs to several categories can appear once for
                // each of them.
                using var cmd = new SqlCommand(sql, conn);
                cmd.CommandTimeout = 30;
                using var reader = cmd.ExecuteReader();
                var allArticles = new List<(int, string, string, int, string)>();
                while (reader.Read())
                {
                    allArticles.Add((
                        reader.GetInt32(0),           // kArtikel
                        reader.IsDBNull(1) ? "" : reader.GetString(1), // cArtNr
                        reader.IsDBNull(2) ? "" : reader.GetString(2), // cName
                        reader.GetInt32(3),           // kKategorie
                        reader.IsDBNull(4) ? "" : reader.GetString(4) // KategorieName
                    ));
                }

                // Diverse Kategorien: gruppiert nach kKategorie, max 2 pro Gruppe
                var grouped = allArticles.GroupBy(x => x.Item4);
                // The groups keep the order in which each category first appears among the random
                // rows; taking at most two per category and stopping at ten spreads the sample.
                // Example: categories with 3, 1 and 4 rows, in that order, contribute 2, 1 and 2
                // articles before later groups fill the list up to ten.
                foreach (var group in grouped)
                {
                    var items = group.Take(2).ToList();
                    foreach (var item in items)
                    {
                        result.Add(item);
                        if (result.Count >= 10) return result; // Max 10 Artikel
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and whatever was collected so far is returned.
                Logging.Logger.WriteLog("LoadDiverseArticles: " + ex.Message, 1, "", ex, "Methode: LoadDiverseArticles", "Klasse: SettingsTab");
            }
            return result;
        }

        /// <summary>
        /// Laedt vollstaendige Artikeldaten fuer Generierung und Analyse
        /// </summary>
        private Dictionary<string, string> LoadArticleData(int kArtikel)
        {
            // Every key is seeded with an empty string, so callers find all keys even when a query
            // fails or returns no row.
            var data = new Dictionary<string, string>
            {
                ["hauptkategorie"] = "",
                ["unterkategorie1"] = "",
                ["unterkategorie2"] = "",
                ["unterkategorie3"] = "",
                ["weitere_kategorien"] = "",
                ["hersteller"] = "",
                ["kurzbeschreibung"] = "",
                ["beschreibung"] = "",
                ["title_tag"] = "",
                ["meta_description"] = "",
            };

            try
            {
                var conn = DbConnection;
                if (conn == null) return data;

                // Beschreibung
                using (var cmdBesch = new SqlCommand(@"SELECT cName, cKurzBeschreibung, cBeschreibung, cTitleTag, cMetaDescription
                    FROM tArtikelBeschreibung
                    WHERE kArtikel = @kArtikel AND kSprache = 1 AND kPlattform = 1 AND kShop = 0", conn))
                {
                    // Reads the description row for language 1, platform 1 and shop 0 only.
                    cmdBesch.Parameters.AddWithValue("@kArtikel", kArtikel);
                    using (var readerBesch = cmdBesch.ExecuteReader())
                    {
                        if (readerBesch.Read())
                        {
                            data["kurzbeschreibung"] = readerBesch.IsDBNull(1) ? "" : readerBesch.GetString(1);
                            data["beschreibung"] = readerBesch.IsDBNull(2) ? "" : readerBesch.GetString(2);
                            data["title_tag"] = readerBesch.IsDBNull(3) ? "" : readerBesch.GetString(3);
                            data["meta_description"] = readerBesch.IsDBNull(4) ? "" : readerBesch.GetString(4);
                        }
                    }
                }

                // Hersteller
                using (var cmdHersteller = new SqlCommand(@"SELECT h.cName FROM tArtikel a
                    JOIN tHersteller h ON h.kHersteller = a.kHersteller
                    WHERE a.kArtikel = @kArtikel", conn))
                {
                    cmdHersteller.Parameters.AddWithValue("@kArtikel", kArtikel);
                    // ExecuteScalar returns null when no manufacturer row joins, and that becomes
                    // an empty string.
                    data["hersteller"] = cmdHersteller.ExecuteScalar()?.ToString() ?? "";
                }

                // Kategorien
                var kategorieIds = new List<int>();
                using (var cmdKat = new SqlCommand("SELECT kKategorie FROM tKategorieArtikel WHERE kArtikel = @kArtikel", conn))
                {
                    cmdKat.Parameters.AddWithValue("@kArtikel", kArtikel);
                    using (var readerKat = cmdKat.ExecuteReader())
                    {
                        while (readerKat.Read())
                            kategorieIds.Add(readerKat.GetInt32(0));
                    }
                }

                // Builds a path for each category the article belongs to and keeps the longest;
                // its first four usable names fill the main category and up to three
                // subcategories. Example: the path [Garten, Pflanzen, Samen] gives hauptkategorie
                // Garten, unterkategorie1 Pflanzen and unterkategorie2 Samen.
                if (kategorieIds.Count > 0)
                {
                    // Kategoriepfade aufbauen
                    var pfade = new List<List<string>>();
                    foreach (var katId in kategorieIds)
                    {
                        var pfad = BuildKategoriePfadAnalyse(conn, katId, 1, 1);
                        if (pfad.Count > 0) pfade.Add(pfad);
                    }

                    if (pfade.Count > 0)
                    {
                        var laengste = pfade.OrderByDescending(p => p.Count).First();
                        // Blank names and "(ohne Name)" placeholders are dropped before positions
                        // are assigned, so a level without a name moves the later levels up.
                        var namen = laengste.Where(name => !string.IsNullOrWhiteSpace(name) && name != "(ohne Name)").ToList();

                        if (namen.Count >= 1) data["hauptkategorie"] = namen[0];
                        if (namen.Count >= 2) data["unterkategorie1"] = namen[1];
                        if (namen.Count >= 3) data["unterkategorie2"] = namen[2];
                        if (namen.Count >= 4) data["unterkategorie3"] = namen[3];
                    }
                }
            }
            catch (Exception ex)
            {
                // Query errors are logged; keys already filled keep their values, and the rest
                // keep their empty seeds.
                Logging.Logger.WriteLog("LoadArticleData: " + ex.Message, 1, "", ex, "Methode: LoadArticleData", "Klasse: SettingsTab");
            }
            return data;
        }

        /// <summary>
        /// Baut den Kategoriepfad fuer eine Kategorie auf (fuer Analyse-Methode)
        /// </summary>
        private List<string> BuildKategoriePfadAnalyse(SqlConnection conn, int kKategorie, int kSprache, int kPlattform)
        {
            // Walks from the given category up through kOberKategorie, inserting each name at the
            // front, for at most 10 levels or until a parent of 0. A name is taken from the
            // requested platform first, then from the platform 1 shop 0 row, and otherwise becomes
            // "(ohne Name)".
            var pfad = new List<string>();
            var aktuelleKat = kKategorie;
            int schritt = 0;
            bool stammkategorieGefunden = false;

            while (aktuelleKat > 0 && schritt < 10)
            {
                schritt++;
                string sql = @"SELECT k.kOberKategorie,
                    COALESCE(ks_plat.cName, ks_wawi.cName, '(ohne Name)') AS cName
                    FROM tKategorie k
                    LEFT JOIN tKategorieSprache ks_plat ON ks_plat.kKategorie = k.kKategorie
                        AND ks_plat.kSprache = @kSprache AND ks_plat.kPlattform = @kPlattform
                    LEFT JOIN tKategorieSprache ks_wawi ON ks_wawi.kKategorie = k.kKategorie
                        AND ks_wawi.kSprache = @kSprache AND ks_wawi.kPlattform = 1 AND ks_wawi.kShop = 0
                    WHERE k.kKategorie = @kKategorie";

                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@kKategorie", aktuelleKat);
                cmd.Parameters.AddWithValue("@kSprache", kSprache);
                cmd.Parameters.AddWithValue("@kPlattform", kPlattform);
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    pfad.Insert(0, reader.IsDBNull(1) ? "(ohne Name)" : reader.GetString(1));
                    int kOber = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    // A parent of 0 marks the top of the chain.
                    if (kOber == 0) { stammkategorieGefunden = true; break; }
                    aktuelleKat = kOber;
                }
                else break;
            }

            // When the top was reached and at least two names exist, the topmost name is removed.
            // Example: Root → Garten → Pflanzen, collected as [Root, Garten, Pflanzen], becomes
            // [Garten, Pflanzen]; a chain cut off after 10 steps or at a missing row keeps its
            // first entry.
            if (stammkategorieGefunden && pfad.Count >= 2)
                pfad.RemoveAt(0);

            return pfad;
        }

        /// <summary>
        /// Fuehrt die 10-Kriterien-Analyse fuer einen einzelnen Artikel durch
        /// </summary>
        private async Task<(Dictionary<string, int> scores, Dictionary<string, string> kommentare)?> RunSingleAnalysis(
            string artikelname, string generatedHtml, string titleTag, string metaDescription, string kurzbeschreibung)
        {
            try
            {
                // Uses the quality_10criteria template from PromptBuilder, filled with the name,
                // title, meta, the short description as plain text and the generated HTML; an
                // empty result selects the inline prompt below.
                var builder = PromptBuilder.Instance;

                // Analyse-User-Prompt aus PromptBuilder (Datei oder Fallback)
                var analyseVariables = new Dictionary<string, string>
                {
                    ["db_name"] = artikelname,
                    ["db_title"] = titleTag,
                    ["db_meta"] = metaDescription,
                    ["db_short"] = StripHtml(kurzbeschreibung),
                    ["db_long"] = generatedHtml,
                };
                string analyseUserPrompt = builder.BuildCall2UserPrompt("quality_10criteria", analyseVariables);

                // Fallback: inline-Prompt falls Datei nicht gefunden
                if (string.IsNullOrEmpty(analyseUserPrompt))
                {
                    // Interpolated fallback prompt: the doubled braces produce literal braces for
                    // the JSON example, while the single-brace expressions insert the article
                    // values at the end.
                    analyseUserPrompt = $"Du bist ein unabhaengiger Qualitaetspruefer fuer E-Commerce-Produkttexte. Du bewertest streng, ehrlich und ohne Wohlwollen. Dein Urteil muss so ausfallen, wie es ein erfahrener Chefredakteur faellen wuerde, der entscheidet: Geht der Text so live oder nicht?\r\n\r\nDu bewertest nach ZWEI getrennten Scores mit insgesamt 10 Kriterien.\r\n\r\n=== SYSTEM-SCORE (fachlich, strukturell, SEO/GEO, E-E-A-T) ===\r\n\r\nA. EXPERIENCE (0-10)\r\nWird praktische Relevanz sichtbar, ohne erfundene Erfahrung zu behaupten?\r\nPruefen: Werden Merkmale in reale Nutzung uebersetzt? Wird erklaert, wann ein Merkmal praktisch relevant wird? Gibt es konkrete Anwendungs- oder Einsatzkontexte? Gibt es echte Auswahlhilfe statt blosser Datenwiedergabe?\r\nAbwertung bei: Nur Daten runtererzaehlt, kuenstlich behauptete Praxiserfahrung, allgemein klingende in-der-Praxis-Saetze ohne Grundlage, kein Bezug zum realen Einsatz.\r\n10/10 = praktische Relevanz klar, differenzierend, ohne Halluzination. 5/10 = ein paar Anwendungshinweise, ueberwiegend Katalogstil. 0-3/10 = blosse Datenwiedergabe oder erfundene Erfahrung.\r\n\r\nB. EXPERTISE (0-10)\r\nWirkt der Text fachlich belastbar und versteht die Produktklasse?\r\nPruefen: Technische oder sachliche Merkmale werden korrekt eingeordnet, Unterschiede innerhalb der Produktklasse werden verstanden, Auswahlachsen werden erkannt, keine Pseudo-Fachwoerter nur fuers Hochglanzgefuehl.\r\nAbwertung bei: Fachsprache ohne Substanz, unpraezise Vergleiche, falsche oder zu freie Ableitungen, technisch klingende aber leere Aussagen.\r\n10/10 = klare Fachlichkeit, trennscharf, praezise, ohne Fuelltechniksprech.\r\n\r\nC. AUTHORITATIVENESS (0-10)\r\nHat der Text Gewicht und Orientierungskraft?\r\nPruefen: Klare Einordnung, klare Auswahlhilfe, souveraene Struktur, kein Herumlavieren, keine weichgespuelte Haendlerprosa.\r\nAbwertung bei: Klingt wie ein austauschbarer Shoptext, keine klare Position, keine Priorisierung wichtiger Merkmale.\r\n10/10 = wirkt wie ein belastbarer Fachtext mit echter Orientierung.\r\n\r\nD. TRUST (0-10)\r\nIst der Text glaubwuerdig, sauber und nicht halluziniert?\r\nPruefen: Keine erfundenen Eigenschaften, keine unbelegten Material-/Qualitaets-/Sicherheits-/Praxisaussagen, saubere Trennung zwischen Fakt und Einordnung, Konsistenz zwischen Fliesstext FAQ und Tech-Block, keine falschen Implikationen.\r\nAbwertung bei: robust/hochwertig/professionell ohne Beleg, Schutzart Material Qualitaet oder Praxiserfolg suggeriert, Widersprueche im Text, Zubehoer wird mit Produkteigenschaft vermischt.\r\n10/10 = komplett sauber, diszipliniert, belastbar.\r\n\r\nE. SEO (0-10)\r\nIst der Text suchlogisch stark?\r\nPruefen: Klare Hauptentitaet, gute H2-Struktur, semantische Breite ohne Keyword-Stuffing, Suchintention getroffen, gute FAQ, gute interne Verlinkung, Meta-Struktur mitgedacht, kein SEO-Meta-Geschwaetz im Fliesstext.\r\nAbwertung bei: Generische Ueberschriften, Suchintention nicht sauber getroffen, Keywords mechanisch, FAQ schwach oder redundant.\r\n10/10 = klare Suchlogik, starkes semantisches Geruest, hohe Auffindbarkeit.\r\n\r\nF. GEO/AI-TAUGLICHKEIT (0-10)\r\nIst der Text fuer AI-Systeme gut extrahierbar und zitierbar?\r\nPruefen: Direkte Kernaussagen, gute Entitaetserkennung, starke FAQ-Erstsaetze, harter Datenblock, klare Negativabgrenzung, Alternativen mit konkreten Unterschieden, einzelne Saetze lassen sich gut extrahieren.\r\nAbwertung bei: Zu viel Fliesstext ohne extrahierbare Kernaussagen, Datenblock weich formuliert, FAQ zu indirekt, kein klarer Vergleichswert.\r\n10/10 = sehr gut extrahierbar, zitierfaehig, maschinenlesbar stark.\r\n\r\nG. ORIGINALITAET / NICHT-COMMODITY (0-10)\r\nIst der Text mehr als sauber formulierte Standardware?\r\nPruefen: Echte Auswahlhilfe, spuerbare Differenzierung, nicht nur Herstellerdaten in schoen, nicht austauschbar mit 100 aehnlichen Texten, Merkmale werden intelligent priorisiert.\r\nAbwertung bei: Bloss gut formulierte Standardbeschreibung, allgemeine Formulierungen ohne Trennschaerfe, Linkeinbau ohne echte Auswahlhilfe.\r\n10/10 = klar ueber Commodity-Niveau, differenzierend und substanziell.\r\n\r\n=== PUBLISH-SCORE (sprachlich, redaktionell, live-tauglich) ===\r\n\r\nH. SPRACHLICHE NATUERLICHKEIT (0-10)\r\nKlingt der Text wirklich natuerlich oder nach Maschinenlogik?\r\nPruefen: Idiomatische Sprache, keine steifen Konstruktionen, keine auffaelligen Wiederholungen, keine nominalen Ketten, keine Formulierungen die formal korrekt aber unnatuerlich sind.\r\nRed Flags: diese Ausfuehrung in Schleife, Grundausrichtung dieses Modells, ueber die Schnittstelle USB festgelegt, damit ist eingeordnet, schwerfaellige Verknuepfungen.\r\n10/10 = natuerlich, souveraen, direkt, ohne KI-Holpern.\r\n\r\nI. LESEFLUSS (0-10)\r\nLiest sich der Text fluessig und ohne Reibungsverluste?\r\nPruefen: Sinnvolle Satzlaengen, gute Uebergaenge, keine unnuetzen Satzdopplungen, kein Absatz der nur nochmal anders dasselbe sagt.\r\nAbwertung bei: Sperrige Uebergaenge, zu viele gleich gebaute Saetze, gedankliche Spruenge, unnoetige Wiederholungen.\r\n\r\nJ. REDAKTIONSREIFE / VEROEFFENTLICHUNGSREIFE (0-10)\r\nWuerde ein erfahrener Shopbetreiber den Text ohne Zoegern live stellen?\r\nDas ist die haerteste Frage. Wenn an mehreren Stellen gilt: das muesste ich noch glaetten, das klingt komisch, das wuerde ich so nicht freischalten – dann ist der Score automatisch nicht hoch genug.\r\n10/10 = ohne sprachliche Nacharbeit live schaltbar. 7/10 = guter Text aber noch sichtbar nachbearbeitungsbeduerftig. unter 6/10 = nicht publish-ready.\r\n\r\n=== HARTE RED FLAGS ===\r\nDiese Dinge druecken einen Text sofort runter, egal wie gut der Rest ist:\r\n- Unbelegte Qualitaetsaussagen\r\n- Weich-generische Verkaeuferprosa\r\n- Sprachlich steife Maschinenformulierungen\r\n- Alternativen ohne klaren Unterschied\r\n- FAQ ohne echten Suchnutzen\r\n- Weicher Tech-Block\r\n- Wiederholungen von diese Ausfuehrung, dieses Modell, damit\r\n- Saetze die auch in 100 anderen Artikeln stehen koennten\r\n\r\n=== BEWERTUNGSREGELN ===\r\n1. Bewerte JEDEN der 10 Punkte (A-J) einzeln mit Score 0-10\r\n2. Nenne bei Score unter 9 die EXAKTEN Textstellen die den Abzug verursachen - zitiere den Satz\r\n3. Sei STRENG. Nicht wohlwollend. Bewerte wie ein Chefredakteur der ueber Live-Schaltung entscheidet.\r\n4. Wenn du unsicher bist ob ein Satz problematisch ist: er ist es.\r\n\r\n=== AUSGABEFORMAT ===\r\nAntworte AUSSCHLIESSLICH mit validem JSON. Kein Markdown, keine Erklaerungen.\r\n\r\nDATENTYPEN:\r\n- \"zitat\": String oder null (relevantes Textzitat oder problematische Stelle)\r\n- \"kommentar\": String, maximal 2 Saetze auf Deutsch, KONKRET mit Textbezug\r\n- \"score\": Ganzzahl 0 bis 10\r\n\r\n{{\r\n  \"kriterien\": {{\r\n    \"experience\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 7 }},\r\n    \"expertise\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 8 }},\r\n    \"authority\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 6 }},\r\n    \"trust\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 8 }},\r\n    \"seo\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 7 }},\r\n    \"geo_ai\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 7 }},\r\n    \"originalitaet\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 5 }},\r\n    \"natuerlichkeit\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 6 }},\r\n    \"lesefluss\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 7 }},\r\n    \"redaktionsreife\": {{ \"zitat\": \"...\", \"kommentar\": \"...\", \"score\": 7 }}\r\n  }}\r\n}}\r\n\r\n<EINGABEDATEN>\r\nProduktname: {artikelname}\r\nTitle Tag: {titleTag}\r\nMeta Description: {metaDescription}\r\nKurzbeschreibung: {StripHtml(kurzbeschreibung)}\r\nLangbeschreibung (HTML):\r\n{generatedHtml}\r\n</EINGABEDATEN>";
                }

                // API-Call: Haiku fuer Analyse
                var analyseResult = await AiApiService.CallStandard(
                    "Du bist ein unabhaengiger Qualitaetspruefer fuer E-Commerce-Produkttexte. Antworte ausschliesslich mit validem JSON.",
                    analyseUserPrompt,
                    "claude-haiku",
                    "medium",
                    3,
                    System.Threading.CancellationToken.None);

                // An unsuccessful or empty answer returns null, which the caller treats as a
                // skipped article.
                if (!analyseResult.Success || string.IsNullOrWhiteSpace(analyseResult.Content))
                {
                    return null;
                }

                // JSON parsen
                string jsonText = StripCodeFences(analyseResult.Content);
                // Code fences are stripped first, and property names match regardless of letter
                // case. A score given as a non-integer number such as 7.5 cannot be read into
                // int?, and the exception path then returns null.
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var wrapper = System.Text.Json.JsonSerializer.Deserialize<AnalyseResultWrapper>(jsonText, options);

                if (wrapper?.kriterien == null) return null;

                var scores = new Dictionary<string, int>();
                var kommentare = new Dictionary<string, string>();

                // A criterion missing from the answer is left out of both dictionaries; a
                // criterion that is present but has a null score counts as 0, and a null comment
                // becomes empty.
                void EmitScore(string key, AnalyseKriteriumScore criterion)
                {
                    if (criterion == null) return;
                    scores[key] = criterion.score ?? 0;
                    kommentare[key] = criterion.kommentar ?? "";
                }

                EmitScore("experience", wrapper.kriterien.experience);
                EmitScore("expertise", wrapper.kriterien.expertise);
                EmitScore("authority", wrapper.kriterien.authority);
                EmitScore("trust", wrapper.kriterien.trust);
                EmitScore("seo", wrapper.kriterien.seo);
                EmitScore("geo_ai", wrapper.kriterien.geo_ai);
                EmitScore("originalitaet", wrapper.kriterien.originalitaet);
                EmitScore("natuerlichkeit", wrapper.kriterien.natuerlichkeit);
                EmitScore("lesefluss", wrapper.kriterien.lesefluss);
                EmitScore("redaktionsreife", wrapper.kriterien.redaktionsreife);

                // Example: an answer with nine criteria returns nine entries in each dictionary;
                // the display averages each criterion only over the results that contain it.
                return (scores, kommentare);
            }
            catch (Exception ex)
            {
                Logging.Logger.WriteLog($"RunSingleAnalysis: {ex.Message}", 1, "", ex, "Methode: RunSingleAnalysis", "Klasse: SettingsTab");
                return null;
            }
        }

        /// <summary>
        /// Zeigt Prompt-Analyse-Ergebnisse im UI an
        /// </summary>
        private void DisplayPromptAnalyseResults(List<PromptAnalyseResult> results)
        {
            // The export JSON built at the end of this method is what the save button writes.
            PromptAnalyseErgebnis.Visibility = Visibility.Visible;

            // Score-Balken erstellen
            PromptAnalyseScorePanel.Children.Clear();

            // Durchschnittsscores berechnen
            var avgScores = new Dictionary<string, double>();
            var schwaechenCounts = new Dictionary<string, List<string>>();

            // For every labelled criterion this computes the average over the results that have
            // it, or 0 when none do, and collects all non-empty comments for it. Example: scores
            // 6, 8 and 7 give 7.0.
            foreach (var key in KriteriumLabels.Keys)
            {
                var values = results.Where(r => r.scores.ContainsKey(key)).Select(r => (double)r.scores[key]).ToList();
                if (values.Count > 0)
                    avgScores[key] = values.Average();
                else
                    avgScores[key] = 0;

                schwaechenCounts[key] = results
                    .Where(r => r.kommentare.ContainsKey(key) && !string.IsNullOrWhiteSpace(r.kommentare[key]))
                    .Select(r => r.kommentare[key])
                    .ToList();
            }

            // Gesamt-Felder
            var systemFelder = new[] { "experience", "expertise", "authority", "trust", "seo", "geo_ai", "originalitaet" };
            var publishFelder = new[] { "natuerlichkeit", "lesefluss", "redaktionsreife" };
            // The system score averages the first seven criteria and the publish score the last
            // three; since every label key got an average above, the filters keep all keys.
            double systemAvg = systemFelder.Where(k => avgScores.ContainsKey(k)).Select(k => avgScores[k]).DefaultIfEmpty(0).Average();
            double publishAvg = publishFelder.Where(k => avgScores.ContainsKey(k)).Select(k => avgScores[k]).DefaultIfEmpty(0).Average();
            // Weighted 60/40. Example: system 7.0 and publish 8.0 → 4.2 + 3.2 = 7.4, shown as "7.4
            // / 10".
            double gesamt = systemAvg * 0.6 + publishAvg * 0.4;

            PromptAnalyseGesamtScore.Text = $"{gesamt:F1} / 10";

            // Score-Balken
            foreach (var kv in KriteriumLabels)
            {
                double avg = avgScores.GetValueOrDefault(kv.Key, 0);
                // The tooltip shows up to three comments separated by "---".
                var bar = CreateAnalyseScoreBar(kv.Value, avg, string.Join("\n---\n", schwaechenCounts.GetValueOrDefault(kv.Key, new List<string>()).Take(3)));
                PromptAnalyseScorePanel.Children.Add(bar);
            }

            // Schwaechen zusammenstellen (nach Prio)
            var schwaechenText = new System.Text.StringBuilder();
            foreach (var kv in KriteriumLabels)
            {
                double avg = avgScores.GetValueOrDefault(kv.Key, 0);
                // Criteria that average below 8.0 are listed with their prompt block name and up
                // to two comments; a criterion at exactly 8.0 is not listed.
                if (avg < 8.0)
                {
                    string promptBlock = KriteriumToBlock.GetValueOrDefault(kv.Key, "");
                    schwaechenText.AppendLine($"[{kv.Value}] Durchschnitt: {avg:F1}/10 (Prompt-Block: {promptBlock})");
                    if (schwaechenCounts.ContainsKey(kv.Key))
                    {
                        foreach (var kommentar in schwaechenCounts[kv.Key].Take(2))
                            schwaechenText.AppendLine($"  - {kommentar}");
                    }
                    schwaechenText.AppendLine();
                }
            }
            // An empty builder means no criterion averaged below 8.0.
            if (schwaechenText.Length == 0)
                schwaechenText.AppendLine("Keine Schwaechen identifiziert (alle Kriterien >= 8.0)");

            PromptAnalyseSchwaechen.Text = schwaechenText.ToString();

            // JSON fuer den Export vorbereiten
            var analyseData = new
            {
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                anzahlAnalysiert = results.Count,
                gesamtScore = Math.Round(gesamt, 1),
                systemScore = Math.Round(systemAvg, 1),
                publishScore = Math.Round(publishAvg, 1),
                scores = avgScores.ToDictionary(k => k.Key, k => Math.Round(k.Value, 1)),
                artikelAnalysen = results.Select(r => new
                {
                    artikelnummer = r.artikelnummer,
                    artikelname = r.artikelname,
                    kategorie = r.kategorie,
                    scores = r.scores,
                    kommentare = r.kommentare,
                }).ToList(),
            };

            // Keeps the export JSON for the save button; each article entry carries its scores and
            // comments but not the generated texts.
            _lastPromptAnalyseJson = System.Text.Json.JsonSerializer.Serialize(analyseData, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        /// <summary>
        /// Erstellt einen Score-Balken fuer die Analyse-Anzeige
        /// </summary>
        private System.Windows.UIElement CreateAnalyseScoreBar(string label, double avgScore, string tooltip)
        {
            // Builds one row with a label, a track with a proportional fill, and the score text.
            var grid = new System.Windows.Controls.Grid();
            grid.Margin = new Thickness(0, 2, 0, 2);
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(50) });

            var labelBlock = new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontSize = 10,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(labelBlock, 0);
            grid.Children.Add(labelBlock);

            var barBorder = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224)),
                CornerRadius = new System.Windows.CornerRadius(3),
                Height = 8,
                Margin = new Thickness(4, 0, 4, 0)
            };

            // Five color bands by average: at least 9, at least 8, at least 7, at least 6, and
            // below 6; the score text uses the same color as the fill.
            var fillColor = avgScore >= 9 ? System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20)
                : avgScore >= 8 ? System.Windows.Media.Color.FromRgb(0x38, 0x8E, 0x3C)
                : avgScore >= 7 ? System.Windows.Media.Color.FromRgb(0x81, 0xC7, 0x84)
                : avgScore >= 6 ? System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00)
                : System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36);

            var barGrid = new System.Windows.Controls.Grid { Margin = new Thickness(4, 0, 4, 0) };
            barGrid.Children.Add(barBorder);

            var barFillContainer = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(fillColor),
                CornerRadius = new System.Windows.CornerRadius(3),
                Height = 8,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };

            // Breite dynamisch basierend auf Score
            barGrid.SizeChanged += (s, ev) =>
            {
                // The width is set whenever the track is resized, because ActualWidth is known
                // only after layout. Example: a 200 px track and an average of 7.5 → a 150 px
                // fill.
                barFillContainer.Width = barGrid.ActualWidth * avgScore / 10.0;
            };

            barGrid.Children.Add(barFillContainer);
            System.Windows.Controls.Grid.SetColumn(barGrid, 1);
            grid.Children.Add(barGrid);

            var scoreBlock = new System.Windows.Controls.TextBlock
            {
                Text = $"{avgScore:F1}/10",
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(fillColor),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(scoreBlock, 2);
            grid.Children.Add(scoreBlock);

            // Without comments no tooltip is set.
            if (!string.IsNullOrEmpty(tooltip))
            {
                grid.ToolTip = tooltip;
            }

            return grid;
        }

        /// <summary>
        /// Speichert das Prompt-Analyse-Ergebnis als JSON
        /// </summary>
        private void PromptAnalyseSaveJson_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_lastPromptAnalyseJson))
            {
                main?.ShowGlobalProgressInfo("Info", new[] { "Keine Analyse-Ergebnisse vorhanden." });
                return;
            }

            string filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WawiCut", "prompt_analyse_result.json");

            // Creates the folder if needed and overwrites any earlier result at the same fixed
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, _lastPromptAnalyseJson);

            main?.ShowGlobalProgressSuccess("Gespeichert", new[] { "Analyse-Ergebnis gespeichert.", filePath });
        }

        // Hilfsmethoden für Prompt-Analyse

        private static string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            // HTML-Tags entfernen
            string stripped = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");
            // HTML-Entities dekodieren
            stripped = System.Net.WebUtility.HtmlDecode(stripped);
            // Mehrfache Whitespaces normalisieren
            stripped = System.Text.RegularExpressions.Regex.Replace(stripped, @"\s+", " ");
            // Tags are replaced by spaces before entities are decoded, so encoded angle brackets
            // survive as text; whitespace is collapsed afterwards. Example: "<p>A&amp;B</p><br>C"
            // → "A&B C".
            return stripped.Trim();
        }

        private static string StripCodeFences(string response)
        {
            // Null or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(response)) return response;
            response = response.Trim();
            // Removes a leading "```json" (seven characters) or a bare "```", and a trailing
            // "```". Example: "```json\n{...}\n```" → "{...}".
            if (response.StartsWith("```json"))
                response = response.Substring(7);
            else if (response.StartsWith("```"))
                response = response.Substring(3);
            if (response.EndsWith("```"))
                response = response.Substring(0, response.Length - 3);
            return response.Trim();
        }

        /// <summary>
        /// Maps each criterion to the prompt block name shown in the weakness list; natuerlichkeit
        /// and lesefluss share one block.
        /// </summary>
        private static readonly Dictionary<string, string> KriteriumToBlock = new()
        {
            ["experience"] = "experience_precision",
            ["expertise"] = "product_class_logic",
            ["authority"] = "decision_support",
            ["trust"] = "anti_hallucination_style",
            ["seo"] = "seo_rules",
            ["geo_ai"] = "geo_ai_quality",
            ["originalitaet"] = "originality_rules",
            ["natuerlichkeit"] = "publish_rules",
            ["lesefluss"] = "publish_rules",
            ["redaktionsreife"] = "self_check",
        };

        /// <summary>
        /// Display labels; their keys decide which criteria are averaged, drawn as bars and checked
        /// for weaknesses.
        /// </summary>
        private static readonly Dictionary<string, string> KriteriumLabels = new()
        {
            ["experience"] = "Experience",
            ["expertise"] = "Expertise",
            ["authority"] = "Authority",
            ["trust"] = "Trust",
            ["seo"] = "SEO",
            ["geo_ai"] = "GEO/AI",
            ["originalitaet"] = "Originalitaet",
            ["natuerlichkeit"] = "Natuerlichkeit",
            ["lesefluss"] = "Lesefluss",
            ["redaktionsreife"] = "Redaktionsreife",
        };

        /// <summary>
        /// Datenklasse fuer ein einzelnes Analyse-Ergebnis
        /// </summary>
        private class PromptAnalyseResult
        {
            /// <summary>
            /// One scored article; the generated texts are kept here, but only the number, name,
            /// category, scores and comments go into the export.
            /// </summary>
            public string artikelnummer { get; set; } = "";
            public string artikelname { get; set; } = "";
            public string kategorie { get; set; } = "";
            public string generatedHtml { get; set; } = "";
            public string generatedTitle { get; set; } = "";
            public string generatedMeta { get; set; } = "";
            public Dictionary<string, int> scores { get; set; } = new();
            public Dictionary<string, string> kommentare { get; set; } = new();
        }

        /// <summary>
        /// Deserialization shape of the analysis answer: a root kriterien object whose property
        /// names match the criterion keys used by EmitScore.
        /// </summary>
        private class AnalyseResultWrapper
        {
            public AnalyseKriterien kriterien { get; set; }
        }

        private class AnalyseKriterien
        {
            public AnalyseKriteriumScore experience { get; set; }
            public AnalyseKriteriumScore expertise { get; set; }
            public AnalyseKriteriumScore authority { get; set; }
            public AnalyseKriteriumScore trust { get; set; }
            public AnalyseKriteriumScore seo { get; set; }
            public AnalyseKriteriumScore geo_ai { get; set; }
            public AnalyseKriteriumScore originalitaet { get; set; }
            public AnalyseKriteriumScore natuerlichkeit { get; set; }
            public AnalyseKriteriumScore lesefluss { get; set; }
            public AnalyseKriteriumScore redaktionsreife { get; set; }
        }

        /// <summary>
        /// score is nullable, so a missing or null score still deserializes, and EmitScore maps it
        /// to 0.
        /// </summary>
        private class AnalyseKriteriumScore
        {
            public string zitat { get; set; }
            public string kommentar { get; set; } = "";
            public int? score { get; set; }
        }

        #endregion
        #region SettingsTab - Prompt-Optimierung (Stufe 2)

        private void PromptOptimierenButton_Click(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region SettingsTab - Claude-Account & Modell-Auswahl

        /// <summary>Lädt die gespeicherten KI-Modell-Auswahl aus WcsSettings</summary>
        private void LoadModelSettings()
        {
            // Each pair of radio buttons is set from the stored model identifier; a value that
            // matches neither leaves both buttons of that pair unchecked.
            var ws = WcsSettings.Instance;
            ModelShortHaiku.IsChecked = ws.ModelProductShort == "claude-haiku";
            ModelShortSonnet.IsChecked = ws.ModelProductShort == "claude-sonnet";
            ModelLongHaiku.IsChecked = ws.ModelProductLong == "claude-haiku";
            ModelLongSonnet.IsChecked = ws.ModelProductLong == "claude-sonnet";
            ModelTitleHaiku.IsChecked = ws.ModelProductTitle == "claude-haiku";
            ModelTitleSonnet.IsChecked = ws.ModelProductTitle == "claude-sonnet";
            ModelMetaHaiku.IsChecked = ws.ModelProductMeta == "claude-haiku";
            ModelMetaSonnet.IsChecked = ws.ModelProductMeta == "claude-sonnet";
        }

        /// <summary>Speichert die KI-Modell-Auswahl in WcsSettings</summary>
        private void SaveModelSettings_Click(object sender, RoutedEventArgs e)
        {
            // Any pair whose ...Sonnet button is not checked stores "claude-haiku", including a
            // pair with nothing checked.
            var ws = WcsSettings.Instance;

            // Prüfe welcher RadioButton pro Prompt-Typ ausgewählt ist
            ws.ModelProductShort = ModelShortSonnet.IsChecked == true ? "claude-sonnet" : "claude-haiku";
            ws.ModelProductLong = ModelLongSonnet.IsChecked == true ? "claude-sonnet" : "claude-haiku";
            ws.ModelProductTitle = ModelTitleSonnet.IsChecked == true ? "claude-sonnet" : "claude-haiku";
            ws.ModelProductMeta = ModelMetaSonnet.IsChecked == true ? "claude-sonnet" : "claude-haiku";

            // Saves through the shared WcsSettings instance; the message tells the user that the
            // choice applies from the next generation on.
            ws.Save();

            main?.ShowGlobalProgressSuccess("Einstellungen", new[] {
                "Modell-Einstellungen gespeichert.",
                "Die neue Auswahl wird bei der nächsten Textgenerierung verwendet."
            });
        }
        #endregion
    }
}
