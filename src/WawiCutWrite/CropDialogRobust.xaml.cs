/*
 * Shows a WPF crop dialog in which the user places a crop frame over an image, pans the image with
 * the right mouse button and zooms it with the slider or mouse wheel, then renders the framed area
 * into a new bitmap. A frame comes either from a preset button or from a left-drag on the canvas,
 * and its handles and body support resizing and moving. The shared factor _viewScale maps both
 * source and output pixels to canvas units, while _imageZoom and the image centre only affect how
 * the image sits under the frame. On Apply, the frame's canvas rectangle is converted into
 * source-pixel coordinates, drawn at the chosen output size over an optional background colour,
 * and exposed through public properties together with the chosen format settings. Those settings
 * are read from a JSON preferences file in the constructor before the background and save-option
 * controls are set up, and written back only on Apply.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Collections.Generic;

namespace BelnoTo.WawiCutWrite
{
    public partial class CropDialogRobust : Window
    {
        /// <summary>
        /// Target size in pixels of the result; 0 in both means no frame exists, and UpdateDisplay
        /// shows placeholder dashes in that case. For drawn or resized frames the size is derived
        /// from canvas units, e.g. a frame 300 canvas units wide at a _viewScale of 0.3 yields 1000
        /// px.
        /// </summary>
        private int _outputWidth = 0;
        private int _outputHeight = 0;

        /// <summary>
        /// Source bitmap passed in by the caller; it is shown in the canvas and read again in
        /// CreateCroppedImage, but never written to.
        /// </summary>
        private BitmapImage _originalImage;
        private Canvas _canvas;
        private Image _imageControl;

        /// <summary>
        /// Canvas units per pixel at 100 % zoom, used both for the image (PixelWidth * _viewScale *
        /// _imageZoom) and for the frame (_outputWidth * _viewScale), so at zoom 100 a 1000 px
        /// preset frame covers 1000 source pixels.
        /// </summary>
        private double _viewScale = 1.0;

        /// <summary>Zugeschnittenes Ergebnisbild</summary>
        public BitmapImage CroppedImage { get; private set; }

        /// <summary>Ob der Dialog mit Übernehmen beendet wurde</summary>
        public bool CropDialogResult { get; private set; }

        /// <summary>Gespeicherter Output-Hintergrund (null = Transparent, Default)</summary>
        public Color? OutputBackgroundColor { get; private set; } = null;

        /// <summary>Ob der Freistellungs-Dialog aktiv ist (zeigt Hintergrund-Optionen)</summary>
        private bool _isFreigestellt = false;

        /// <summary>Ob das Quellbild WebP war – steuert Sichtbarkeit der WebP-Speicheroption</summary>
        private bool _sourceIsWebP = false;

        /// <summary>Verhindert Endlosschleife bei programmatischen Format-Wechseln</summary>
        private bool _suppressFormatEvents = false;

        /// <summary>Aktueller Hintergrund-Farbwert (nur relevant wenn _isTransparentBg == false)</summary>
        private Color _currentBgColor = Color.FromRgb(255, 255, 255);

        /// <summary>Gibt an ob transparenter Hintergrund gewählt ist</summary>
        private bool _isTransparentBg = false;

        /// <summary>Visual-Elemente für Hintergrunfarb-Darstellung (hinter dem Bild)</summary>
        private Rectangle _checkerboardRect;
        /// <summary>
        /// Both rectangles lie under the image and are resized with it in UpdateImageDisplay;
        /// ClearSelectionCompletely skips them by reference when it removes the frame and handles.
        /// </summary>
        private Rectangle _backgroundColorRect;

        /// <summary>Ausgewähltes Ausgabeformat: "png", "jpeg", "webp"</summary>
        public string OutputFormat { get; private set; } = "png";

        /// <summary>JPEG-Qualität (10–100), wird bei anderen Formaten ignoriert</summary>
        public int OutputJpegQuality { get; private set; } = 90;

        /// <summary>Ob WebP beim Speichern automatisch zu PNG konvertiert werden soll</summary>
        public bool OutputConvertWebPToPng { get; private set; } = true;

        /// <summary>Aktuell im Dialog gewähltes Format</summary>
        private string _selectedFormat = "png";

        /// <summary>Aktuell im Dialog gewählte JPEG-Qualität</summary>
        private int _jpegQuality = 90;

        /// <summary>Dateipfad für gespeicherte Crop-Einstellungen</summary>
        private static readonly string _preferencesPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WawiCut", "crop_preferences.json");

        /// <summary>
        /// The crop frame; null means no frame. Its Canvas.Left/Top and Width/Height are the only
        /// record of where the crop lies, and ApplyButton_Click reads them directly.
        /// </summary>
        private Rectangle _selectionRectangle;
        /// <summary>
        /// Slider value divided by 100; it scales the image only, so zooming changes how many
        /// source pixels fall inside the unchanged frame and never the output size.
        /// </summary>
        private double _imageZoom = 1.0;
        /// <summary>
        /// Canvas size set in CreateCanvasContent; the frame is clamped to 0..width and 0..height
        /// while it is drawn, moved or resized.
        /// </summary>
        private double _canvasWidth;
        private double _canvasHeight;
        /// <summary>
        /// Always filled in the order nw, n, ne, e, se, s, sw, w by CreateResizeHandles;
        /// UpdateResizeHandles repositions by index and depends on that order and a count of eight.
        /// </summary>
        private List<Rectangle> _resizeHandles = new List<Rectangle>();

        /// <summary>
        /// True for frames created by a preset button (blue stroke and handles); ResizeSelection
        /// turns it off and switches to the orange colour.
        /// </summary>
        private bool _isPresetSelection = false;
        private string _currentPresetName = "";
        /// <summary>
        /// The drag flags below are tested in MouseMove in the order resize, move frame, draw
        /// frame, pan image, so only the first set flag is acted on.
        /// </summary>
        private bool _isSelecting = false;
        private bool _isResizing = false;
        private bool _isMovingSelection = false;
        private bool _isMovingImage = false;
        /// <summary>
        /// Pointer position from the previous processed move, in canvas coordinates; moving the
        /// frame and panning use the difference to it.
        /// </summary>
        private Point _lastMousePosition;
        /// <summary>
        /// Fixed corner of a frame being drawn; the opposite corner follows the pointer.
        /// </summary>
        private Point _selectionStartPoint;
        /// <summary>
        /// Tag of the grabbed handle, e.g. "se", which selects the edges ResizeSelection moves.
        /// </summary>
        private string _resizeDirection = "";
        private Rectangle _activeHandle = null;

        /// <summary>
        /// Canvas point the image is centred on; zooming rescales around it and panning shifts it,
        /// so the image never jumps when the zoom changes.
        /// </summary>
        private double _imageCenterX;
        private double _imageCenterY;

        // Mouse debounce
        private DateTime _lastMouseDown = DateTime.MinValue;
        /// <summary>
        /// A left press within 30 ms of the previous one is ignored; MouseMove uses its own 16 ms
        /// limit instead of this constant.
        /// </summary>
        private DateTime _lastMouseMove = DateTime.MinValue;
        private const int MOUSE_DEBOUNCE_MS = 30;

        /// <summary>
        /// Builds the dialog state except the canvas, which needs the real window size and is
        /// created in CropDialog_Loaded.
        /// </summary>
        public CropDialogRobust(BitmapImage originalImage, bool isFreigestellt = false, bool sourceIsWebP = false)
        {
            _originalImage = originalImage;
            _isFreigestellt = isFreigestellt;
            _sourceIsWebP = sourceIsWebP;
            // Must precede InitializeWindow, which writes to OriginalImageInfo, and
            // LoadCropPreferences, which may set ConvertWebPCheckBox.
            InitializeComponent();

            InitializeWindow();
            CreatePresetButtons();
            // Runs before the two UI initialisers because they display _currentBgColor,
            // _selectedFormat and _jpegQuality as loaded from the file.
            LoadCropPreferences();
            InitializeBackgroundColorUI();
            InitializeSaveOptionsUI();
        }

        /// <summary>
        /// Sizes the window to 90 % of the primary screen and puts the source pixel size into the
        /// title and info label.
        /// </summary>
        private void InitializeWindow()
        {
            this.Width = SystemParameters.PrimaryScreenWidth * 0.9;
            this.Height = SystemParameters.PrimaryScreenHeight * 0.9;
            this.Title = $"Bild zuschneiden - Original: {_originalImage.PixelWidth} × {_originalImage.PixelHeight} px";
            string fmtSuffix = _sourceIsWebP ? " (WebP)" : "";
            OriginalImageInfo.Content = $"🖼️ Original: {_originalImage.PixelWidth} × {_originalImage.PixelHeight} px{fmtSuffix}";
            
            // Explizit MainWindow als Eltern setzen für korrekte Zentrierung
            try
            {
                // ApplyButton_Click reports errors through Owner cast to MainWindow; without an
                // owner those messages are skipped by the null-conditional call.
                if (Application.Current?.MainWindow != null)
                {
                    this.Owner = Application.Current.MainWindow;
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the dialog still opens, just without an owner.
                Logging.Logger.WriteLog($"CropDialogRobust: Fehler beim Setzen des Owners: {ex.Message}", 1, "", ex, "", "", "");
            }
        }

        private void CreatePresetButtons()
        {
            // Four square sizes, each with its own button colour; the colour is cosmetic, while
            // the width and height go to ApplyPreset.
            var presets = new[]
            {
                new { Width = 500, Height = 500, Label = "500×500", Color = Color.FromRgb(52, 152, 219) },
                new { Width = 1000, Height = 1000, Label = "1000×1000", Color = Color.FromRgb(46, 204, 113) },
                new { Width = 1500, Height = 1500, Label = "1500×1500", Color = Color.FromRgb(155, 89, 182) },
                new { Width = 2000, Height = 2000, Label = "2000×2000", Color = Color.FromRgb(231, 76, 60) }
            };

            // Each preset becomes one Border appended to PresetPanel in array order.
            foreach (var preset in presets)
            {
                Border presetBorder = CreatePresetButton(preset.Width, preset.Height, preset.Label, preset.Color);
                PresetPanel.Children.Add(presetBorder);
            }
        }

        /// <summary>
        /// The button itself is transparent, so the coloured Border behind it provides the visible
        /// fill and rounded corners; hovering swaps the Border brush.
        /// </summary>
        private Border CreatePresetButton(int width, int height, string label, Color color)
        {
            Button button = new Button
            {
                Width = 120,
                Height = 38,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Content = "📐 " + label
            };

            Border border = new Border
            {
                Background = new SolidColorBrush(color),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(5, 2, 5, 2),
                Child = button
            };

            // The lambda captures this preset's width, height and label, so each button applies
            // its own size.
            button.Click += (s, e) => {
                ApplyPreset(width, height, label);
            };

            // WICHTIG: Immer die neue originalColor für Hover verwenden
            var originalBrush = new SolidColorBrush(color);
            // Darkens each channel by 30 and floors it at 0 before the byte cast, e.g. (52, 152,
            // 219) becomes (22, 122, 189).
            var hoverBrush = new SolidColorBrush(Color.FromRgb(
                (byte)Math.Max(0, color.R - 30),
                (byte)Math.Max(0, color.G - 30),
                (byte)Math.Max(0, color.B - 30)
            ));

            border.MouseEnter += (s, e) => {
                border.Background = hoverBrush;
            };

            border.MouseLeave += (s, e) => {
                border.Background = originalBrush;
            };

            return border;
        }
        /// <summary>
        /// Replaces any frame with one of the preset size. CalculateViewScale must run before
        /// CreateSelectionRectangle, because the frame's canvas size is _outputWidth * _viewScale;
        /// the image is then moved so its centre lies under the frame centre, which also redraws it
        /// at the new scale.
        /// </summary>
        private void ApplyPreset(int width, int height, string name)
        {
            ClearSelectionCompletely();
            _outputWidth = width;
            _outputHeight = height;
            _isPresetSelection = true;
            _currentPresetName = name;
            CalculateViewScale();
            CreateSelectionRectangle(true);
            CenterImageUnderSelection();
            UpdateDisplay();
        }

        /// <summary>
        /// Rebuilds the whole canvas and is called on load and on each resize. Children are added
        /// checkerboard, background colour, image, so the frame and handles added later lie on top;
        /// image panning is reset to the canvas centre while _imageZoom is kept.
        /// </summary>
        private void CreateCanvasContent()
        {
            CanvasContainer.Children.Clear();

            // Uses ActualWidth/ActualHeight once layout has produced plausible values, otherwise
            // the requested Width/Height, less fixed margins; e.g. a window 1728 × 972 gives a
            // canvas of 1688 × 682.
            _canvasWidth = this.ActualWidth > 100 ? this.ActualWidth - 40 : this.Width - 40;
            _canvasHeight = this.ActualHeight > 200 ? this.ActualHeight - 290 : this.Height - 290;

            // Fallback sizes keep the canvas usable when the window is too small for the
            // subtracted margins.
            if (_canvasWidth <= 0)
                _canvasWidth = 800;
            if (_canvasHeight <= 0)
                _canvasHeight = 500;

            // Scrolling is switched off; together with ClipToBounds on the canvas, image parts
            // panned outside the canvas are cut off rather than scrolled to.
            ScrollViewer scrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Margin = new Thickness(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                BorderThickness = new Thickness(1)
            };

            _canvas = new Canvas
            {
                Background = Brushes.Transparent,
                Width = _canvasWidth,
                Height = _canvasHeight,
                ClipToBounds = true
            };

            // Handlers are attached to the new canvas on every rebuild, since the old canvas is
            // discarded with CanvasContainer's children.
            _canvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
            _canvas.MouseRightButtonDown += Canvas_MouseRightButtonDown;
            _canvas.MouseMove += Canvas_MouseMove;
            _canvas.MouseLeftButtonUp += Canvas_MouseLeftButtonUp;
            _canvas.MouseRightButtonUp += Canvas_MouseRightButtonUp;
            _canvas.MouseLeave += Canvas_MouseLeave;
            _canvas.MouseWheel += Canvas_MouseWheel;

            scrollViewer.Content = _canvas;
            CanvasContainer.Children.Add(scrollViewer);

            // Checkerboard UNTER dem Bild (zeigt durch transparente Bereiche)
            _checkerboardRect = new Rectangle
            {
                Fill = CreateCheckerboardBrush(),
                IsHitTestVisible = false
            };
            _canvas.Children.Add(_checkerboardRect);

            // Hintergrundfarb-Rechteck ANZEIGE-TEXTUR für das freigestellte Bild
            // Nur Farbe oder transparent - macht den Hintergrund sichtbar als Farbe
            _backgroundColorRect = new Rectangle
            {
                Fill = _isTransparentBg
                    ? Brushes.Transparent
                    : new SolidColorBrush(_currentBgColor),
                IsHitTestVisible = false
            };
            _canvas.Children.Add(_backgroundColorRect);

            _imageControl = new Image
            {
                Source = _originalImage,
                Stretch = Stretch.Uniform
            };
            _canvas.Children.Add(_imageControl);

            // Starts the image centred on the canvas; any earlier panning is not carried over.
            _imageCenterX = _canvasWidth / 2;
            _imageCenterY = _canvasHeight / 2;

            // Scale first, then image geometry from that scale, then the labels that read it.
            CalculateViewScale();
            UpdateImageDisplay();
            UpdateDisplay();
        }

        /// <summary>
        /// Two cases share one field. With a frame, the frame must fit into 60 % of the canvas,
        /// clamped to 0.05..2: canvas 1000 × 600 with a 1000 × 1000 frame gives min(0.6, 0.36) =
        /// 0.36, a 360-unit frame. Without a frame the image must fit into 80 %, clamped to 0.05..1
        /// so it is never enlarged: a 4000 × 3000 image gives min(0.2, 0.16) = 0.16.
        /// </summary>
        private void CalculateViewScale()
        {
            if (_outputWidth > 0 && _outputHeight > 0)
            {
                double availWidth = _canvasWidth * 0.6;
                double availHeight = _canvasHeight * 0.6;

                double scaleByWidth = availWidth / _outputWidth;
                double scaleByHeight = availHeight / _outputHeight;

                _viewScale = Math.Min(scaleByWidth, scaleByHeight);
                _viewScale = Math.Max(0.05, Math.Min(2.0, _viewScale));
            }
            else
            {
                double scaleByWidth = _canvasWidth * 0.8 / _originalImage.PixelWidth;
                double scaleByHeight = _canvasHeight * 0.8 / _originalImage.PixelHeight;
                _viewScale = Math.Min(scaleByWidth, scaleByHeight);
                _viewScale = Math.Max(0.05, Math.Min(1.0, _viewScale));
            }
        }

        /// <summary>
        /// Sizes the image as pixels × _viewScale × _imageZoom and places it so its centre stays at
        /// _imageCenterX/Y; the null guard covers calls before the canvas exists.
        /// </summary>
        private void UpdateImageDisplay()
        {
            if (_imageControl == null || _canvas == null) return;

            double scaledWidth = _originalImage.PixelWidth * _viewScale * _imageZoom;
            double scaledHeight = _originalImage.PixelHeight * _viewScale * _imageZoom;

            _imageControl.Width = scaledWidth;
            _imageControl.Height = scaledHeight;

            // With centre 500 and a scaled width of 640, the image's left edge lands at 180.
            double x = _imageCenterX - (scaledWidth / 2);
            double y = _imageCenterY - (scaledHeight / 2);

            Canvas.SetLeft(_imageControl, x);
            Canvas.SetTop(_imageControl, y);

            // Update checkerboard & background color rect synchron mit dem Bild
            if (_checkerboardRect != null)
            {
                _checkerboardRect.Width = scaledWidth;
                _checkerboardRect.Height = scaledHeight;
                Canvas.SetLeft(_checkerboardRect, x);
                Canvas.SetTop(_checkerboardRect, y);
            }
            if (_backgroundColorRect != null)
            {
                _backgroundColorRect.Width = scaledWidth;
                _backgroundColorRect.Height = scaledHeight;
                Canvas.SetLeft(_backgroundColorRect, x);
                Canvas.SetTop(_backgroundColorRect, y);
            }
        }

        /// <summary>
        /// Moves the image centre to the frame centre and redraws; a missing frame leaves the image
        /// where it is.
        /// </summary>
        private void CenterImageUnderSelection()
        {
            if (_selectionRectangle == null) return;

            double selLeft = Canvas.GetLeft(_selectionRectangle);
            double selTop = Canvas.GetTop(_selectionRectangle);
            double selW = _selectionRectangle.Width;
            double selH = _selectionRectangle.Height;

            _imageCenterX = selLeft + (selW / 2);
            _imageCenterY = selTop + (selH / 2);

            UpdateImageDisplay();
        }

        /// <summary>
        /// Creates a dashed frame of _outputWidth × _outputHeight pixels in canvas units, centred
        /// on the canvas, plus its handles; blue marks a preset and orange a custom size.
        /// </summary>
        private void CreateSelectionRectangle(bool isPreset)
        {
            if (_canvas == null) return;

            double selWidth = _outputWidth * _viewScale;
            double selHeight = _outputHeight * _viewScale;
            // E.g. canvas 1000 wide and a frame 360 wide gives a left edge of 320.
            double selLeft = (_canvasWidth - selWidth) / 2;
            double selTop = (_canvasHeight - selHeight) / 2;

            Color color = isPreset ? Color.FromRgb(52, 152, 219) : Color.FromRgb(255, 140, 0);

            _selectionRectangle = new Rectangle
            {
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 6, 3 },
                Fill = Brushes.Transparent,
                Width = selWidth,
                Height = selHeight
            };

            Canvas.SetLeft(_selectionRectangle, selLeft);
            Canvas.SetTop(_selectionRectangle, selTop);
            _canvas.Children.Add(_selectionRectangle);
            CreateResizeHandles();
        }

        /// <summary>
        /// Removes every Rectangle on the canvas except the two background rectangles, which takes
        /// away the frame and all handles, and resets the output size to 0 and every drag flag.
        /// Panning (_isMovingImage) is left untouched.
        /// </summary>
        private void ClearSelectionCompletely()
        {
            if (_canvas == null) return;
            // Nur Auswahl-Elemente entfernen, nicht Image/Checkerboard/Background
            foreach (var child in _canvas.Children.OfType<Rectangle>().Where(r =>
                r != _checkerboardRect && r != _backgroundColorRect).ToList())
            {
                _canvas.Children.Remove(child);
            }

            // The handle list must be emptied with the canvas children, or UpdateResizeHandles
            // would move rectangles no longer shown.
            _resizeHandles.Clear();
            _selectionRectangle = null;
            _isPresetSelection = false;
            _currentPresetName = "";
            _outputWidth = 0;
            _outputHeight = 0;
            _isSelecting = false;
            _isResizing = false;
            _isMovingSelection = false;
            _activeHandle = null;
            _resizeDirection = "";
        }

        /// <summary>
        /// Places 8 × 8 handles centred on the four corners and four edge midpoints (offset −4 is
        /// half the handle size). Old handles are removed first so repeated calls do not stack
        /// them.
        /// </summary>
        private void CreateResizeHandles()
        {
            foreach (var h in _resizeHandles) _canvas.Children.Remove(h);
            _resizeHandles.Clear();

            if (_selectionRectangle == null) return;

            double left = Canvas.GetLeft(_selectionRectangle);
            double top = Canvas.GetTop(_selectionRectangle);
            double width = _selectionRectangle.Width;
            double height = _selectionRectangle.Height;

            // Handle colour matches the frame: blue for presets, orange otherwise.
            Color color = _isPresetSelection ? Color.FromRgb(52, 152, 219) : Color.FromRgb(255, 140, 0);

            var positions = new[]
            {
                new { X = left - 4, Y = top - 4, Tag = "nw" },
                new { X = left + width/2 - 4, Y = top - 4, Tag = "n" },
                new { X = left + width - 4, Y = top - 4, Tag = "ne" },
                new { X = left + width - 4, Y = top + height/2 - 4, Tag = "e" },
                new { X = left + width - 4, Y = top + height - 4, Tag = "se" },
                new { X = left + width/2 - 4, Y = top + height - 4, Tag = "s" },
                new { X = left - 4, Y = top + height - 4, Tag = "sw" },
                new { X = left - 4, Y = top + height/2 - 4, Tag = "w" }
            };

            foreach (var pos in positions)
            {
                var handle = new Rectangle
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(color),
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    Tag = pos.Tag
                };

                Canvas.SetLeft(handle, pos.X);
                Canvas.SetTop(handle, pos.Y);
                _canvas.Children.Add(handle);
                _resizeHandles.Add(handle);
            }
        }

        /// <summary>
        /// Only moves the existing handles to the frame's current bounds; it needs exactly eight
        /// handles in the order CreateResizeHandles created them, otherwise it does nothing.
        /// </summary>
        private void UpdateResizeHandles()
        {
            if (_selectionRectangle == null || _resizeHandles.Count != 8) return;

            double left = Canvas.GetLeft(_selectionRectangle);
            double top = Canvas.GetTop(_selectionRectangle);
            double width = _selectionRectangle.Width;
            double height = _selectionRectangle.Height;

            var newPositions = new[]
            {
                new Point(left - 4, top - 4),
                new Point(left + width/2 - 4, top - 4),
                new Point(left + width - 4, top - 4),
                new Point(left + width - 4, top + height/2 - 4),
                new Point(left + width - 4, top + height - 4),
                new Point(left + width/2 - 4, top + height - 4),
                new Point(left - 4, top + height - 4),
                new Point(left - 4, top + height/2 - 4)
            };

            for (int i = 0; i < 8; i++)
            {
                Canvas.SetLeft(_resizeHandles[i], newPositions[i].X);
                Canvas.SetTop(_resizeHandles[i], newPositions[i].Y);
            }
        }

        /// <summary>
        /// Refreshes the zoom percentage and the output line. The ZoomLabel guard covers calls made
        /// before the XAML controls exist.
        /// </summary>
        private void UpdateDisplay()
        {
            if (ZoomLabel == null) return;

            // E.g. _imageZoom 1.25 shows "125%".
            int zoomPercent = (int)Math.Round(_imageZoom * 100);
            ZoomLabel.Content = $"{zoomPercent}%";

            // With a frame, shows the pixel size, a preset or hand icon and the crop status;
            // without one, a hint to pick a frame.
            if (_outputWidth > 0 && _outputHeight > 0)
            {
                string status = GetCropStatus();
                string icon = _isPresetSelection ? "📐" : "✋";
                OutputInfoLabel.Content = $"{icon} Ausgabe: {_outputWidth} × {_outputHeight} px  {status}";
            }
            else
            {
                OutputInfoLabel.Content = "📐 Ausgabe: -- × -- px  (Rahmen wählen)";
            }
        }

        /// <summary>
        /// Compares frame and image bounds in canvas coordinates. If the frame lies fully inside
        /// the image the result is a plain crop; otherwise the part outside the image becomes
        /// background or transparency in the output. E.g. image left edge 100 and frame left edge
        /// 80 gives the transparency label.
        /// </summary>
        private string GetCropStatus()
        {
            if (_selectionRectangle == null || _imageControl == null) return "";

            double selLeft = Canvas.GetLeft(_selectionRectangle);
            double selTop = Canvas.GetTop(_selectionRectangle);
            double selRight = selLeft + _selectionRectangle.Width;
            double selBottom = selTop + _selectionRectangle.Height;

            double imgLeft = Canvas.GetLeft(_imageControl);
            double imgTop = Canvas.GetTop(_imageControl);
            double imgRight = imgLeft + _imageControl.Width;
            double imgBottom = imgTop + _imageControl.Height;

            bool fullInsideImage = selLeft >= imgLeft && selTop >= imgTop
                                   && selRight <= imgRight && selBottom <= imgBottom;

            return fullInsideImage ? "• ✂\uFE0F Zuschnitt" : "• 🎨 +Transparenz";
        }

        /// <summary>
        /// Slider percent becomes a factor, e.g. 150 gives 1.5; the image rescales around its
        /// centre while the frame and output size stay as they are.
        /// </summary>
        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ZoomSlider == null || _imageControl == null) return;

            _imageZoom = e.NewValue / 100.0;
            UpdateImageDisplay();
            UpdateDisplay();
        }

        /// <summary>
        /// Setting Value raises ZoomSlider_ValueChanged, which applies the zoom.
        /// </summary>
        private void ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            ZoomSlider.Value = 100;
        }

        /// <summary>
        /// Each wheel event changes the zoom by 10 percentage points whatever the delta size,
        /// clamped to 10..300; assigning Value triggers the normal slider handler.
        /// </summary>
        private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            int zoomChange = e.Delta > 0 ? 10 : -10;
            double newZoom = ZoomSlider.Value + zoomChange;
            ZoomSlider.Value = Math.Max(10, Math.Min(300, newZoom));
        }

        /// <summary>
        /// Decides what a left press starts: a hit handle begins resizing, a hit inside the frame
        /// begins moving it, and anything else discards the frame and starts drawing a new one. The
        /// canvas captures the mouse in each case so moves keep arriving during the drag.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Debounce
            var now = DateTime.Now;
            if ((now - _lastMouseDown).TotalMilliseconds < MOUSE_DEBOUNCE_MS) return;
            _lastMouseDown = now;

            Point mousePos = e.GetPosition(_canvas);
            _lastMousePosition = mousePos;

            // Handles are tested before the frame body because corner and edge handles overlap the
            // frame's bounds; the reverse order would turn handle drags into moves.
            foreach (var handle in _resizeHandles)
            {
                Rect handleBounds = new Rect(
                    Canvas.GetLeft(handle), Canvas.GetTop(handle),
                    handle.Width, handle.Height
                );

                if (handleBounds.Contains(mousePos))
                {
                    _isResizing = true;
                    _activeHandle = handle;
                    _resizeDirection = (string)handle.Tag;
                    _canvas.CaptureMouse();
                    return;
                }
            }

            if (_selectionRectangle != null)
            {
                Rect selectionBounds = new Rect(
                    Canvas.GetLeft(_selectionRectangle),
                    Canvas.GetTop(_selectionRectangle),
                    _selectionRectangle.Width,
                    _selectionRectangle.Height
                );

                if (selectionBounds.Contains(mousePos))
                {
                    _isMovingSelection = true;
                    _canvas.CaptureMouse();
                    _canvas.Cursor = Cursors.SizeAll;
                    return;
                }
            }

            // A press outside the frame and handles replaces the frame. A 1 × 1 orange rectangle
            // at the pointer grows in UpdateManualSelection, and the 1 × 1 output size lets the
            // label show a size immediately.
            ClearSelectionCompletely();
            _isSelecting = true;
            _outputWidth = 1;
            _outputHeight = 1;
            _selectionStartPoint = mousePos;
            _selectionRectangle = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(255, 140, 0)),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 6, 3 },
                Fill = Brushes.Transparent,
                Width = 1,
                Height = 1
            };
            Canvas.SetLeft(_selectionRectangle, mousePos.X);
            Canvas.SetTop(_selectionRectangle, mousePos.Y);
            _canvas.Children.Add(_selectionRectangle);
            _canvas.CaptureMouse();
        }

        /// <summary>
        /// Right-drag pans the image; it is not debounced and does not interact with the frame.
        /// </summary>
        private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isMovingImage = true;
            _lastMousePosition = e.GetPosition(_canvas);
            _canvas.CaptureMouse();
            _canvas.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Routes each move to the active drag. Moves arriving within 16 ms of the last processed
        /// one are dropped; since _lastMousePosition is updated only for processed moves, the next
        /// delta still spans the whole distance and no movement is lost.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Debounce
            var now = DateTime.Now;
            if ((now - _lastMouseMove).TotalMilliseconds < 16) return;
            _lastMouseMove = now;

            Point currentPoint = e.GetPosition(_canvas);

            if (_isResizing && _selectionRectangle != null)
                ResizeSelection(currentPoint);
            else if (_isMovingSelection && _selectionRectangle != null)
                MoveSelection(currentPoint);
            else if (_isSelecting && _selectionRectangle != null)
                UpdateManualSelection(currentPoint);
            else if (_isMovingImage)
                MoveImage(currentPoint);
            else
                UpdateCursor(currentPoint);

            _lastMousePosition = currentPoint;
        }

        /// <summary>
        /// Ends a left drag. A newly drawn frame under 10 canvas units in width or height is
        /// discarded as a mere click; larger frames get their handles only now, so none exist while
        /// drawing.
        /// </summary>
        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isSelecting)
            {
                _isSelecting = false;
                if (_selectionRectangle != null &&
                    (_selectionRectangle.Width < 10 || _selectionRectangle.Height < 10))
                {
                    ClearSelectionCompletely();
                }
                else if (_selectionRectangle != null)
                {
                    CreateResizeHandles();
                }
            }

            // All left-button drag flags are cleared and the capture released, whatever drag was
            // active.
            _isResizing = false;
            _isMovingSelection = false;
            _activeHandle = null;
            _resizeDirection = "";
            _canvas.ReleaseMouseCapture();
            _canvas.Cursor = Cursors.Arrow;
            UpdateDisplay();
        }

        /// <summary>
        /// Ends panning only; the frame is unaffected.
        /// </summary>
        private void Canvas_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isMovingImage = false;
            _canvas.ReleaseMouseCapture();
            _canvas.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Leaving the canvas cancels every drag. A frame being drawn keeps its current size but
        /// skips the size check and handle creation done in Canvas_MouseLeftButtonUp.
        /// </summary>
        private void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isSelecting || _isResizing || _isMovingSelection || _isMovingImage)
            {
                _isSelecting = false;
                _isResizing = false;
                _isMovingSelection = false;
                _isMovingImage = false;
                _canvas.ReleaseMouseCapture();
                _canvas.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Spans the frame between the anchor and the pointer in any direction, clips it to the
        /// canvas and derives the output pixels from canvas units.
        /// </summary>
        private void UpdateManualSelection(Point currentPoint)
        {
            if (_selectionRectangle == null) return;

            double startLeft = _selectionStartPoint.X;
            double startTop = _selectionStartPoint.Y;

            // Min and Abs make dragging up or left work: anchor (300, 200) and pointer (100, 150)
            // give left 100, top 150, size 200 × 50.
            double left = Math.Min(startLeft, currentPoint.X);
            double top = Math.Min(startTop, currentPoint.Y);
            double width = Math.Abs(currentPoint.X - startLeft);
            double height = Math.Abs(currentPoint.Y - startTop);

            // A negative left or top edge is moved to 0 and the overhang subtracted from the size,
            // so the far edge stays under the pointer.
            if (left < 0) { width += left; left = 0; }
            if (top < 0) { height += top; top = 0; }
            width = Math.Min(_canvasWidth - left, width);
            height = Math.Min(_canvasHeight - top, height);

            Canvas.SetLeft(_selectionRectangle, left);
            Canvas.SetTop(_selectionRectangle, top);
            // The drawn rectangle keeps at least 1 unit, while the output size below uses the
            // unclamped width and height.
            _selectionRectangle.Width = Math.Max(1, width);
            _selectionRectangle.Height = Math.Max(1, height);

            // Output follows canvas size, not source pixels: 200 × 100 units at _viewScale 0.25
            // gives 800 × 400 px, whatever the zoom.
            _outputWidth = (int)Math.Round(width / _viewScale);
            _outputHeight = (int)Math.Round(height / _viewScale);

            UpdateDisplay();
        }

        /// <summary>
        /// Shifts the frame by the pointer delta, clamped so the whole frame stays on the canvas;
        /// the output size does not change.
        /// </summary>
        private void MoveSelection(Point currentPoint)
        {
            if (_selectionRectangle == null) return;

            double dx = currentPoint.X - _lastMousePosition.X;
            double dy = currentPoint.Y - _lastMousePosition.Y;

            double newLeft = Canvas.GetLeft(_selectionRectangle) + dx;
            double newTop = Canvas.GetTop(_selectionRectangle) + dy;

            // The upper bound is canvas size minus frame size, so the right or bottom edge can
            // reach the canvas edge but not pass it.
            newLeft = Math.Max(0, Math.Min(_canvasWidth - _selectionRectangle.Width, newLeft));
            newTop = Math.Max(0, Math.Min(_canvasHeight - _selectionRectangle.Height, newTop));

            Canvas.SetLeft(_selectionRectangle, newLeft);
            Canvas.SetTop(_selectionRectangle, newTop);

            UpdateResizeHandles();
            UpdateDisplay();
        }

        /// <summary>
        /// Pans by moving the image centre by the pointer delta; there is no limit, so the image
        /// may be moved fully off the frame or canvas.
        /// </summary>
        private void MoveImage(Point currentPoint)
        {
            double dx = currentPoint.X - _lastMousePosition.X;
            double dy = currentPoint.Y - _lastMousePosition.Y;

            _imageCenterX += dx;
            _imageCenterY += dy;

            UpdateImageDisplay();
            UpdateDisplay();
        }

        /// <summary>
        /// Moves the edges tied to the grabbed handle, keeps each moved edge at least 20 canvas
        /// units from its opposite edge, clamps to the canvas and recomputes the output size from
        /// the new canvas size.
        /// </summary>
        private void ResizeSelection(Point currentPoint)
        {
            if (_selectionRectangle == null) return;

            double left = Canvas.GetLeft(_selectionRectangle);
            double top = Canvas.GetTop(_selectionRectangle);
            double right = left + _selectionRectangle.Width;
            double bottom = top + _selectionRectangle.Height;

            switch (_resizeDirection)
            {
                case "nw":
                    left = Math.Min(currentPoint.X, right - 20);
                    top = Math.Min(currentPoint.Y, bottom - 20);
                    break;
                case "n":
                    top = Math.Min(currentPoint.Y, bottom - 20);
                    break;
                case "ne":
                    // E.g. left 100 and pointer x 110 give right = max(110, 120) = 120, the
                    // 20-unit minimum width.
                    right = Math.Max(currentPoint.X, left + 20);
                    top = Math.Min(currentPoint.Y, bottom - 20);
                    break;
                case "e":
                    right = Math.Max(currentPoint.X, left + 20);
                    break;
                case "se":
                    right = Math.Max(currentPoint.X, left + 20);
                    bottom = Math.Max(currentPoint.Y, top + 20);
                    break;
                case "s":
                    bottom = Math.Max(currentPoint.Y, top + 20);
                    break;
                case "sw":
                    left = Math.Min(currentPoint.X, right - 20);
                    bottom = Math.Max(currentPoint.Y, top + 20);
                    break;
                case "w":
                    left = Math.Min(currentPoint.X, right - 20);
                    break;
            }

            // Canvas clamping runs after the minimum-size rule, so at a canvas edge the frame is
            // cut at the border.
            left = Math.Max(0, left);
            top = Math.Max(0, top);
            right = Math.Min(_canvasWidth, right);
            bottom = Math.Min(_canvasHeight, bottom);

            double width = right - left;
            double height = bottom - top;

            Canvas.SetLeft(_selectionRectangle, left);
            Canvas.SetTop(_selectionRectangle, top);
            _selectionRectangle.Width = width;
            _selectionRectangle.Height = height;

            // Same conversion as when drawing: 480 units at _viewScale 0.36 rounds to 1333 px.
            _outputWidth = (int)Math.Round(width / _viewScale);
            _outputHeight = (int)Math.Round(height / _viewScale);

            // Any resize turns a preset into a custom frame, so the stroke and handles switch to
            // orange and the preset name is dropped.
            _isPresetSelection = false;
            _currentPresetName = "";
            _selectionRectangle.Stroke = new SolidColorBrush(Color.FromRgb(255, 140, 0));

            UpdateResizeHandles();
            UpdateHandleColors();
            UpdateDisplay();
        }

        /// <summary>
        /// Recolours the existing handles instead of recreating them, matching the frame's preset
        /// or custom state.
        /// </summary>
        private void UpdateHandleColors()
        {
            Color color = _isPresetSelection ? Color.FromRgb(52, 152, 219) : Color.FromRgb(255, 140, 0);
            foreach (var handle in _resizeHandles)
                handle.Fill = new SolidColorBrush(color);
        }

        /// <summary>
        /// Hover feedback that follows the same order as Canvas_MouseLeftButtonDown: handle, then
        /// frame body, then empty canvas.
        /// </summary>
        private void UpdateCursor(Point currentPoint)
        {
            foreach (var handle in _resizeHandles)
            {
                Rect handleBounds = new Rect(
                    Canvas.GetLeft(handle), Canvas.GetTop(handle),
                    handle.Width, handle.Height
                );

                if (handleBounds.Contains(currentPoint))
                {
                    // Diagonal handles get diagonal cursors, edge handles the matching straight
                    // ones.
                    _canvas.Cursor = (string)handle.Tag switch
                    {
                        "nw" or "se" => Cursors.SizeNWSE,
                        "ne" or "sw" => Cursors.SizeNESW,
                        "n" or "s" => Cursors.SizeNS,
                        "e" or "w" => Cursors.SizeWE,
                        _ => Cursors.Arrow
                    };
                    return;
                }
            }

            if (_selectionRectangle != null)
            {
                Rect selectionBounds = new Rect(
                    Canvas.GetLeft(_selectionRectangle),
                    Canvas.GetTop(_selectionRectangle),
                    _selectionRectangle.Width,
                    _selectionRectangle.Height
                );

                if (selectionBounds.Contains(currentPoint))
                {
                    _canvas.Cursor = Cursors.SizeAll;
                    return;
                }
            }

            // A cross over empty canvas signals that a press starts a new frame.
            _canvas.Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Converts the frame into source-pixel coordinates, renders the result, publishes the
        /// result and settings, saves the preferences and closes. Without a frame or with a zero
        /// size, only a message is shown and the dialog stays open.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectionRectangle == null || _outputWidth < 1 || _outputHeight < 1)
                {
                    (this.Owner as MainWindow)?.ShowGlobalProgressInfo("Kein Bereich", new string[] { "Bitte wählen Sie zuerst einen Bereich aus." });
                    return;
                }

                double selLeft = Canvas.GetLeft(_selectionRectangle);
                double selTop = Canvas.GetTop(_selectionRectangle);
                double selW = _selectionRectangle.Width;
                double selH = _selectionRectangle.Height;

                double imgX = Canvas.GetLeft(_imageControl);
                double imgY = Canvas.GetTop(_imageControl);
                double imgWidth = _imageControl.Width;
                // Source pixels per canvas unit. The image's width and height come from the same
                // pixel × scale product, so one factor serves both axes: a 4000 px image shown 800
                // units wide gives 5.
                double scaleToOriginal = _originalImage.PixelWidth / imgWidth;

                // Frame position relative to the image's top-left corner; it may be negative or
                // reach past the image, and those parts become background. E.g. frame left 150 and
                // image left 100 give cropX = 50 × 5 = 250.
                double cropX = (selLeft - imgX) * scaleToOriginal;
                double cropY = (selTop - imgY) * scaleToOriginal;
                double cropW = selW * scaleToOriginal;
                double cropH = selH * scaleToOriginal;

                // The output size comes from the frame settings, not from cropW/cropH, so the
                // framed area is rescaled to exactly _outputWidth × _outputHeight.
                CroppedImage = CreateCroppedImage(cropX, cropY, cropW, cropH, _outputWidth, _outputHeight);
                CropDialogResult = true;
                OutputFormat = _selectedFormat;
                OutputJpegQuality = _jpegQuality;
                // A colour is reported only for a cut-out image with an opaque background chosen;
                // every other case reports null.
                OutputBackgroundColor = (_isFreigestellt && !_isTransparentBg)
                    ? _currentBgColor : (Color?)null;
                // An undetermined checkbox state counts as checked.
                OutputConvertWebPToPng = ConvertWebPCheckBox.IsChecked ?? true;
                // Preferences are written only here, so Cancel leaves the stored settings
                // untouched.
                SaveCropPreferences();
                Close();
            }
            catch (Exception ex)
            {
                (this.Owner as MainWindow)?.ShowGlobalProgressError("Fehler beim Zuschneiden", new string[] { ex.Message });
                Logging.Logger.WriteLog("CropDialogRobust: Fehler beim Zuschneiden: " + ex.Message, 1, "", ex, "", "", "");
            }
        }

        /// <summary>
        /// Renders into a 96 DPI Pbgra32 target of the output size, so one drawing unit is one
        /// pixel. The background is filled first, then the source image is scaled so the crop
        /// rectangle covers the whole output, offset and clipped.
        /// </summary>
        private BitmapImage CreateCroppedImage(double cropX, double cropY, double cropW, double cropH,
                                                 int outputWidth, int outputHeight)
        {
            RenderTargetBitmap result = new RenderTargetBitmap(
                outputWidth, outputHeight, 96, 96, PixelFormats.Pbgra32);

            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                // Only a cut-out image with a chosen colour gets an opaque fill; otherwise the
                // base stays transparent, so areas outside the image are transparent in the
                // result.
                if (_isFreigestellt && !_isTransparentBg)
                {
                    // Freigestellt mit gewählter Farbe → Hintergrund mit Farbe
                    dc.DrawRectangle(new SolidColorBrush(_currentBgColor), null, new Rect(0, 0, outputWidth, outputHeight));
                }
                else
                {
                    // Normaler Zuschnitt → Hintergrund transparent
                    dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, outputWidth, outputHeight));
                }

                // Bild-Originalbereich auf Output skalieren (Zuschneiden auf Rahmen-Dimensionen)
                double targetScaleX = outputWidth / cropW;
                double targetScaleY = outputHeight / cropH;
                
                // Shifting by the scaled crop origin puts source pixel (cropX, cropY) at output
                // (0, 0): cropX 250, cropW 1000 and output 500 give scale 0.5 and drawX −125.
                double drawX = -cropX * targetScaleX;
                double drawY = -cropY * targetScaleY;
                // The whole source is drawn at target scale, e.g. 4000 px × 0.5 = 2000 units, and
                // the clip below keeps only the output area.
                double drawW = _originalImage.PixelWidth * targetScaleX;
                double drawH = _originalImage.PixelHeight * targetScaleY;

                // Auf Output-Rect zuschneiden - nur der Bereich im Rahmen wird ausgegeben
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, outputWidth, outputHeight)));
                dc.DrawImage(_originalImage, new Rect(drawX, drawY, drawW, drawH));
                dc.Pop();
            }

            // Rendering happens after the DrawingContext is closed by the using block, when the
            // drawing is complete.
            result.Render(drawingVisual);
            return ConvertToBitmapImage(result);
        }

        /// <summary>
        /// Converts to straight-alpha Bgra32, encodes it as PNG in memory and decodes that into a
        /// BitmapImage. OnLoad reads the stream fully during EndInit, so disposing the stream
        /// afterwards is fine; Freeze makes the image read-only and usable from other threads.
        /// </summary>
        private BitmapImage ConvertToBitmapImage(RenderTargetBitmap renderTarget)
        {
            FormatConvertedBitmap formatted = new FormatConvertedBitmap(
                renderTarget, PixelFormats.Bgra32, null, 0);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(formatted));

            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                ms.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }

        /// <summary>
        /// Closes without setting CroppedImage or saving preferences.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CropDialogResult = false;
            Close();
        }

        /// <summary>
        /// Rebuilds the canvas for the new window size and restores a frame if one existed. Frame
        /// size and preset state are saved first and written back before CalculateViewScale, so the
        /// frame is refitted to the new canvas; frame position and panning are reset to centred,
        /// while the zoom stays.
        /// </summary>
        private void CropDialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before Loaded the canvas does not exist yet and CropDialog_Loaded builds it.
            if (IsLoaded)
            {
                bool needsReload = _outputWidth > 0 && _outputHeight > 0;
                bool wasPreset = _isPresetSelection;
                string presetName = _currentPresetName;
                int oldWidth = _outputWidth;
                int oldHeight = _outputHeight;

                CreateCanvasContent();

                if (needsReload)
                {
                    _outputWidth = oldWidth;
                    _outputHeight = oldHeight;
                    _isPresetSelection = wasPreset;
                    _currentPresetName = presetName;
                    CalculateViewScale();
                    CreateSelectionRectangle(wasPreset);
                    CenterImageUnderSelection();
                    UpdateDisplay();
                }
            }
        }

        /// <summary>
        /// Builds the canvas once the window has an actual size. Screens under 1366 × 768 maximise
        /// the window, which raises SizeChanged and so a rebuild at the larger size.
        /// </summary>
        private void CropDialog_Loaded(object sender, RoutedEventArgs e)
        {
            CreateCanvasContent();
            if (SystemParameters.PrimaryScreenWidth < 1366 || SystemParameters.PrimaryScreenHeight < 768)
                WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Darker green while the pointer is over the Apply button.
        /// </summary>
        private void ApplyButton_MouseEnter(object sender, MouseEventArgs e)
        {
            ApplyButtonBorder.Background = new SolidColorBrush(Color.FromRgb(0, 100, 0));
        }

        /// <summary>
        /// Restores the normal green after the hover.
        /// </summary>
        private void ApplyButton_MouseLeave(object sender, MouseEventArgs e)
        {
            ApplyButtonBorder.Background = new SolidColorBrush(Colors.Green);
        }

        /// <summary>
        /// Darker red while the pointer is over the Cancel button.
        /// </summary>
        private void CancelButton_MouseEnter(object sender, MouseEventArgs e)
        {
            CancelButtonBorder.Background = new SolidColorBrush(Color.FromRgb(139, 0, 0));
        }

        /// <summary>
        /// Restores the normal red after the hover.
        /// </summary>
        private void CancelButton_MouseLeave(object sender, MouseEventArgs e)
        {
            CancelButtonBorder.Background = new SolidColorBrush(Colors.Red);
        }

        /// <summary>
        /// Escape and Enter use the same paths as the Cancel and Apply buttons, including Apply's
        /// check for a frame.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                CancelButton_Click(this, new RoutedEventArgs());
            else if (e.Key == Key.Enter)
                ApplyButton_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// A 16 × 16 white tile with grey 8 × 8 squares in two opposite corners; absolute viewport
        /// units keep the squares 8 units wide however large the filled rectangle is, and Freeze
        /// lets one brush be shared.
        /// </summary>
        private Brush CreateCheckerboardBrush()
        {
            DrawingGroup drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(new GeometryDrawing(
                Brushes.White, null,
                new RectangleGeometry(new Rect(0, 0, 16, 16))));
            SolidColorBrush gray = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            drawingGroup.Children.Add(new GeometryDrawing(
                gray, null,
                new RectangleGeometry(new Rect(0, 0, 8, 8))));
            drawingGroup.Children.Add(new GeometryDrawing(
                gray, null,
                new RectangleGeometry(new Rect(8, 8, 8, 8))));

            DrawingBrush brush = new DrawingBrush
            {
                Drawing = drawingGroup,
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 16, 16),
                ViewportUnits = BrushMappingMode.Absolute
            };
            brush.Freeze();
            return brush;
        }

        // ─── Hintergrundfarb-Auswahl ───────────────────────────────────────────

        private void InitializeBackgroundColorUI()
        {
            // Transparenz-Schachbrett-Brush für den Transparent-Button erstellen
            BgTransparentButton.Background = CreateCheckerboardBrush();

            // Panel-Sichtbarkeit
            BackgroundColorPanel.Visibility = _isFreigestellt ? Visibility.Visible : Visibility.Collapsed;
            // The hex input starts with the saved colour, so its preview applies that colour.
            HexColorInput.Text = $"{_currentBgColor.R:X2}{_currentBgColor.G:X2}{_currentBgColor.B:X2}";
            // Shows the loaded colour in the custom preview next to the hex input.
            UpdateCustomColorPreview();
            // Highlights the button matching the loaded colour or transparency.
            UpdateSelectedColorButton();
        }

        /// <summary>Setzt Hintergrundfarbe; isTransparent=true bedeutet transparent</summary>
        private void SetBackgroundColor(Color color, bool isTransparent)
        {
            // Stores the choice, updates the background rectangle under the image, shows the
            // checkerboard only for a transparent cut-out, and refreshes the highlight and format
            // hint, since the JPEG warning depends on transparency.
            _currentBgColor = color;
            _isTransparentBg = isTransparent;

            if (_backgroundColorRect != null)
                _backgroundColorRect.Fill = isTransparent
                ? Brushes.Transparent
                : new SolidColorBrush(color);

            // Schachbrett nur anzeigen wenn f3r-Freistellung UND Transparenz aktiv
            if (_checkerboardRect != null)
                _checkerboardRect.Visibility = (_isFreigestellt && isTransparent)
                    ? Visibility.Visible : Visibility.Collapsed;

            UpdateSelectedColorButton();
            UpdateFormatDependentUI();
        }

        /// <summary>
        /// Resets all four choices to a thin grey border, then marks one in green. Transparency
        /// wins over any colour, then exact white, then exact black, else the custom preview with
        /// its hex code, e.g. (255, 128, 0) shows "✓ #FF8000".
        /// </summary>
        private void UpdateSelectedColorButton()
        {
            // Guard for calls before the XAML controls exist.
            if (BgSelectionLabel == null) return;

            var grayBrush  = new SolidColorBrush(Colors.Gray);
            var selectedBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));

            // Alle Buttons zurücksetzen
            BgWhiteButton.BorderBrush      = grayBrush;
            BgBlackButton.BorderBrush      = grayBrush;
            BgTransparentButton.BorderBrush = grayBrush;
            BgCustomPreview.BorderBrush    = grayBrush;

            BgWhiteButton.BorderThickness      = new Thickness(1);
            BgBlackButton.BorderThickness      = new Thickness(1);
            BgTransparentButton.BorderThickness = new Thickness(1);
            BgCustomPreview.BorderThickness    = new Thickness(1);

            Border activeBtn;
            string  label;

            if (_isTransparentBg)
            {
                activeBtn = BgTransparentButton;
                label     = "✓ Transparent (PNG)";
            }
            else if (_currentBgColor.R == 255 && _currentBgColor.G == 255 && _currentBgColor.B == 255)
            {
                activeBtn = BgWhiteButton;
                label     = "✓ Weiß";
            }
            else if (_currentBgColor.R == 0 && _currentBgColor.G == 0 && _currentBgColor.B == 0)
            {
                activeBtn = BgBlackButton;
                label     = "✓ Schwarz";
            }
            else
            {
                activeBtn = BgCustomPreview;
                label     = $"✓ #{_currentBgColor.R:X2}{_currentBgColor.G:X2}{_currentBgColor.B:X2}";
            }

            activeBtn.BorderBrush  = selectedBrush;
            activeBtn.BorderThickness = new Thickness(3);
            BgSelectionLabel.Text = label;
        }

        /// <summary>
        /// Updates the preview only for valid text; invalid text leaves the previous preview
        /// colour.
        /// </summary>
        private void UpdateCustomColorPreview()
        {
            if (HexColorInput == null || BgCustomPreview == null) return;
            if (TryParseHexColor(HexColorInput.Text, out Color c))
                BgCustomPreview.Background = new SolidColorBrush(c);
        }

        /// <summary>
        /// Accepts exactly six hex digits after stripping leading '#' characters and builds an
        /// opaque colour. "#FF8000" gives (255, 128, 0); "FFF" fails the length check; non-hex
        /// digits make Convert.ToByte throw, which returns false. On failure the out value is
        /// white.
        /// </summary>
        private bool TryParseHexColor(string hex, out Color color)
        {
            color = Colors.White;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            hex = hex.TrimStart('#');
            if (hex.Length != 6) return false;
            try
            {
                byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                color = Color.FromRgb(r, g, b);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Also writes the hex text so the custom field matches the chosen colour.
        /// </summary>
        private void BgWhite_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetBackgroundColor(Color.FromRgb(255, 255, 255), false);
            HexColorInput.Text = "FFFFFF";
        }

        /// <summary>
        /// Same as white: sets black and mirrors it in the hex field.
        /// </summary>
        private void BgBlack_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetBackgroundColor(Color.FromRgb(0, 0, 0), false);
            HexColorInput.Text = "000000";
        }

        /// <summary>
        /// Keeps the last colour, so switching back to an opaque background or saving the
        /// preferences still has it.
        /// </summary>
        private void BgTransparent_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetBackgroundColor(_currentBgColor, true);
        }

        /// <summary>
        /// The typed colour is applied only when the preview is clicked and the text parses; typing
        /// alone only updates the preview.
        /// </summary>
        private void BgCustomPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (TryParseHexColor(HexColorInput.Text, out Color c))
                SetBackgroundColor(c, false);
        }

        /// <summary>
        /// Red text marks input that does not parse; the preview keeps its last valid colour.
        /// </summary>
        private void HexColorInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TryParseHexColor(HexColorInput.Text, out Color c))
            {
                BgCustomPreview.Background = new SolidColorBrush(c);
                HexColorInput.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                HexColorInput.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        // ─────────────── Speicheroptionen ───────────────

        private void InitializeSaveOptionsUI()
        {
            // WebP-Option nur sichtbar wenn Quellbild WebP war
            WebPFormatOption.Visibility = _sourceIsWebP
                ? Visibility.Visible : Visibility.Collapsed;
            // The WebP conversion checkbox appears only for WebP sources, like the WebP format
            // item.
            ConvertWebPCheckBox.Visibility = _sourceIsWebP
                ? Visibility.Visible : Visibility.Collapsed;

            // Auswahl und Slider aus Preferences übernehmen
            SelectFormatInComboBox(_selectedFormat);
            // Shows the loaded JPEG quality on the slider.
            JpegQualitySlider.Value = _jpegQuality;
            // Sets the quality panel and hint for the loaded format and background.
            UpdateFormatDependentUI();
        }

        /// <summary>
        /// Selects the combo item whose Tag equals the format, considering only visible items, so a
        /// stored "webp" for a non-WebP source falls back. The fallback pairs index 0 with "png".
        /// The suppress flag makes FormatComboBox_SelectionChanged ignore these programmatic
        /// changes.
        /// </summary>
        private void SelectFormatInComboBox(string format)
        {
            _suppressFormatEvents = true;
            for (int i = 0; i < FormatComboBox.Items.Count; i++)
            {
                if (FormatComboBox.Items[i] is ComboBoxItem item &&
                    item.Tag?.ToString() == format &&
                    item.Visibility == Visibility.Visible)
                {
                    FormatComboBox.SelectedIndex = i;
                    _suppressFormatEvents = false;
                    return;
                }
            }
            // Fallback: PNG
            FormatComboBox.SelectedIndex = 0;
            _selectedFormat = "png";
            _suppressFormatEvents = false;
        }

        /// <summary>
        /// Takes the user's choice from the item's Tag and refreshes the format-dependent controls.
        /// </summary>
        private void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFormatEvents) return;
            if (FormatComboBox.SelectedItem is not ComboBoxItem item ||
                item.Tag == null) return;

            _selectedFormat = item.Tag.ToString();   // "png" | "jpeg" | "webp"
            UpdateFormatDependentUI();
        }

        /// <summary>
        /// The cast truncates, e.g. 85.7 becomes 85; the label guard covers events raised while the
        /// XAML loads.
        /// </summary>
        private void JpegQualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (JpegQualityLabel == null) return;
            _jpegQuality = (int)e.NewValue;
            JpegQualityLabel.Text = $"{_jpegQuality}%";
        }

        /// <summary>Sichtbarkeit von Qualitätsslider und Hinweisen je nach Format/Hintergrund anpassen</summary>
        private void UpdateFormatDependentUI()
        {
            // Shows the quality slider only for JPEG. A warning appears only for JPEG with a
            // transparent cut-out; the PNG hint appears only for cut-out images; other formats
            // clear the text.
            if (JpegQualityPanel == null || FormatHintLabel == null) return;

            // Qualitätsslider nur bei JPEG sichtbar
            JpegQualityPanel.Visibility = _selectedFormat == "jpeg"
                ? Visibility.Visible : Visibility.Collapsed;

            // Hinweis wenn JPEG + Transparenz
            bool warnJpegTransparency = _selectedFormat == "jpeg" && _isTransparentBg && _isFreigestellt;
            if (warnJpegTransparency)
            {
                FormatHintLabel.Text = "⚠ JPEG unterstützt keine Transparenz → Weiß wird verwendet";
                FormatHintLabel.Foreground = new SolidColorBrush(
                    Color.FromRgb(255, 183, 77));   // Orange
            }
            else if (_selectedFormat == "png")
            {
                FormatHintLabel.Text = _isFreigestellt
                    ? "PNG mit Transparenz-Unterstützung"
                    : "";
                FormatHintLabel.Foreground = new SolidColorBrush(
                    Color.FromRgb(129, 199, 132));  // Grün
            }
            else
            {
                FormatHintLabel.Text = "";
            }
        }

        // ─────────────── Speichern/Laden der Auswahl ───────────────

        private void SaveCropPreferences()
        {
            // Writes the settings as indented JSON; the property names must match those read in
            // LoadCropPreferences. The colour is saved even when transparency is chosen. Failures
            // are only logged, so Apply still completes.
            try
            {
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_preferencesPath));
                var data = new
                {
                    backgroundColor = $"#{_currentBgColor.R:X2}{_currentBgColor.G:X2}{_currentBgColor.B:X2}",
                    isTransparent = _isTransparentBg,
                    format = _selectedFormat,
                    jpegQuality = _jpegQuality,
                    convertWebP = ConvertWebPCheckBox.IsChecked ?? true
                };
                string json = System.Text.Json.JsonSerializer.Serialize(data,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_preferencesPath, json);
            }
            catch (Exception ex)
            {
                Logging.Logger.WriteLog($"CropPreferences: Fehler beim Speichern: {ex.Message}", 1, "", ex, "", "", "");
            }
        }

        /// <summary>
        /// A missing file keeps the defaults. Each property is optional: invalid hex is ignored,
        /// formats other than png, jpeg and webp are ignored, and quality is clamped to 10..100, so
        /// 150 becomes 100. A value of the wrong JSON type makes its getter throw, which ends
        /// loading with the values read so far and logs the error.
        /// </summary>
        private void LoadCropPreferences()
        {
            try
            {
                if (!File.Exists(_preferencesPath)) return;
                string json = File.ReadAllText(_preferencesPath);
                var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);

                if (doc.TryGetProperty("backgroundColor", out var bgCol))
                {
                    // GetString yields null for a JSON null, which then becomes "FFFFFF";
                    // TryParseHexColor would strip the '#' anyway.
                    string hex = bgCol.GetString()?.TrimStart('#') ?? "FFFFFF";
                    if (TryParseHexColor(hex, out Color c))
                        _currentBgColor = c;
                }
                if (doc.TryGetProperty("isTransparent", out var trans))
                    _isTransparentBg = trans.GetBoolean();

                // Format laden – Fallback: PNG
                if (doc.TryGetProperty("format", out var fmt))
                {
                    string f = fmt.GetString() ?? "png";
                    // Whitelisting keeps _selectedFormat to values the combo box and
                    // UpdateFormatDependentUI know.
                    if (f == "png" || f == "jpeg" || f == "webp") _selectedFormat = f;
                }
                // JPEG-Qualität laden
                if (doc.TryGetProperty("jpegQuality", out var jq))
                    _jpegQuality = Math.Max(10, Math.Min(100, jq.GetInt32()));
                // Sets the checkbox directly, which works because InitializeComponent ran before
                // this method in the constructor.
                if (doc.TryGetProperty("convertWebP", out var convertWebP))
                    ConvertWebPCheckBox.IsChecked = convertWebP.GetBoolean();
            }
            catch (Exception ex)
            {
                // Any read or parse error is only logged; the dialog opens with whatever values
                // are set at that point.
                Logging.Logger.WriteLog($"CropPreferences: Fehler beim Laden: {ex.Message}", 1, "", ex, "", "", "");
            }
        }
    }
}
