/*
 * Shows a modal WPF confirmation before text generation and reports whether the user confirmed it.
 * Show first checks a per-key flag map. The map is loaded once from a JSON file under the roaming
 * application data folder and cached in a static field. A true entry for the config's RememberKey
 * skips the dialog and returns true at once. Otherwise Show builds the whole window in code: a
 * headline, an optional intro, a two-column word breakdown with an optional total row, an optional
 * footer, an optional "do not show again" box and two buttons. After the modal window closes, a
 * ticked box on a confirmed dialog writes true for that key back to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    /// <summary>
    /// Generische WPF-Dialog-Komponente vor der Text-Generierung.
    /// Zeigt einen Hinweis inkl. Wort-Aufstellung nach Teil an und ist wiederverwendbar.
    /// Die Anzeige kann pro Schluessel ueber "Nicht mehr anzeigen" abgeschaltet werden.
    /// </summary>
    public static class PreGenerationDialog
    {
        // Speicherung "Nicht mehr anzeigen" pro Endpoint in JSON
        private static readonly string RememberPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "pregen-dialog-remember.json");

        /// <summary>
        /// Cached flag map keyed by RememberKey. It stays null until the first LoadRemember call.
        /// After that every read and write goes through this one instance, so SaveRemember
        /// serializes exactly what Show changed.
        /// </summary>
        private static Dictionary<string, bool>? _remember;

        /// <summary>
        /// Returns the cached map and reads the file only on the first call. A missing file,
        /// unreadable JSON or a JSON null all yield an empty map, so a damaged file only makes
        /// every dialog show again instead of sending an exception to Show.
        /// </summary>
        private static Dictionary<string, bool> LoadRemember()
        {
            if (_remember != null) return _remember;
            try
            {
                if (File.Exists(RememberPath))
                    _remember = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(RememberPath)) ?? new();
                else
                    _remember = new();
            }
            catch { _remember = new(); }
            return _remember;
        }

        /// <summary>
        /// Writes the full cached map back, creating the folder first because it may not exist yet.
        /// Errors are swallowed, so after a failed write the flag stays set only in memory for the
        /// running process.
        /// </summary>
        private static void SaveRemember()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RememberPath)!);
                File.WriteAllText(RememberPath, JsonSerializer.Serialize(_remember, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Zeigt den Pre-Generierungs-Hinweis. Gibt true wenn der Nutzer bestaetigt hat.
        /// Wenn die Meldung nicht angezeigt werden soll (remember + persistierte Option),
        /// wird sofort true zurueckgegeben ohne Dialog.
        /// </summary>
        public static bool Show(PreGenDialogConfig config, Window? owner = null)
        {
            // Wenn abgeschaltet: sofort durchlassen
            if (!string.IsNullOrEmpty(config.RememberKey) && LoadRemember().TryGetValue(config.RememberKey, out var skip) && skip)
                return true;

            // Width is fixed at 680 and resizing is off. SizeToContent.Height makes the height
            // follow the content, so the Height of 720 is only a starting value, while MinHeight
            // keeps the window at 520 or taller.
            var dialog = new Window
            {
                Title = config.WindowTitle,
                Width = 680,
                Height = 720,
                MinWidth = 680,
                MinHeight = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize
            };

            // Four auto-height rows, one per section in fixed order: headline 0, content 1,
            // checkbox 2, buttons 3. The checkbox row collapses to nothing when no RememberKey is
            // given.
            var root = new Grid { Margin = new Thickness(30, 25, 30, 25) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Headline
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Content
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Checkbox
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Buttons

            // Headline
            var headline = new TextBlock
            {
                Text = config.Headline,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(headline, 0);
            root.Children.Add(headline);

            // Intro, breakdown and footer stack vertically inside row 1, and each part is added
            // only when it has content.
            var contentPanel = new StackPanel();

            // Intro-Text
            if (!string.IsNullOrEmpty(config.Intro))
            {
                contentPanel.Children.Add(new TextBlock
                {
                    Text = config.Intro,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    LineHeight = 20,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }

            // Aufschluesselung: Typ / Anzahl / Woerter
            if (config.Breakdown != null && config.Breakdown.Count > 0)
            {
                if (!string.IsNullOrEmpty(config.BreakdownHeader))
                {
                    contentPanel.Children.Add(new TextBlock
                    {
                        Text = config.BreakdownHeader,
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 0, 0, 8)
                    });
                }

                // Labels take the star column and stretch, while values sit right-aligned in the
                // auto column, so the numbers line up at the right edge. One auto row is added per
                // item, and item i goes to row i.
                var breakdownGrid = new Grid { Margin = new Thickness(0, 0, 0, 15) };
                breakdownGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                breakdownGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                for (int i = 0; i < config.Breakdown.Count; i++)
                {
                    var item = config.Breakdown[i];
                    breakdownGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    var label = new TextBlock
                    {
                        Text = item.Label,
                        FontSize = 13,
                        Margin = new Thickness(10, 3, 20, 3)
                    };
                    Grid.SetRow(label, i);
                    Grid.SetColumn(label, 0);
                    breakdownGrid.Children.Add(label);

                    var value = new TextBlock
                    {
                        Text = item.Value,
                        FontSize = 13,
                        Margin = new Thickness(0, 3, 0, 3),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    Grid.SetRow(value, i);
                    Grid.SetColumn(value, 1);
                    breakdownGrid.Children.Add(value);
                }

                // Wortsumme (nur wenn Werte mitgegeben)
                int totalWords = config.Breakdown.Sum(b => b.WordsForSum);
                // The upper total uses each item's WordsUpperForSum where it is positive and falls
                // back to WordsForSum otherwise. Example: items (100, 0) and (50, 80) give
                // totalWords 150 and totalHigh 180, shown as the range 150-180. If no item has an
                // upper value, both sums match and a single number is shown. When both sums are
                // zero, the separator and total rows are left out.
                int totalHigh = config.Breakdown.Sum(b => b.WordsUpperForSum > 0 ? b.WordsUpperForSum : b.WordsForSum);
                if (totalWords > 0 || totalHigh > 0)
                {
                    breakdownGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var sep = new Border
                    {
                        BorderBrush = Brushes.LightGray,
                        BorderThickness = new Thickness(0, 1, 0, 0),
                        Margin = new Thickness(0, 5, 0, 5)
                    };
                    // The separator and the total row come after the item rows, at indexes Count
                    // and Count + 1, which is why two extra row definitions are added here.
                    Grid.SetRow(sep, config.Breakdown.Count);
                    Grid.SetColumn(sep, 0);
                    Grid.SetColumnSpan(sep, 2);
                    breakdownGrid.Children.Add(sep);

                    breakdownGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var totLabel = new TextBlock
                    {
                        Text = "Gesamt",
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(10, 3, 20, 3)
                    };
                    Grid.SetRow(totLabel, config.Breakdown.Count + 1);
                    Grid.SetColumn(totLabel, 0);
                    breakdownGrid.Children.Add(totLabel);

                    string totalStr = (totalWords == totalHigh)
                        ? $"ca. {totalWords} Woerter"
                        : $"ca. {totalWords}-{totalHigh} Woerter";
                    var totVal = new TextBlock
                    {
                        Text = totalStr,
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0, 3, 0, 3),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    Grid.SetRow(totVal, config.Breakdown.Count + 1);
                    Grid.SetColumn(totVal, 1);
                    breakdownGrid.Children.Add(totVal);
                }

                contentPanel.Children.Add(breakdownGrid);
            }

            // Footer
            if (!string.IsNullOrEmpty(config.Footer))
            {
                contentPanel.Children.Add(new TextBlock
                {
                    Text = config.Footer,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    LineHeight = 20,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }

            Grid.SetRow(contentPanel, 1);
            root.Children.Add(contentPanel);

            // Checkbox "Nicht mehr anzeigen"
            CheckBox? rememberCheck = null;
            // The checkbox exists only for a non-empty RememberKey. Otherwise rememberCheck stays
            // null, and that null later prevents any write to the flag file.
            if (!string.IsNullOrEmpty(config.RememberKey))
            {
                rememberCheck = new CheckBox
                {
                    Content = "Diese Meldung nicht mehr anzeigen",
                    FontSize = 12,
                    Margin = new Thickness(0, 5, 0, 15)
                };
                Grid.SetRow(rememberCheck, 2);
                root.Children.Add(rememberCheck);
            }

            // Buttons
            var buttonsPanel = new UniformGrid { Rows = 1, Columns = 2, Height = 50 };
            // Captured by both button handlers and read after ShowDialog returns. Closing the
            // window any other way, for example through the title bar, leaves it false and counts
            // as cancel.
            var userConfirmed = false;

            var cancel = new Button
            {
                Content = "Abbrechen",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
                Foreground = Brushes.Black,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                MinWidth = 0
            };
            cancel.Click += (_, _) => { userConfirmed = false; dialog.Close(); };

            var confirm = new Button
            {
                Content = config.ConfirmButtonText,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromRgb(220, 53, 69)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                MinWidth = 0
            };
            confirm.Click += (_, _) => { userConfirmed = true; dialog.Close(); };

            buttonsPanel.Children.Add(cancel);
            buttonsPanel.Children.Add(confirm);
            Grid.SetRow(buttonsPanel, 3);
            root.Children.Add(buttonsPanel);

            dialog.Content = root;
            // ShowDialog blocks until the window closes, so the code below runs only after a
            // button handler or the user has closed it.
            dialog.ShowDialog();

            // Checkbox-Status persistieren
            if (userConfirmed && rememberCheck != null)
            {
                // The flag is stored only when the user both ticked the box and confirmed; a
                // ticked box followed by cancel is discarded. Only true is ever written here, so
                // nothing in this class turns a dialog back on.
                if (rememberCheck.IsChecked == true && !string.IsNullOrEmpty(config.RememberKey))
                {
                    LoadRemember()[config.RememberKey] = true;
                    SaveRemember();
                }
            }

            return userConfirmed;
        }
    }
}
