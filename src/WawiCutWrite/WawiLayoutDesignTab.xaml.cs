/*
 * Runs the layout design tab, where the user picks an article from the database behind the
 * settings tab's SQL connection, chooses a layout, colours and fonts, and checks the rendered
 * description in a WebView2 preview. EnableButtons is the entry point once the database is usable:
 * it fills the filter combo boxes and builds the layout and preset buttons, restores saved colours
 * and fonts and loads the first article list. Picking an article stores its description in
 * currentArticleHtml, and RefreshPreview renders that text with the selected layout and with the
 * colours and fonts read back from the input boxes. A category tree with checkboxes records the
 * ticked articles, mirrors them to a JSON file under the application data folder and sends them to
 * the shop together with the design. The flags isUpdatingColors and isUpdatingTree keep the change
 * handlers quiet while the code itself changes controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using BelnoTo;
using BelnoTo.WawiCutWrite.Helpers;
using BelnoTo.WawiCutWrite.Logging;
using BelnoTo.WawiCutWrite.Models;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace BelnoTo.WawiCutWrite
{
    public partial class WawiLayoutDesignTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Parent window, which gives access to the settings tab, the licence tab and the toast and
        /// error displays. The parameterless constructor leaves it null, which is why calls go
        /// through "main?.".
        /// </summary>
        private MainWindow main;
        /// <summary>
        /// Source of the layout list, the colour presets and the stored customer colours and fonts.
        /// Both constructors create it before any handler can run.
        /// </summary>
        private LayoutManager layoutManager;

        // Aktuell geladene Artikel-Infos
        private string currentArtikelnummer = "";
        /// <summary>
        /// Display name of the selected article. RefreshPreview passes it to
        /// LayoutContentParser.Parse along with the description.
        /// </summary>
        private string currentArtikelName = "";
        /// <summary>
        /// Key of the selected article. 0 means that no article is selected, and
        /// LoadArticleCategory and LoadArticleText return early in that case.
        /// </summary>
        private int currentKArtikel = 0;
        /// <summary>
        /// Raw description HTML of the selected article as read by LoadArticleText. An empty value
        /// makes RefreshPreview show the placeholder page instead of rendering.
        /// </summary>
        private string currentArticleHtml = "";
        /// <summary>
        /// Receives the HTML last shown in the preview: the raw description when no layout is
        /// chosen, otherwise the rendered layout output.
        /// </summary>
        private string lastRenderedHtml = "";
        /// <summary>
        /// Language key used by every description and category query. The default of 1 matches the
        /// language that LoadFilterOptions tries to preselect.
        /// </summary>
        private int currentKSprache = 1;
        /// <summary>
        /// Platform key of the selected output channel: 1 for the Wawi entry and 2 for a shop
        /// entry. LoadArticleText uses it to pick the preferred description row.
        /// </summary>
        private int currentKPlattform = 1;
        /// <summary>
        /// Shop key of the selected output channel, 0 for the Wawi entry. A value above 0 switches
        /// LoadArticles to the shop query, which lists only articles linked to that shop.
        /// </summary>
        private int currentKShop = 0;

        // UI-State
        private bool isUpdatingColors = false;
        /// <summary>
        /// Set at the end of both constructors, after InitializeComponent. The handlers return
        /// early until then, so events raised while the XAML builds its controls do nothing.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Set only once EnsureCoreWebView2Async has completed. Until then RefreshPreview and
        /// ShowHtmlPreview return without touching the browser control.
        /// </summary>
        private bool webViewReady = false;
        /// <summary>
        /// True while code sets tree checkboxes itself. The checkbox handlers then return at once,
        /// so a bulk change neither cascades into the parent or child boxes nor rewrites the
        /// whitelist file for every box.
        /// </summary>
        private bool isUpdatingTree = false;
        /// <summary>
        /// JSON array of ticked article keys. SaveWhitelist writes it after each change,
        /// RestoreWhitelistCheckboxes reads it after the tree is built, and the reset deletes it.
        /// </summary>
        private static readonly string WhitelistPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WawiCut", "layout-whitelist.json");

        // Filter
        public class FilterItem
        {
            /// <summary>
            /// Language key read from the first column of tSpracheUsed.
            /// </summary>
            public int Id { get; set; }
            public string Name { get; set; } = "";
            /// <summary>
            /// Returns Name so that the combo box shows a readable entry for the item.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// One output channel in the filter: Plattform 1 with Shop 0 for the fixed Wawi entry, or
        /// Plattform 2 with the kShop of a row from tShop.
        /// </summary>
        public class OutputChannelItem
        {
            public int Plattform { get; set; }
            public int Shop { get; set; }
            public string Name { get; set; } = "";
            /// <summary>
            /// Returns Name so that the combo box shows the channel name.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// Refilled by LoadFilterOptions and used as the ItemsSource of the channel combo box. The
        /// Wawi entry always sits at index 0.
        /// </summary>
        private List<OutputChannelItem> availableOutputChannels = new List<OutputChannelItem>();
        /// <summary>
        /// Refilled by LoadFilterOptions from tSpracheUsed and used as the ItemsSource of the
        /// language combo box.
        /// </summary>
        private List<FilterItem> availableLanguages = new List<FilterItem>();

        // Lizenz-Pfad
        private readonly string licensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WawiCut", "license.json");

        // Aktuelles Layout
        private string selectedLayoutId = "none";

        /// <summary>
        /// Builds the tab without a parent window. No WebView2 setup starts here, so webViewReady
        /// stays false and the preview stays blank.
        /// </summary>
        public WawiLayoutDesignTab()
        {
            // Must run first, because the named controls used by the later steps and by the
            // handlers only exist after it.
            InitializeComponent();
            layoutManager = new LayoutManager();
            isInitialized = true;
        }

        /// <summary>
        /// Main constructor. It stores the parent first, so that the handlers can reach the
        /// settings tab, and then starts the browser setup.
        /// </summary>
        public WawiLayoutDesignTab(MainWindow parent)
        {
            InitializeComponent();
            main = parent;
            layoutManager = new LayoutManager();
            isInitialized = true;
            // Not awaited. The control finishes construction at once, and webViewReady reports
            // when the preview can be used. Any exception is caught inside the method.
            InitWebViewAsync();
        }

        // ========== WebView2 Init ==========
        private async System.Threading.Tasks.Task InitWebViewAsync()
        {
            try
            {
                // Creates the WebView2 core. If this fails, the error is logged and webViewReady
                // stays false, so the rest of the tab works but the preview never renders.
                await PreviewBrowser.EnsureCoreWebView2Async();
                webViewReady = true;
                // Shows the placeholder page as soon as the browser is usable, so the preview area
                // is not left blank.
                ShowEmptyPreview();
            }
            catch (Exception ex)
            {
                // Only logs the error. The user sees no message, and the preview area keeps
                // whatever the control shows by default.
                Logger.WriteLog("WebView2 Init-Fehler: " + ex.Message, 1, "", ex, "Methode: InitWebViewAsync", "Klasse: WawiLayoutDesignTab", "");
            }
        }

        /// <summary>
        /// Called once the database connection is available. Dispatcher.Invoke lets the caller be
        /// on any thread while all control changes run on the UI thread.
        /// </summary>
        public void EnableButtons()
        {
            Dispatcher.Invoke(() =>
            {
                // Runs first because it sets currentKPlattform, currentKShop and currentKSprache,
                // and LoadInitialArticles below queries with those values.
                LoadFilterOptions();
                SearchButton.IsEnabled = true;
                SearchButtonText.Text = "Suchen";

                // Lizenzhinweis
                bool lizenzGueltig = main?.licenseTab?.LizenzGueltig ?? false;
                // A missing licence tab or missing parent counts as an invalid licence, so the
                // warning is shown.
                LicenseWarningBorder.Visibility = lizenzGueltig ? Visibility.Collapsed : Visibility.Visible;

                // Layout buttons come before the saved colours. As a result, restored customer
                // colours end up in the input boxes, and the layout buttons do not override them.
                BuildLayoutButtons();
                CreatePresetButtons();
                LoadSavedColors();
                // InitFontUI must come before LoadSavedFonts, because the combo box needs its
                // ItemsSource before the saved family's index can be selected.
                InitFontUI();
                LoadSavedFonts();
                UpdateShopUrlDisplay();
                // Loads the unfiltered article list with the filter values set above.
                LoadInitialArticles();

                // Komplettbaum-Button freischalten
                LoadTreeButton.IsEnabled = true;
            });
        }

        // ========== Layout-FILTER / BUTTONS ==========
        private void BuildLayoutButtons()
        {
            // Clears first, so calling this again replaces the buttons instead of adding a second
            // set. The "none" entry always ends up at index 0.
            LayoutButtonsPanel.Children.Clear();

            // "Kein Layout"-Button
            AddLayoutButton("none", "Kein Layout", "Standard H2+P Text");

            // Verfügbare Layouts
            var layouts = layoutManager.GetLayouts(false);
            // Adds one button per layout, in the order the manager returns them.
            foreach (var layout in layouts)
            {
                AddLayoutButton(layout.Id, layout.Name, layout.Description);
            }

            // Ersten Button markieren (Kein Layout)
            if (LayoutButtonsPanel.Children.Count > 0)
            {
                // Only the highlight is reset. selectedLayoutId itself is not changed here.
                if (LayoutButtonsPanel.Children[0] is Border firstButton)
                {
                    SetLayoutButtonActive(firstButton);
                }
            }
        }

        /// <summary>
        /// Builds a clickable Border with a name line and a one-line description trimmed with an
        /// ellipsis. Tag holds the layout id that LayoutButton_Click reads back.
        /// </summary>
        private void AddLayoutButton(string id, string name, string description)
        {
            var content = new StackPanel { Margin = new Thickness(0) };
            content.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#444"))
            });
            content.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 9,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888")),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            var border = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F2F5")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E4E8")),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = Cursors.Hand,
                Tag = id,
                Child = content
            };
            // The left mouse press acts as the click. Border has no Click event.
            border.MouseLeftButtonDown += LayoutButton_Click;
            LayoutButtonsPanel.Children.Add(border);
        }

        /// <summary>
        /// Switches the active layout, updates the description line and re-renders the preview with
        /// the new layout.
        /// </summary>
        private void LayoutButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (!isInitialized) return;

            if (sender is Border border)
            {
                SetLayoutButtonActive(border);
                // A missing Tag falls back to "none", which renders the plain description without
                // a layout.
                selectedLayoutId = border.Tag?.ToString() ?? "none";

                if (selectedLayoutId != "none")
                {
                    // Standard-Farben des Layouts laden (oder Kundenfarben)
                    var layout = layoutManager.GetLayoutById(selectedLayoutId);
                    // An unknown id gives an empty description line instead of an exception.
                    LayoutDescriptionText.Text = layout?.Description ?? "";

                    // Falls Kundenfarben existieren, nicht überschreiben; sonst LayoutDefaults
                    var customColors = layoutManager.LoadCustomerColors();
                    if (customColors == null)
                    {
                        if (layout?.DefaultColors != null)
                        {
                            // ApplyColorsToUI also re-renders the preview, so in this case the
                            // preview is rendered twice: once here and once after the branch.
                            ApplyColorsToUI(layout.DefaultColors);
                        }
                    }
                }
                else
                {
                    LayoutDescriptionText.Text = "Standard-Text ohne Layout-Rendering.";
                }

                // Runs for both branches, so switching back to "none" also updates the preview.
                RefreshPreview();
            }
        }

        /// <summary>
        /// Resets every button in the panel to the inactive grey, then gives only the passed button
        /// the green style, so exactly one button looks selected.
        /// </summary>
        private void SetLayoutButtonActive(Border activeButton)
        {
            foreach (var child in LayoutButtonsPanel.Children)
            {
                if (child is Border b)
                {
                    b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F2F5"));
                    b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E4E8"));
                }
            }
            activeButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F5E9"));
            activeButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3cb54a"));
        }

        // ========== COLOR PRESETS ==========
        private void CreatePresetButtons()
        {
            // Rebuilds the preset row from LayoutManager.ColorPresets. Each button shows a dot in
            // the preset's accent colour followed by the preset name.
            PresetButtonsPanel.Children.Clear();

            foreach (var preset in LayoutManager.ColorPresets)
            {
                var colorDot = new Border
                {
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 4, 0)
                };
                // ConvertFromString throws for a string it cannot parse. The dot then falls back
                // to grey instead of stopping the loop.
                try
                {
                    colorDot.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.Colors.Accent));
                }
                catch
                {
                    colorDot.Background = new SolidColorBrush(Colors.Gray);
                }

                var stackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                stackPanel.Children.Add(colorDot);
                stackPanel.Children.Add(new TextBlock
                {
                    Text = preset.Name,
                    FontSize = 10,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555"))
                });

                // Tag holds the whole preset object, which the click handler reads back to get its
                // colours.
                var presetButton = new Border
                {
                    Child = stackPanel,
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 4, 4),
                    CornerRadius = new CornerRadius(4),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCC")),
                    BorderThickness = new Thickness(1),
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Tag = preset
                };
                presetButton.MouseLeftButtonDown += (s, e) =>
                {
                    // The pattern checks guard against a sender that is not one of these preset
                    // borders.
                    if (s is Border b && b.Tag is ColorPreset p)
                    {
                        // ApplyColorsToUI already re-renders, so the extra RefreshPreview renders
                        // the same state a second time.
                        ApplyColorsToUI(p.Colors);
                        RefreshPreview();
                    }
                };

                PresetButtonsPanel.Children.Add(presetButton);
            }
        }

        // ========== COLOR UI LOGIC ==========
        private void ApplyColorsToUI(LayoutColors colors)
        {
            // While this flag is set, ColorInput_TextChanged returns early, so the seven text
            // assignments do not cause seven re-renders. The finally block clears the flag even if
            // an assignment throws.
            isUpdatingColors = true;
            try
            {
                ColorAccent.Text = colors.Accent;
                ColorBg.Text = colors.Background;
                ColorHero.Text = colors.HeroBackground;
                ColorCard.Text = colors.CardBackground;
                ColorHeading.Text = colors.Heading;
                ColorText.Text = colors.Text;
                ColorBorder.Text = colors.Border;
                // Updates all swatches once, after every box holds its new value.
                UpdateColorPreviews();
            }
            finally
            {
                isUpdatingColors = false;
            }
            // A single render, made after the flag is cleared, shows the full new colour set.
            RefreshPreview();
        }

        /// <summary>
        /// Reads the seven boxes with whitespace trimmed but not validated. Preview, saving and the
        /// shop upload all use this snapshot, so whatever the user typed is what gets sent.
        /// </summary>
        private LayoutColors GetColorsFromUI()
        {
            return new LayoutColors
            {
                Accent = ColorAccent.Text.Trim(),
                Background = ColorBg.Text.Trim(),
                HeroBackground = ColorHero.Text.Trim(),
                CardBackground = ColorCard.Text.Trim(),
                Heading = ColorHeading.Text.Trim(),
                Text = ColorText.Text.Trim(),
                Border = ColorBorder.Text.Trim()
            };
        }

        /// <summary>
        /// Copies each colour box into its swatch. The null checks cover a call made before the
        /// named controls exist.
        /// </summary>
        private void UpdateColorPreviews()
        {
            if (ColorAccent == null || ColorPreviewAccent == null) return;
            TrySetBorderColor(ColorPreviewAccent, ColorAccent.Text);
            TrySetBorderColor(ColorPreviewBg, ColorBg.Text);
            TrySetBorderColor(ColorPreviewHero, ColorHero.Text);
            TrySetBorderColor(ColorPreviewCard, ColorCard.Text);
            TrySetBorderColor(ColorPreviewHeading, ColorHeading.Text);
            TrySetBorderColor(ColorPreviewText, ColorText.Text);
            TrySetBorderColor(ColorPreviewBorder, ColorBorder.Text);
        }

        /// <summary>
        /// Changes the swatch only for text starting with "#" that ConvertFromString accepts.
        /// "#3cb54a" and "#3cb" both work. A partial value like "#3c" throws, and the exception is
        /// swallowed, so the swatch keeps its last colour. A colour name like "red" is skipped
        /// because it lacks the "#".
        /// </summary>
        private void TrySetBorderColor(Border border, string hex)
        {
            try
            {
                if (border != null && !string.IsNullOrEmpty(hex) && hex.StartsWith("#"))
                {
                    border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                }
            }
            catch { /* Ignorieren */ }
        }

        // ========== COLOR PREVIEW CLICK ==========
        private void ColorPreview_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens the colour picker for the box that belongs to the clicked swatch. A border
            // that is not one of the seven swatches is ignored.
            if (!(sender is Border border)) return;

            TextBox targetTextBox = null;
            if (border == ColorPreviewAccent) targetTextBox = ColorAccent;
            else if (border == ColorPreviewBg) targetTextBox = ColorBg;
            else if (border == ColorPreviewHero) targetTextBox = ColorHero;
            else if (border == ColorPreviewCard) targetTextBox = ColorCard;
            else if (border == ColorPreviewHeading) targetTextBox = ColorHeading;
            else if (border == ColorPreviewText) targetTextBox = ColorText;
            else if (border == ColorPreviewBorder) targetTextBox = ColorBorder;

            if (targetTextBox == null) return;

            // The dialog starts from the current trimmed value in the box.
            var dialog = new ColorPickerDialog(targetTextBox.Text.Trim());
            dialog.Owner = System.Windows.Window.GetWindow(this);
            // ShowDialog returns a nullable bool, so both cancel and null leave the box unchanged.
            if (dialog.ShowDialog() == true)
            {
                // Writing the box raises ColorInput_TextChanged, which updates the swatch and, for
                // a valid hex length, the preview.
                targetTextBox.Text = dialog.SelectedHex;
            }
        }

        /// <summary>
        /// Updates the swatches on every keystroke but re-renders only when the text looks
        /// complete: "#" followed by 3 or 6 characters. For example, "#3cb5" (length 5) does not
        /// re-render, while "#3cb54a" (length 7) does.
        /// </summary>
        private void ColorInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!isInitialized || isUpdatingColors) return;
            UpdateColorPreviews();
            // Bei gültigem Hex live aktualisieren
            if (sender is TextBox tb && tb.Text.StartsWith("#"))
            {
                if (tb.Text.Length == 4 || tb.Text.Length == 7)
                {
                    RefreshPreview();
                }
            }
        }

        /// <summary>
        /// If the manager returns null, nothing is stored yet and the boxes keep their XAML
        /// defaults.
        /// </summary>
        private void LoadSavedColors()
        {
            var colors = layoutManager.LoadCustomerColors();
            if (colors != null)
            {
                ApplyColorsToUI(colors);
            }
        }

        /// <summary>
        /// Saves colours and fonts together from the current box values. Any exception from either
        /// save is shown to the user instead of being logged.
        /// </summary>
        private void SaveColorsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                layoutManager.SaveCustomerColors(GetColorsFromUI());
                layoutManager.SaveCustomerFonts(GetFontsFromUI());
                main?.ShowToastSuccess("Farben und Schrifteinstellungen gespeichert.");
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler", ex.Message);
            }
        }

        // ========== FONT UI (SCHRIFTEN) ==========

        #region  Font Handling

        private static readonly string[] AvailableFonts = new string[]
        {
            "",   // kein Override (Shop-Standard)
            "Arial, Helvetica, sans-serif",
            "Verdana, Geneva, sans-serif",
            "Tahoma, Geneva, sans-serif",
            "Trebuchet MS, sans-serif",
            "Georgia, serif",
            "Times New Roman, serif",
            "Courier New, monospace",
            "Segoe UI, sans-serif",
            "Roboto, sans-serif",
            "Open Sans, sans-serif",
            "Lato, sans-serif",
            "Montserrat, sans-serif",
            "Poppins, sans-serif",
            "Inter, sans-serif"
        };

        /// <summary>
        /// Parallel by index to AvailableFonts. The combo box shows these names, and the selected
        /// index picks the CSS value. Both arrays hold 15 entries, and an entry added to one must
        /// be added at the same position in the other.
        /// </summary>
        private static readonly string[] FontDisplayNames = new string[]
        {
            "Shop-Standard (keine Überschreibung)",
            "Arial",
            "Verdana",
            "Tahoma",
            "Trebuchet MS",
            "Georgia",
            "Times New Roman",
            "Courier New",
            "Segoe UI",
            "Roboto",
            "Open Sans",
            "Lato",
            "Montserrat",
            "Poppins",
            "Inter"
        };

        /// <summary>
        /// Index 0 is the "no override" entry, whose CSS value is the empty string.
        /// </summary>
        private void InitFontUI()
        {
            FontFamilyCombo.ItemsSource = FontDisplayNames;
            FontFamilyCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Reuses isUpdatingColors to keep FontSetting_Changed and FontSetting_TextChanged from
        /// re-rendering while the saved values are written. If nothing is saved, the boxes and the
        /// combo box keep their current state.
        /// </summary>
        private void LoadSavedFonts()
        {
            var fonts = layoutManager.LoadCustomerFonts();
            if (fonts == null) return;

            isUpdatingColors = true;

            FontSizeH2.Text = fonts.SizeH2;
            FontSizeH3.Text = fonts.SizeH3;
            FontSizeP.Text = fonts.SizeP;

            // Font-Familie im ComboBox selektieren
            int fontIndex = Array.IndexOf(AvailableFonts, fonts.FontFamily ?? "");
            // Looks up the stored CSS string exactly. For example, "Georgia, serif" gives index 5.
            // A value not in the list, such as "Georgia" alone, gives -1 and falls back to the
            // shop default.
            FontFamilyCombo.SelectedIndex = fontIndex >= 0 ? fontIndex : 0;

            isUpdatingColors = false;
        }

        /// <summary>
        /// Turns the combo box index back into the CSS font list. An index of -1 or one out of
        /// range gives "", meaning no override. The size texts are trimmed but passed on without
        /// parsing.
        /// </summary>
        private FontSettings GetFontsFromUI()
        {
            int selectedIdx = FontFamilyCombo.SelectedIndex;
            return new FontSettings
            {
                FontFamily = (selectedIdx >= 0 && selectedIdx < AvailableFonts.Length)
                    ? AvailableFonts[selectedIdx]
                    : "",
                SizeH2 = FontSizeH2.Text.Trim(),
                SizeH3 = FontSizeH3.Text.Trim(),
                SizeP = FontSizeP.Text.Trim()
            };
        }

        /// <summary>
        /// Re-renders when another font family is selected, unless saved fonts are being loaded.
        /// </summary>
        private void FontSetting_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!isInitialized || isUpdatingColors) return;
            RefreshPreview();
        }

        /// <summary>
        /// Re-renders only for an empty box or an integer. For example, "14" or "" re-render, while
        /// "14px" or "1.5" do not. A value like "-2" also parses and re-renders.
        /// </summary>
        private void FontSetting_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!isInitialized || isUpdatingColors) return;
            // Validierung: Nur Zahlen oder leer
            if (sender is TextBox tb)
            {
                if (tb.Text.Length == 0 || int.TryParse(tb.Text, out _))
                {
                    RefreshPreview();
                }
            }
        }

        #endregion

        // ========== PREVIEW REFRESH ==========
        private void RefreshPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            // Lets the user force a render, for example after the layout's template changed on
            // disk.
            RefreshPreview();
        }

        /// <summary>
        /// Chooses what the preview shows. It shows the placeholder when no article text exists,
        /// the wrapped raw description for "none", and otherwise the layout rendered with the
        /// colours and fonts from the input boxes. Any exception ends up as a message in the
        /// preview and in the log.
        /// </summary>
        private void RefreshPreview()
        {
            // Before construction ends or before WebView2 is ready, nothing is rendered.
            // InitWebViewAsync shows the placeholder once the browser is ready.
            if (!isInitialized || !webViewReady) return;

            try
            {
                // An article without description text, or no selected article, leads here.
                if (string.IsNullOrEmpty(currentArticleHtml))
                {
                    ShowEmptyPreview();
                    return;
                }

                if (selectedLayoutId == "none")
                {
                    // Kein Layout: Nur einfache HTML-Zeichenkette anzeigen
                    PreviewLayoutName.Text = "Standard-Text";
                    // The raw description HTML goes into the page unchanged, wrapped only in a
                    // minimal document.
                    ShowHtmlPreview(WrapInPreviewDoc(currentArticleHtml));
                    lastRenderedHtml = currentArticleHtml;
                    return;
                }

                // The id can point to a layout the manager no longer knows. In that case the
                // preview shows a message instead.
                var layout = layoutManager.GetLayoutById(selectedLayoutId);
                if (layout == null)
                {
                    ShowEmptyPreview("Layout nicht gefunden.");
                    return;
                }

                // Colours and fonts are read from the controls at render time, so typing in a box
                // changes the next render without saving anything.
                var colors = GetColorsFromUI();
                var fonts = GetFontsFromUI();
                // Splits the stored description into the content structure the template needs,
                // using the article name and an empty third argument.
                var content = LayoutContentParser.Parse(currentArticleHtml, currentArtikelName, "");

                string renderedHtml = TemplateRenderer.Render(layout, content, colors, fonts);

                // An empty render result is treated as an error and is not shown as a blank page.
                if (string.IsNullOrEmpty(renderedHtml))
                {
                    ShowEmptyPreview("Rendering-Fehler.");
                    return;
                }

                lastRenderedHtml = renderedHtml;
                PreviewLayoutName.Text = layout.Name;
                // The rendered fragment is wrapped the same way as the raw text, so both modes
                // share the UTF-8 head and zero body margin.
                ShowHtmlPreview(WrapInPreviewDoc(renderedHtml));
            }
            catch (Exception ex)
            {
                ShowEmptyPreview("Fehler: " + ex.Message);
                Logger.WriteLog("Vorschau-Fehler: " + ex.Message, 1, "", ex, "Methode: RefreshPreview", "Klasse: WawiLayoutDesignTab", "");
            }
        }

        /// <summary>
        /// Sends a complete HTML document to the browser. If WebView2 is not ready, nothing
        /// happens, and navigation errors are swallowed so the tab keeps working.
        /// </summary>
        private void ShowHtmlPreview(string html)
        {
            try
            {
                if (webViewReady)
                    PreviewBrowser.NavigateToString(html);
            }
            catch (Exception) { /* Preview-Fehler ignorieren */ }
        }

        /// <summary>
        /// Shows a centred hint page. msg replaces the default hint and is inserted into the HTML
        /// without escaping. The layout name label is cleared so it does not name a layout that is
        /// not shown.
        /// </summary>
        private void ShowEmptyPreview(string msg = null)
        {
            PreviewLayoutName.Text = "";
            string emptyHtml = "<!DOCTYPE html><html><head><meta charset='UTF-8'/>\r\n" +
                "<style>body{font-family:system-ui,sans-serif;display:flex;align-items:center;justify-content:center;min-height:90vh;color:#888;text-align:center;background:#f5f7fa;margin:0;}\r\n" +
                ".c{max-width:400px;} h2{color:#ccc;font-size:48px;margin:0 0 12px;} p{font-size:15px;line-height:1.6;}</style>\r\n</head>" +
                "<body><div class='c'><h2>🎨</h2><p>" + (msg ?? "Wähle einen Artikel und ein Layout, um die Vorschau zu sehen.") + "</p></div></body></html>";
            ShowHtmlPreview(emptyHtml);
        }

        /// <summary>
        /// Puts a fragment into a minimal UTF-8 document with zero body margin and padding, so the
        /// fragment's own styles decide the layout.
        /// </summary>
        private string WrapInPreviewDoc(string body)
        {
            return "<!DOCTYPE html><html><head><meta charset='UTF-8'/>\r\n" +
                "<style>body{margin:0;padding:0;font-family:system-ui,sans-serif;}</style>\r\n</head>" +
                "<body>" + body + "</body></html>";
        }

        // ========== FILTER LADEN ==========
        private void LoadFilterOptions()
        {
            // Returns quietly without a connection, leaving both combo boxes empty and the
            // current* filter fields at their defaults.
            if (main?.settingsTab?.DbConnection == null) return;

            SqlConnection conn = main.settingsTab.DbConnection;
            if (conn == null) return;

            // Remembers whether the connection was opened here. The finally block closes it only
            // in that case, so a connection the caller had open stays open.
            bool opened = false;
            if (conn.State != System.Data.ConnectionState.Open)
            {
                conn.Open();
                opened = true;
            }

            try
            {
                // Ausgabekanäle laden
                availableOutputChannels.Clear();
                // The Wawi entry is fixed and comes first. Each shop from tShop follows with
                // Plattform 2 and its kShop, sorted by name.
                availableOutputChannels.Add(new OutputChannelItem { Plattform = 1, Shop = 0, Name = "JTL-Wawi" });

                string shopQuery = "SELECT kShop, cName FROM tShop ORDER BY cName";
                using (SqlCommand cmd = new SqlCommand(shopQuery, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        availableOutputChannels.Add(new OutputChannelItem
                        {
                            Plattform = 2,
                            Shop = reader.GetInt32(0),
                            Name = reader.GetString(1)
                        });
                    }
                }

                // Sprachen laden
                availableLanguages.Clear();
                // Only languages listed in tSpracheUsed are offered, ordered by key.
                string langQuery = "SELECT kSprache, cNameDeu FROM tSpracheUsed ORDER BY kSprache";
                using (SqlCommand cmd = new SqlCommand(langQuery, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        availableLanguages.Add(new FilterItem
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1)
                        });
                    }
                }

                // Binds the freshly filled lists and sets the selection before reading the new
                // filter values back.
                Dispatcher.Invoke(() =>
                {
                    OutputChannelFilterComboBox.ItemsSource = availableOutputChannels;
                    LanguageFilterComboBox.ItemsSource = availableLanguages;
                    OutputChannelFilterComboBox.SelectedIndex = 0;
                    // Prefers the language with key 1. If it is absent, FindIndex gives -1 and the
                    // next line falls back to the first language.
                    LanguageFilterComboBox.SelectedIndex = availableLanguages.FindIndex(l => l.Id == 1);
                    if (LanguageFilterComboBox.SelectedIndex < 0) LanguageFilterComboBox.SelectedIndex = 0;
                    // Copies the selected items into currentKPlattform, currentKShop and
                    // currentKSprache.
                    UpdateCurrentFilterValues();
                });
            }
            catch (Exception ex)
            {
                // Failures are only logged. The lists may then be partly filled, and the combo
                // boxes keep whatever they were bound to before.
                Logger.WriteLog("Filter-Fehler: " + ex.Message, 1, "", ex, "Methode: LoadFilterOptions", "Klasse: WawiLayoutDesignTab", "");
            }
            finally
            {
                if (opened) conn.Close();
            }
        }

        /// <summary>
        /// Copies the combo box selections into the current* fields. A missing selection leaves the
        /// matching fields unchanged, so the defaults or the previous values stay.
        /// </summary>
        private void UpdateCurrentFilterValues()
        {
            var outputChannelItem = OutputChannelFilterComboBox.SelectedItem as OutputChannelItem;
            if (outputChannelItem != null)
            {
                currentKPlattform = outputChannelItem.Plattform;
                currentKShop = outputChannelItem.Shop;
            }

            var languageItem = LanguageFilterComboBox.SelectedItem as FilterItem;
            if (languageItem != null)
            {
                currentKSprache = languageItem.Id;
            }
        }

        /// <summary>
        /// Reloads the article list only when both combo boxes have a selection, so a half-bound
        /// state during LoadFilterOptions does not query with mixed values.
        /// </summary>
        private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isInitialized) return;
            if (OutputChannelFilterComboBox?.SelectedItem != null &&
                LanguageFilterComboBox?.SelectedItem != null)
            {
                UpdateCurrentFilterValues();
                // Only the list is reloaded. The text and preview of an already selected article
                // stay as they were until the user selects an article again.
                LoadInitialArticles();
            }
        }

        // ========== ARTIKEL LADEN ==========
        private void SearchInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the search box runs the same search as the button.
            if (e.Key == Key.Enter) SearchButton_Click(sender, e);
        }

        /// <summary>
        /// Wraps the input for a LIKE contains search. For example, "hemd" becomes "%hemd%", and an
        /// empty box becomes "%%", which matches every row. "%" and "_" typed by the user act as
        /// LIKE wildcards.
        /// </summary>
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (main?.settingsTab?.DbConnection == null) return;

            try
            {
                string searchPattern = "%" + SearchInput.Text.Trim() + "%";
                LoadArticles(searchPattern);
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Suchfehler", ex.Message);
            }
        }

        /// <summary>
        /// Loads the unfiltered list. Errors are logged without a message, because this runs
        /// automatically and not on a user action.
        /// </summary>
        private void LoadInitialArticles()
        {
            if (main?.settingsTab?.DbConnection == null) return;
            try
            {
                LoadArticles("%");
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Artikelladen-Fehler: " + ex.Message, 1, "", ex, "Methode: LoadInitialArticles", "Klasse: WawiLayoutDesignTab", "");
            }
        }

        /// <summary>
        /// Fills ArticleTable with at most 100 articles, ordered by article number, that match the
        /// pattern on article number or name. For a shop (kShop &gt; 0), only articles linked in
        /// tArtikelShop are listed, and the name prefers the shop description, then the Wawi
        /// description, then the article number. For the Wawi channel, the inner join drops
        /// articles that have no Wawi description in the selected language.
        /// </summary>
        private void LoadArticles(string searchPattern)
        {
            // Shop-Felder NUR laden wenn ein Shop ausgewählt ist (kShop > 0)
            string sql = currentKShop > 0
                ? @"SELECT TOP 100 a.kArtikel, a.cArtNr AS Artikelnummer,
                    COALESCE(ab_shop.cName, ab_wawi.cName, a.cArtNr) AS Name
                    FROM tArtikel a
                    INNER JOIN tArtikelShop ash ON ash.kArtikel = a.kArtikel AND ash.kShop = @kShop
                    LEFT JOIN tArtikelBeschreibung ab_shop ON ab_shop.kArtikel = a.kArtikel
                        AND ab_shop.kSprache = @kSprache AND ab_shop.kPlattform = 2 AND ab_shop.kShop = @kShop
                    LEFT JOIN tArtikelBeschreibung ab_wawi ON ab_wawi.kArtikel = a.kArtikel
                        AND ab_wawi.kSprache = @kSprache AND ab_wawi.kPlattform = 1 AND ab_wawi.kShop = 0
                    WHERE (a.cArtNr LIKE @search OR COALESCE(ab_shop.cName, ab_wawi.cName, '') LIKE @search)
                    ORDER BY a.cArtNr"
                : @"SELECT TOP 100 a.kArtikel, a.cArtNr AS Artikelnummer,
                    ISNULL(ab.cName, a.cArtNr) AS Name
                    FROM tArtikel a
                    INNER JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel
                        AND ab.kSprache = @kSprache AND ab.kPlattform = 1 AND ab.kShop = 0
                    WHERE (a.cArtNr LIKE @search OR ISNULL(ab.cName, '') LIKE @search)
                    ORDER BY a.cArtNr";

            // The connection is not opened here, so ExecuteReader needs it to be open already.
            using (SqlCommand command = new SqlCommand(sql, main.settingsTab.DbConnection))
            {
                command.Parameters.AddWithValue("@search", searchPattern);
                command.Parameters.AddWithValue("@kSprache", currentKSprache);
                // @kShop is added for both queries, although only the shop query uses it.
                command.Parameters.AddWithValue("@kShop", currentKShop);

                using (var reader = command.ExecuteReader())
                {
                    try
                    {
                        // Clearing Items can throw InvalidOperationException while the grid is in
                        // an edit. The edit is then cancelled and the clear is retried.
                        ArticleTable.Items.Clear();
                    }
                    catch (System.InvalidOperationException)
                    {
                        ArticleTable.CancelEdit();
                        ArticleTable.Items.Clear();
                    }
                    while (reader.Read())
                    {
                        // Each row is an anonymous object. ArticleTable_SelectionChanged reads its
                        // kArtikel, Artikelnummer and Name properties back through dynamic, so
                        // these names must stay the same in both places.
                        ArticleTable.Items.Add(new
                        {
                            kArtikel = reader.GetInt32(0),
                            Artikelnummer = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            Name = reader.IsDBNull(2) ? "" : reader.GetString(2)
                        });
                    }
                }
            }
        }

        // ========== ARTIKEL AUSWÄHLEN ==========
        private void ArticleTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, for example after the list is cleared, is ignored. The previous
            // article stays loaded.
            if (!isInitialized || ArticleTable.SelectedItem == null) return;

            try
            {
                // The rows are anonymous types, so dynamic is used to read their properties by
                // name.
                dynamic selected = ArticleTable.SelectedItem;
                currentKArtikel = (int)selected.kArtikel;
                currentArtikelnummer = (string)selected.Artikelnummer;
                currentArtikelName = (string)selected.Name;

                SelectedArticleInfo.Text = currentArtikelnummer + " – " + currentArtikelName;

                // The order matters. LoadArticleText fills currentArticleHtml, and RefreshPreview
                // renders from it.
                LoadArticleCategory();
                LoadArticleText();
                RefreshPreview();

                // Baum bis zum ausgewählten Artikel aufklappen (synchron, überschreibt isUpdatingTree nicht)
                ExpandTreeToArticle(currentKArtikel);
            }
            catch (Exception ex)
            {
                // Any error is logged only. The fields already set keep their new values, and the
                // rest keep the previous article's values.
                Logger.WriteLog("Artikelauswahl-Fehler: " + ex.Message, 1, "", ex, "Methode: ArticleTable_SelectionChanged", "Klasse: WawiLayoutDesignTab", "");
            }
        }

        /// <summary>
        /// Lädt die erste Kategorie des ausgewählten Artikels und zeigt sie im Info-Bereich an.
        /// </summary>
        private void LoadArticleCategory()
        {
            // Cleared first, so a failed or empty lookup does not leave the previous article's
            // category on screen.
            SelectedArticleCategory.Text = "";
            if (main?.settingsTab?.DbConnection == null || currentKArtikel == 0) return;

            try
            {
                // Takes one category, the one with the lowest nSort and then the lowest name. A
                // category without a name in the selected language shows its key instead.
                string sql = @"
                    SELECT TOP 1 ISNULL(ks.cName, CAST(k.kKategorie AS NVARCHAR)) AS KategorieName
                    FROM tKategorieArtikel ka
                    INNER JOIN tKategorie k ON k.kKategorie = ka.kKategorie
                    LEFT JOIN tKategorieSprache ks ON ks.kKategorie = k.kKategorie AND ks.kSprache = @kSprache
                    WHERE ka.kArtikel = @kArtikel
                    ORDER BY k.nSort, ks.cName";

                using (var cmd = new SqlCommand(sql, main.settingsTab.DbConnection))
                {
                    cmd.Parameters.AddWithValue("@kArtikel", currentKArtikel);
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A row is found only when the article belongs to at least one
                            // category. Otherwise the label stays empty.
                            string kategorie = reader["KategorieName"]?.ToString() ?? "";
                            SelectedArticleCategory.Text = "📁 " + kategorie;
                        }
                    }
                }
            }
            catch
            {
                // Kategorie ist optional, kein Fehler wenn nicht gefunden
            }
        }

        /// <summary>
        /// Klappt im Kategorie-Baum die Kategorie auf, die den Artikel mit der gegebenen ID enthält.
        /// </summary>
        private void ExpandTreeToArticle(int kArtikel)
        {
            // The tree is empty until the user loads it, so there is nothing to expand.
            if (DesignArticleTree.Items.Count == 0) return;

            try
            {
                // Passende Kategorie öffnen
                foreach (TreeViewItem catItem in DesignArticleTree.Items)
                {
                    foreach (var item in catItem.Items)
                    {
                        // Articles are matched by the key stored in their checkbox Tag. Only the
                        // first category that contains the article is expanded, even if the
                        // article is listed in several.
                        if (item is TreeViewItem artItem && artItem.Header is CheckBox cb && cb.Tag is int artId && artId == kArtikel)
                        {
                            catItem.IsExpanded = true;

                            // Scrolls the tree so the expanded category is visible.
                            catItem.BringIntoView();
                            return;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Loads the description for the current output channel and language. The shop row
        /// (kPlattform/kShop from the filter) comes first, then the Wawi row (platform 1, shop 0),
        /// then an empty string. For the Wawi channel, both joins hit the same row.
        /// </summary>
        private void LoadArticleText()
        {
            // Reset first, so a failed load leaves the preview empty instead of showing the
            // previous article's text.
            currentArticleHtml = "";
            if (main?.settingsTab?.DbConnection == null || currentKArtikel == 0) return;

            try
            {
                string sql = @"
                    SELECT
                        COALESCE(ab_shop.cBeschreibung, ab_wawi.cBeschreibung, '') AS cBeschreibung
                    FROM tArtikel a
                    LEFT JOIN tArtikelBeschreibung ab_shop ON ab_shop.kArtikel = a.kArtikel
                        AND ab_shop.kSprache = @kSprache AND ab_shop.kPlattform = @kPlattform AND ab_shop.kShop = @kShop
                    LEFT JOIN tArtikelBeschreibung ab_wawi ON ab_wawi.kArtikel = a.kArtikel
                        AND ab_wawi.kSprache = @kSprache AND ab_wawi.kPlattform = 1 AND ab_wawi.kShop = 0
                    WHERE a.kArtikel = @kArtikel";

                using (var cmd = new SqlCommand(sql, main.settingsTab.DbConnection))
                {
                    cmd.Parameters.AddWithValue("@kArtikel", currentKArtikel);
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                    cmd.Parameters.AddWithValue("@kPlattform", currentKPlattform);
                    cmd.Parameters.AddWithValue("@kShop", currentKShop);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A missing article row leaves the text empty, and the status line
                            // then warns that no text exists.
                            currentArticleHtml = reader["cBeschreibung"]?.ToString() ?? "";
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(currentArticleHtml))
                {
                    // Red warning line. RefreshPreview, called next, will show the placeholder
                    // page.
                    SelectedArticleHasText.Text = "⚠️ Kein Text vorhanden";
                    SelectedArticleHasText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc3545"));
                }
                else
                {
                    // Tags are replaced by spaces before splitting, so "<p>Rotes Hemd</p>" counts
                    // as 2 words. Entities such as "&nbsp;" are not separated and count as part of
                    // a word.
                    int wordCount = Regex.Replace(currentArticleHtml, "<[^>]+>", " ").Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
                    SelectedArticleHasText.Text = $"✅ Text vorhanden (~{wordCount} Wörter)";
                    SelectedArticleHasText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#28a745"));
                }
            }
            catch (Exception ex)
            {
                // Shows the exception text in the status line and logs it. currentArticleHtml
                // stays empty or keeps whatever the reader delivered before the error.
                SelectedArticleHasText.Text = "❌ Fehler: " + ex.Message;
                Logger.WriteLog("Text-Ladefehler: " + ex.Message, 1, "", ex, "Methode: LoadArticleText", "Klasse: WawiLayoutDesignTab", "");
            }
        }

        /// <summary>
        /// Public so that the URL line can be refreshed from outside when the shop URL changes. An
        /// empty or missing URL shows a hint to enter one in the settings.
        /// </summary>
        public void UpdateShopUrlDisplay()
        {
            string url = main?.settingsTab?.GetShopUrl() ?? "";
            ShopUrlDisplay.Text = string.IsNullOrWhiteSpace(url)
                ? "Shop-URL: (bitte in Einstellungen eintragen)"
                : "Shop-URL: " + url;
        }

        // ========== KOMPLETTBAUM LADEN ==========

        private void LoadTreeButton_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the tree and then restores the saved ticks. LoadCategoryTree rethrows its
            // errors, so they reach this catch and are shown to the user.
            if (main?.settingsTab?.DbConnection == null) return;

            try
            {
                LoadCategoryTree();
                RestoreWhitelistCheckboxes();
            }
            catch (Exception ex)
            {
                main?.ShowGlobalProgressError("Fehler beim Laden", ex.Message);
            }
        }

        /// <summary>
        /// Lädt den Kategorie-Baum mit Artikeln und Checkboxen.
        /// </summary>
        private void LoadCategoryTree()
        {
            // Runs one query for all categories and then one query per category for its articles.
            // Categories without articles are left out. An article filed in several categories
            // appears once under each of them, and GetWhitelistedArticleIds removes those
            // duplicates.
            var conn = main?.settingsTab?.DbConnection;
            if (conn == null) return;

            // Same ownership rule as LoadFilterOptions: the finally block closes only a connection
            // opened here.
            bool openedHere = false;
            if (conn.State != System.Data.ConnectionState.Open)
            {
                conn.Open();
                openedHere = true;
            }

            try
            {
                // Set before the rebuild. Clearing and adding checkboxes then triggers no handler,
                // so the whitelist file is not overwritten with an empty list.
                isUpdatingTree = true;
                DesignArticleTree.Items.Clear();

                // Kategorien laden
                var kategorien = new List<(int KatId, string KatName)>();
                string katQuery = @"
                    SELECT k.kKategorie, ISNULL(ks.cName, CAST(k.kKategorie AS NVARCHAR)) AS Name
                    FROM tKategorie k
                    LEFT JOIN tKategorieSprache ks ON ks.kKategorie = k.kKategorie AND ks.kSprache = @kSprache
                    ORDER BY ks.cName";

                using (var cmd = new SqlCommand(katQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The query already replaces a missing name with the key. The IsDBNull
                            // branch does the same on the client side.
                            kategorien.Add((
                                reader.GetInt32(0),
                                reader.IsDBNull(1) ? reader.GetInt32(0).ToString() : reader.GetString(1)
                            ));
                        }
                    }
                }

                int totalArticles = 0;

                foreach (var kat in kategorien)
                {
                    var artikel = new List<(int id, string artNr, string name)>();

                    // Article names come from the Wawi description (platform 1, shop 0) in the
                    // selected language, with the article number as fallback, whatever output
                    // channel is selected.
                    string artQuery = @"
                        SELECT a.kArtikel, a.cArtNr, ISNULL(ab.cName, a.cArtNr) AS Name
                        FROM tKategorieArtikel ka
                        INNER JOIN tArtikel a ON a.kArtikel = ka.kArtikel
                        LEFT JOIN tArtikelBeschreibung ab ON ab.kArtikel = a.kArtikel
                            AND ab.kSprache = @kSprache AND ab.kPlattform = 1 AND ab.kShop = 0
                        WHERE ka.kKategorie = @kKategorie
                        ORDER BY a.cArtNr";

                    using (var cmd = new SqlCommand(artQuery, conn))
                    {
                        cmd.Parameters.AddWithValue("@kSprache", currentKSprache);
                        cmd.Parameters.AddWithValue("@kKategorie", kat.KatId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                artikel.Add((
                                    reader.GetInt32(0),
                                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                                    reader.IsDBNull(2) ? "" : reader.GetString(2)
                                ));
                            }
                        }
                    }

                    // Empty categories get no tree entry at all.
                    if (artikel.Count == 0) continue;

                    // Kategorie-Checkbox
                    var katCheckBox = new CheckBox
                    {
                        Content = $"{kat.KatName} ({artikel.Count})",
                        IsChecked = false,
                        FontSize = 11,
                        FontWeight = System.Windows.FontWeights.SemiBold,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#444")),
                        Tag = kat.KatId
                    };
                    // Both Checked and Unchecked use one handler, which reads IsChecked to decide
                    // the direction.
                    katCheckBox.Checked += CategoryCheckBox_Changed;
                    katCheckBox.Unchecked += CategoryCheckBox_Changed;

                    var katItem = new TreeViewItem
                    {
                        Header = katCheckBox,
                        IsExpanded = false
                    };

                    foreach (var (id, artNr, name) in artikel)
                    {
                        // Tag holds the article key. The whitelist, the restore step and
                        // ExpandTreeToArticle all identify the article through it.
                        var artCheckBox = new CheckBox
                        {
                            Content = artNr + " - " + name,
                            IsChecked = false,
                            FontSize = 10,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555")),
                            Tag = id,
                            ToolTip = $"Artikel-ID: {id}"
                        };
                        artCheckBox.Checked += ArticleCheckBox_Changed;
                        artCheckBox.Unchecked += ArticleCheckBox_Changed;
                        katItem.Items.Add(new TreeViewItem { Header = artCheckBox });
                        totalArticles++;
                    }

                    DesignArticleTree.Items.Add(katItem);
                }

                // Cleared before counting, so the count reflects the finished tree. Every box is
                // still unticked at this point, since RestoreWhitelistCheckboxes runs afterwards.
                isUpdatingTree = false;
                UpdateDesignArticleCount();
                // The button is relabelled, because pressing it again rebuilds the tree.
                LoadTreeButtonText.Text = "Neu laden";
            }
            catch (Exception ex)
            {
                isUpdatingTree = false;
                Logger.WriteLog("Kategorie-Baum-Fehler: " + ex.Message, 1, "", ex, "Methode: LoadCategoryTree", "Klasse: WawiLayoutDesignTab", "");
                // The exception is passed on after logging, so the button handler can show it to
                // the user.
                throw;
            }
            finally
            {
                if (openedHere) conn.Close();
            }
        }

        /// <summary>
        /// Ticking or unticking a category applies the same state to all of its articles. Then it
        /// updates the count and saves the whitelist once.
        /// </summary>
        private void CategoryCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingTree) return;
            if (!(sender is CheckBox cb)) return;

            // The checkbox is the header of a TreeViewItem, so the nearest TreeViewItem above it
            // in the visual tree is the category entry.
            var item = FindParentTreeViewItem(cb);
            if (item == null) return;

            // Alle Kind-Artikel an-/abhaken
            isUpdatingTree = true;
            // Only a real tick counts. An indeterminate category (null) is treated as unchecked
            // for its children.
            bool isChecked = cb.IsChecked == true;
            foreach (var child in item.Items)
            {
                if (child is TreeViewItem tvi && tvi.Header is CheckBox artCb)
                {
                    artCb.IsChecked = isChecked;
                }
            }
            // The guard stays set until every child is done, so ArticleCheckBox_Changed does not
            // fire for each child and recompute the category state.
            isUpdatingTree = false;

            UpdateDesignArticleCount();
            SaveWhitelist();
        }

        /// <summary>
        /// An article tick recomputes the category box from its siblings, then updates the count
        /// and saves the whitelist.
        /// </summary>
        private void ArticleCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingTree) return;
            if (!(sender is CheckBox cb)) return;

            // Eltern-Kategorie ermitteln
            var parentItem = FindParentTreeViewItem(cb)?.Parent as TreeViewItem;
            // The article's TreeViewItem sits in the category item's Items, so its Parent is the
            // category entry, whose header is the category checkbox.
            var catCheckBox = parentItem?.Header as CheckBox;

            if (catCheckBox != null)
            {
                // The guard keeps the category box change from reaching CategoryCheckBox_Changed,
                // which would otherwise copy the category state back onto every article.
                isUpdatingTree = true;
                int total = 0, checkedCount = 0;
                foreach (var child in parentItem.Items)
                {
                    if (child is TreeViewItem tvi && tvi.Header is CheckBox artCb)
                    {
                        total++;
                        if (artCb.IsChecked == true) checkedCount++;
                    }
                }
                // All ticked gives true, none ticked gives false, and anything in between gives
                // null (indeterminate). For example, 3 of 5 ticked shows the category as
                // indeterminate.
                catCheckBox.IsChecked = checkedCount == total ? true : (checkedCount > 0 ? (bool?)null : false);
                isUpdatingTree = false;
            }

            UpdateDesignArticleCount();
            SaveWhitelist();
        }

        /// <summary>
        /// Walks up the visual tree from the checkbox to the first enclosing TreeViewItem. It
        /// returns null if there is none, and the callers then skip their work.
        /// </summary>
        private TreeViewItem FindParentTreeViewItem(CheckBox cb)
        {
            DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(cb);
            while (parent != null && !(parent is TreeViewItem))
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            return parent as TreeViewItem;
        }

        /// <summary>
        /// Ticks every category and article with the guard set, then counts and saves only once
        /// instead of once per box.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            isUpdatingTree = true;
            foreach (TreeViewItem catItem in DesignArticleTree.Items)
            {
                if (catItem.Header is CheckBox catCb) catCb.IsChecked = true;
                foreach (var child in catItem.Items)
                {
                    if (child is TreeViewItem tvi && tvi.Header is CheckBox cb)
                        cb.IsChecked = true;
                }
            }
            isUpdatingTree = false;
            UpdateDesignArticleCount();
            SaveWhitelist();
        }

        /// <summary>
        /// Same as SelectAllButton_Click, with every box unticked, which saves an empty list.
        /// </summary>
        private void SelectNoneButton_Click(object sender, RoutedEventArgs e)
        {
            isUpdatingTree = true;
            foreach (TreeViewItem catItem in DesignArticleTree.Items)
            {
                if (catItem.Header is CheckBox catCb) catCb.IsChecked = false;
                foreach (var child in catItem.Items)
                {
                    if (child is TreeViewItem tvi && tvi.Header is CheckBox cb)
                        cb.IsChecked = false;
                }
            }
            isUpdatingTree = false;
            UpdateDesignArticleCount();
            SaveWhitelist();
        }

        /// <summary>
        /// Collects the keys of ticked articles in tree order and skips duplicates, so an article
        /// listed under two categories is counted and sent once. Category boxes are not read.
        /// </summary>
        private List<int> GetWhitelistedArticleIds()
        {
            var ids = new List<int>();
            foreach (TreeViewItem catItem in DesignArticleTree.Items)
            {
                foreach (var child in catItem.Items)
                {
                    if (child is TreeViewItem tvi && tvi.Header is CheckBox cb
                        && cb.IsChecked == true && cb.Tag is int id && !ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// An empty selection clears the label instead of showing "0 Artikel ausgewählt".
        /// </summary>
        private void UpdateDesignArticleCount()
        {
            var ids = GetWhitelistedArticleIds();
            DesignArticleCount.Text = ids.Count > 0 ? $"{ids.Count} Artikel ausgewählt" : "";
        }

        // ========== SHOP-SEND ==========

        private async void SendToShopButton_Click(object sender, RoutedEventArgs e)
        {
            // Sends the current design in steps. It checks the shop URL, the layout and the
            // licence data, prefers a local template file, posts the design, and after a confirmed
            // success posts the ticked article list. Every outcome ends up in ShopSendStatus.
            string shopUrl = main?.settingsTab?.GetShopUrl() ?? "";
            if (string.IsNullOrEmpty(shopUrl))
            {
                main?.ShowGlobalProgressWarning("Shop-URL fehlt", "Bitte geben Sie die Shop-URL in den Einstellungen ein.");
                return;
            }

            // With "none" there is no template to send, so nothing is posted.
            if (selectedLayoutId == "none")
            {
                main?.ShowGlobalProgressWarning("Kein Layout", "Bitte wählen Sie zuerst ein Layout aus.");
                return;
            }

            string email = "";
            string licenseCode = "";
            // A missing licence file leaves email and code empty, which leads to the "licence
            // missing" warning below. An unreadable file or a missing property ends the send here
            // with an error message.
            try
            {
                if (File.Exists(licensePath))
                {
                    JsonElement license = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(licensePath));
                    email = license.GetProperty("email").GetString() ?? "";
                    licenseCode = license.GetProperty("license_code").GetString() ?? "";
                }
            }
            catch
            {
                main?.ShowGlobalProgressError("Fehler", "Lizenzdaten konnten nicht geladen werden.");
                return;
            }

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(licenseCode))
            {
                main?.ShowGlobalProgressWarning("Lizenz fehlt", "Keine gültigen Lizenzdaten vorhanden.", "Bitte aktivieren Sie zuerst Ihre Lizenz.");
                return;
            }

            LayoutInfo layout = layoutManager.GetLayoutById(selectedLayoutId);
            if (layout == null)
            {
                main?.ShowGlobalProgressError("Fehler", "Layout nicht gefunden.");
                return;
            }

            // Lokales Template bevorzugen, falls vorhanden
            string templateHtml = layout.TemplateHtml;
            try
            {
                // A template.html under the layout's folder in the application data directory
                // replaces the layout's built-in TemplateHtml. Any error reading it keeps the
                // built-in version.
                string templatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "Layouts", layout.Folder, "template.html");
                if (File.Exists(templatePath))
                {
                    templateHtml = File.ReadAllText(templatePath);
                }
            }
            catch
            {
            }

            LayoutColors colors = GetColorsFromUI();
            FontSettings fonts = GetFontsFromUI();
            // Field names are written exactly as given here. The colours and fonts are the
            // current, possibly unsaved, values from the controls.
            var payload = new
            {
                email = email,
                license_code = licenseCode,
                layout_id = layout.Id,
                layout_namespace = layout.Namespace,
                template_html = templateHtml,
                colors = new
                {
                    accent = colors.Accent,
                    background = colors.Background,
                    heroBackground = colors.HeroBackground,
                    cardBackground = colors.CardBackground,
                    heading = colors.Heading,
                    text = colors.Text,
                    border = colors.Border
                },
                fonts = new
                {
                    fontFamily = fonts.FontFamily,
                    sizeH2 = fonts.SizeH2,
                    sizeH3 = fonts.SizeH3,
                    sizeP = fonts.SizeP
                }
            };

            ShopSendStatus.Text = "Sende Design...";
            ShopSendStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888"));
            // Disabled during the request so it cannot be sent twice. The outer finally enables it
            // again on every path.
            SendToShopButton.IsEnabled = false;

            try
            {
                try
                {
                    // The query string is appended to the configured URL as it is, with no check
                    // for a trailing slash or an existing query.
                    string url = shopUrl + "?wcs_api=design";
                    string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false });

                    // A new client for each click, with a 30-second limit. A request that runs
                    // longer ends in TaskCanceledException, reported below as a timeout.
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(30);
                        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                        HttpResponseMessage response = await client.PostAsync(url, content);
                        string responseText = await response.Content.ReadAsStringAsync();

                        if (response.IsSuccessStatusCode)
                        {
                            // A body that is not JSON throws here, and the general catch below
                            // shows the message.
                            JsonElement result = JsonSerializer.Deserialize<JsonElement>(responseText);
                            // The article list is synced only after the shop reports success for
                            // the design. It is skipped when no article is ticked. A failure of
                            // this second request is named in the status line.
                            if (result.TryGetProperty("success", out var successElement) && successElement.GetBoolean())
                            {
                                // Artikel-Whitelist synchronisieren
                                List<int> articleIds = GetWhitelistedArticleIds();
                                bool articlesSynced = false;
                                if (articleIds.Count > 0)
                                {
                                    try
                                    {
                                        var articlesPayload = new
                                        {
                                            email = email,
                                            license_code = licenseCode,
                                            action = "sync",
                                            article_ids = articleIds
                                        };
                                        string articlesUrl = shopUrl + "?wcs_api=design_articles";
                                        var articlesContent = new StringContent(JsonSerializer.Serialize(articlesPayload, new JsonSerializerOptions
                                        {
                                            WriteIndented = false
                                        }), System.Text.Encoding.UTF8, "application/json");
                                        // Reuses the same client. Any exception is swallowed and
                                        // only leaves articlesSynced false, which the status line
                                        // then reports.
                                        articlesSynced = (await client.PostAsync(articlesUrl, articlesContent)).IsSuccessStatusCode;
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Missing fields in the reply show up as empty text in the status
                                // line.
                                string templateId = result.TryGetProperty("template_id", out var templateIdElement)
                                    ? (templateIdElement.GetString() ?? "")
                                    : "";
                                string updatedAt = result.TryGetProperty("updated_at", out var updatedAtElement)
                                    ? (updatedAtElement.GetString() ?? "")
                                    : "";
                                string whitelistInfo = articleIds.Count == 0 ? ""
                                    : articlesSynced ? $" | {articleIds.Count} Artikel auf Whitelist" : " | Artikel-Whitelist nicht übertragen";
                                ShopSendStatus.Text = "Design aktiv im Shop!\nTemplate: " + templateId + whitelistInfo + "\nGespeichert: " + updatedAt;
                                ShopSendStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#28a745"));
                            }
                            else
                            {
                                // The server reported an HTTP success but no success flag. Its
                                // "error" text is shown, or "Unbekannter Fehler" if there is none.
                                string error = result.TryGetProperty("error", out var errorElement) ? errorElement.GetString() : "Unbekannter Fehler";
                                ShopSendStatus.Text = "Fehler: " + error;
                                ShopSendStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc3545"));
                            }
                        }
                        else
                        {
                            // For a failed status code, it uses the JSON "error" field if present.
                            // A non-JSON body, such as an HTML error page for status 500, gives
                            // "HTTP 500". JSON without "error" keeps "Unbekannt".
                            string error = "Unbekannt";
                            try
                            {
                                JsonElement errorJson = JsonSerializer.Deserialize<JsonElement>(responseText);
                                if (errorJson.TryGetProperty("error", out var errorElement))
                                {
                                    error = errorElement.GetString() ?? "Unbekannt";
                                }
                            }
                            catch
                            {
                                error = $"HTTP {(int)response.StatusCode}";
                            }

                            ShopSendStatus.Text = "Fehler: " + error;
                            ShopSendStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc3545"));
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // Reached when the 30-second client timeout runs out.
                    ShopSendStatus.Text = "Zeitüberschreitung - Shop nicht erreichbar.";
                    ShopSendStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc3545"));
                }
                catch (HttpRequestException ex)
                {
                    ShopSendStatus.Text = "Verbindungsfehler: " + ex.Message;
                    ShopSendStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc3545"));
                }
                catch (Exception ex)
                {
                    // Only this general branch writes to the log. Timeouts and connection errors
                    // are shown in the status line only.
                    ShopSendStatus.Text = "Fehler: " + ex.Message;
                    ShopSendStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc3545"));
                    Logger.WriteLog("Shop-Sende-Fehler: " + ex.Message, 1, "", ex, "Methode: SendToShopButton_Click", "Klasse: WawiLayoutDesignTab", "");
                }
            }
            finally
            {
                // Runs after every return and exception inside the outer try, so the button never
                // stays disabled.
                SendToShopButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Overwrites the file with the full current list of ticked keys. Any write error is
        /// swallowed, so ticking still works without a stored copy.
        /// </summary>
        private void SaveWhitelist()
        {
            try
            {
                var ids = GetWhitelistedArticleIds();
                var json = JsonSerializer.Serialize(ids);
                File.WriteAllText(WhitelistPath, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A missing file, unreadable content or a JSON null all give an empty list.
        /// </summary>
        private List<int> LoadWhitelist()
        {
            try
            {
                if (File.Exists(WhitelistPath))
                {
                    var json = File.ReadAllText(WhitelistPath);
                    return JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
                }
            }
            catch (Exception) { }
            return new List<int>();
        }

        /// <summary>
        /// Applies the saved keys to the freshly built tree, where every box starts unticked. Keys
        /// that no longer appear in the tree are ignored. The file is not rewritten here.
        /// </summary>
        private void RestoreWhitelistCheckboxes()
        {
            var ids = LoadWhitelist();
            // An empty or missing list leaves all boxes unticked.
            if (ids.Count == 0) return;

            isUpdatingTree = true;
            foreach (TreeViewItem catItem in DesignArticleTree.Items)
            {
                foreach (var child in catItem.Items)
                {
                    if (child is TreeViewItem tvi && tvi.Header is CheckBox cb
                        && cb.Tag is int id)
                    {
                        // Sets every article box explicitly, so an article listed in several
                        // categories gets the same state in each.
                        cb.IsChecked = ids.Contains(id);
                    }
                }

                // Kategorie-CheckBox aktualisieren
                if (catItem.Header is CheckBox catCb)
                {
                    int total = 0, checkedCount = 0;
                    foreach (var child in catItem.Items)
                    {
                        if (child is TreeViewItem tvi && tvi.Header is CheckBox cb)
                        {
                            total++;
                            if (cb.IsChecked == true) checkedCount++;
                        }
                    }
                    // Same all/some/none rule as ArticleCheckBox_Changed, applied to each category
                    // after its articles are set.
                    catCb.IsChecked = checkedCount == total ? true
                        : (checkedCount > 0 ? (bool?)null : false);
                }
            }
            isUpdatingTree = false;
            UpdateDesignArticleCount();
        }

        /// <summary>
        /// After a Yes answer, it resets colours, fonts and ticks locally and deletes the stored
        /// whitelist, colour and font files. Then it asks the shop to remove the design. The shop
        /// result is reported in ShopSendStatus.
        /// </summary>
        private async void ResetDesignButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Alle Design-Einstellungen zuruecksetzen und an den Shop senden?\n\n- Farben werden auf Standard zurueckgesetzt\n- Schriften werden auf Shop-Standard zurueckgesetzt\n- Alle Artikel-Haken werden entfernt\n- Das Design wird im Shop entfernt",
                    "Design zuruecksetzen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                try
                {
                    // Disabled during the reset. The outer finally enables it again.
                    ResetDesignButton.IsEnabled = false;

                    // Farben auf Standard
                    var defaultColors = new LayoutColors();
                    // The defaults are the initial values of a new LayoutColors object. The
                    // swatches follow them through UpdateColorPreviews.
                    ColorAccent.Text = defaultColors.Accent;
                    ColorBg.Text = defaultColors.Background;
                    ColorHero.Text = defaultColors.HeroBackground;
                    ColorCard.Text = defaultColors.CardBackground;
                    ColorHeading.Text = defaultColors.Heading;
                    ColorText.Text = defaultColors.Text;
                    ColorBorder.Text = defaultColors.Border;
                    UpdateColorPreviews();

                    // Schriften auf Shop-Standard
                    FontFamilyCombo.SelectedIndex = 0;
                    // Empty size boxes mean no size override, as with the shop default font.
                    FontSizeH2.Text = "";
                    FontSizeH3.Text = "";
                    FontSizeP.Text = "";

                    // Alle Artikel-Haken entfernen
                    isUpdatingTree = true;
                    // The guard keeps the checkbox handlers from saving the whitelist for each
                    // box. The file is deleted just below anyway.
                    foreach (TreeViewItem catItem in DesignArticleTree.Items)
                    {
                        if (catItem.Header is CheckBox catCb) catCb.IsChecked = false;
                        foreach (var child in catItem.Items)
                        {
                            if (((TreeViewItem)child).Header is CheckBox cb)
                                cb.IsChecked = false;
                        }
                    }
                    isUpdatingTree = false;
                    UpdateDesignArticleCount();

                    // Removing the file means a later tree load restores no ticks.
                    if (File.Exists(WhitelistPath))
                    {
                        File.Delete(WhitelistPath);
                    }

                    try
                    {
                        // Deletes the colour and font files in the same application data folder.
                        // Errors here are ignored, so the reset continues.
                        string colorsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "layout-colors.json");
                        string fontsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "layout-fonts.json");
                        if (File.Exists(colorsPath))
                        {
                            File.Delete(colorsPath);
                        }
                        if (File.Exists(fontsPath))
                        {
                            File.Delete(fontsPath);
                        }
                    }
                    catch
                    {
                    }

                    // Replaces whatever the preview showed with the placeholder page.
                    ShowEmptyPreview();

                    string shopUrl = main?.settingsTab?.GetShopUrl() ?? "";
                    // Without a shop URL, the reset stays local and the status line says so.
                    if (string.IsNullOrEmpty(shopUrl))
                    {
                        ShopSendStatus.Text = "Lokal zurueckgesetzt (keine Shop-URL konfiguriert).";
                    }
                    else
                    {
                        try
                        {
                            // Unlike the design send, missing email or licence_code fields do not
                            // stop this request. They are sent as empty strings.
                            string licenseFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "license.json");
                            // Without a license file, no reset request is sent and the status line
                            // says so.
                            if (File.Exists(licenseFile))
                            {
                                string licenseJson = File.ReadAllText(licenseFile);
                                using (JsonDocument licenseDoc = JsonDocument.Parse(licenseJson))
                                {
                                    string email = licenseDoc.RootElement.TryGetProperty("email", out var emailElement)
                                        ? (emailElement.GetString() ?? "")
                                        : "";
                                    string licenseCode = licenseDoc.RootElement.TryGetProperty("license_code", out var codeElement)
                                        ? (codeElement.GetString() ?? "")
                                        : "";

                                    using (var client = new HttpClient())
                                    {
                                        client.Timeout = TimeSpan.FromSeconds(30);
                                        // Trailing slashes are removed before the query string is
                                        // appended. For example, a URL ending in "/shop/" becomes
                                        // ".../shop?wcs_api=design_reset".
                                        string baseUrl = shopUrl.TrimEnd('/');
                                        var content = new StringContent(JsonSerializer.Serialize(new
                                        {
                                            email = email,
                                            license_code = licenseCode
                                        }), System.Text.Encoding.UTF8, "application/json");

                                        HttpResponseMessage response = await client.PostAsync(baseUrl + "?wcs_api=design_reset", content);
                                        if (response.IsSuccessStatusCode)
                                        {
                                            ShopSendStatus.Text = "Design erfolgreich im Shop zurueckgesetzt.";
                                        }
                                        else
                                        {
                                            string responseText = await response.Content.ReadAsStringAsync();
                                            // Shows both the status code name and the raw response
                                            // body.
                                            ShopSendStatus.Text = $"Fehler beim Zuruecksetzen: {response.StatusCode} - {responseText}";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ShopSendStatus.Text = "Lokal zurueckgesetzt (keine Lizenzdatei, Shop nicht zurueckgesetzt).";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Covers a bad licence file, a timeout and connection errors. The
                            // local reset has already happened at this point.
                            ShopSendStatus.Text = "Shop-Reset fehlgeschlagen: " + ex.Message;
                        }
                    }

                    // The toast appears once the local reset is done, whatever the status line
                    // says about the shop.
                    main?.ShowToastSuccess("Design zurückgesetzt.");
                }
                catch (Exception ex)
                {
                    // Reached only by errors from the local steps, for example deleting the
                    // whitelist file.
                    main?.ShowGlobalProgressError("Fehler beim Zurücksetzen", ex.Message);
                }
            }
            finally
            {
                // Runs on every path, including the early errors, so the reset button is usable
                // again.
                ResetDesignButton.IsEnabled = true;
            }
        }
    }
}
