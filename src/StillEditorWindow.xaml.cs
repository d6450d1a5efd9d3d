/*
 * WPF window that shows one still frame read from a temporary file, lets the user adjust it with
 * eight sliders grouped into sidebar sections, and saves the result as a JPEG. The sliders are
 * built from a table of parameter definitions. Each change writes into one shared parameter object
 * and re-renders the preview from the untouched original bitmap, which the Skia canvas scales to
 * fit. Show hides the player window, and closing brings it back, deletes the temp file and reports
 * to the host through JSON events. The last saved values are kept process-wide so that a later
 * editor can recall them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SkiaSharp;
using CalroTra.Imaging;
using CalroTra.Services;

namespace CalroTra
{
    public partial class StillEditorWindow : Window
    {
        /// <summary>
        /// Raised with the chosen folder as soon as a save location is picked, before the JPEG is
        /// written, so it fires even when the write then fails.
        /// </summary>
        public event Action<string>? OnSaved;
        /// <summary>
        /// Raised from the closing handler after the player window has been shown again.
        /// </summary>
        public event Action? OnEditorClosed;

        /// <summary>
        /// Static, so it outlives this window: values saved in one editor can be recalled in any
        /// editor opened later in the same process. It stays null until the first save starts.
        /// </summary>
        private static AdjustmentParams? _lastSavedValues;
        /// <summary>
        /// Frame file handed in by the caller. It is deleted on cancel and on every close.
        /// </summary>
        private readonly string _tempImagePath;
        private readonly string _defaultFileName;
        /// <summary>
        /// This field and the next two are passed unchanged into the frame_extracted event.
        /// </summary>
        private readonly string _originalFilePath;
        private readonly double _currentTime;
        private readonly double _fps;
        /// <summary>
        /// Starting folder for the save dialog. Each save replaces it with the folder of the chosen
        /// path.
        /// </summary>
        private string _lastDir;
        private readonly Window _playerWindow;

        /// <summary>
        /// Decoded once and never modified. Every preview and the saved image are rendered from it,
        /// so adjustments do not compound.
        /// </summary>
        private SKBitmap? _originalBitmap;
        /// <summary>
        /// Owned by the window: each re-render disposes the old one and replaces it.
        /// </summary>
        private SKBitmap? _previewBitmap;
        private Button? _saveButton;
        private Button? _recallButton;
        // True from the start of a save until the editor closes itself after it, so no other
        // close disposes the bitmap the save is still reading.
        private bool _saving;

        /// <summary>
        /// Key ties a definition to its slider, its value label, its reset button Tag and the
        /// matching case in SetParamValue. Group must be one of the three sections BuildSidebar
        /// walks, or no slider is ever created for it.
        /// </summary>
        private record ParamDef(string Name, string Key, string Group, double Min, double Max, double DefaultVal);

        /// <summary>
        /// The order here is the order in which sliders appear within each section. DefaultVal is
        /// both a slider's starting value and its reset target.
        /// </summary>
        private readonly ParamDef[] _paramDefs = new ParamDef[]
        {
            new("露出",      "exposure",     "Light", -3.0, 3.0, 0.0),
            new("ブライトネス", "brightness",  "Light", -0.5, 0.5, 0.0),
            new("コントラスト", "contrast",    "Light",  0.0, 3.0, 1.0),
            new("ハイライト", "highlight",  "Light",  0.0, 1.0, 1.0),
            new("シャドウ",   "shadow",     "Light", -1.0, 1.0, 0.0),
            new("彩度",      "saturation", "Color",  0.0, 3.0, 1.0),
            new("色温度",    "temperature","Color", 2000.0, 10000.0, 6500.0),
            new("シャープネス","sharpness", "Detail", 0.0, 2.0, 0.0),
        };

        private readonly Dictionary<string, Slider> _sliders = new();
        private readonly Dictionary<string, TextBlock> _valueLabels = new();
        /// <summary>
        /// Written only through SetParamValue when a slider changes. Every preview render reads it,
        /// and each save clones it.
        /// </summary>
        private readonly AdjustmentParams _params = new();

        public StillEditorWindow(string tempImagePath, string defaultFileName,
            string originalFilePath,
            double currentTime, double fps, string lastDir, Window playerWindow)
        {
            _tempImagePath = tempImagePath;
            _defaultFileName = defaultFileName;
            _originalFilePath = originalFilePath;
            _currentTime = currentTime;
            _fps = fps;
            _lastDir = lastDir;
            _playerWindow = playerWindow;
            // InitializeComponent has to run before LoadImage, because the first preview
            // invalidates the canvas it creates.
            InitializeComponent();
            Title = $"スチル編集 — {defaultFileName}";
            // Copies the player's size and position so the editor takes the player's place on
            // screen while the player is hidden.
            Width = playerWindow.Width;
            Height = playerWindow.Height;
            Left = playerWindow.Left;
            Top = playerWindow.Top;
            LoadImage();
            BuildSidebar();
        }

        private void LoadImage()
        {
            try
            {
                using var fs = File.OpenRead(_tempImagePath);
                // SKBitmap.Decode returns null for data it cannot decode. UpdatePreview then
                // returns early and the canvas stays black.
                _originalBitmap = SKBitmap.Decode(fs);
                UpdatePreview();
            }
            catch (Exception ex)
            {
                // Load failures are reported to the host, but the constructor goes on and the
                // window still opens without an image.
                JsonProtocol.SendError($"Failed to load image: {ex.Message}");
            }
        }

        private void BuildSidebar()
        {
            var sidebar = SidebarPanel;

            var groups = new[] { "Light", "Color", "Detail" };
            foreach (var group in groups)
            {
                sidebar.Children.Add(new TextBlock
                {
                    Text = group,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = BrushFromHex("#8C8C8C"),
                    Margin = new Thickness(0, 4, 0, 2)
                });
                sidebar.Children.Add(new Border
                {
                    Height = 1,
                    Background = BrushFromHex("#404040"),
                    Margin = new Thickness(0, 0, 0, 4)
                });

                // Definitions are filtered per group, so each slider is created once, under its
                // own heading.
                foreach (var pd in _paramDefs.Where(p => p.Group == group))
                {
                    var labelRow = new Grid();
                    labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var nameLabel = new TextBlock
                    {
                        Text = pd.Name,
                        FontSize = 11,
                        Foreground = BrushFromHex("#AAAAAA"),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(nameLabel, 0);
                    labelRow.Children.Add(nameLabel);

                    // Temperature shows whole numbers such as 6500; the other values show two
                    // decimals such as 1.00.
                    var valueFormat = pd.Key == "temperature" ? "F0" : "F2";
                    var valLabel = new TextBlock
                    {
                        Text = pd.DefaultVal.ToString(valueFormat),
                        FontSize = 10,
                        Foreground = BrushFromHex("#B3B3B3"),
                        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 4, 0),
                        MinWidth = 40,
                        TextAlignment = TextAlignment.Right
                    };
                    Grid.SetColumn(valLabel, 1);
                    labelRow.Children.Add(valLabel);
                    // Kept by key so that Slider_ValueChanged can update this label's text.
                    _valueLabels[pd.Key] = valLabel;

                    var resetButton = new Button
                    {
                        Content = "↺",
                        FontSize = 10,
                        Foreground = BrushFromHex("#808080"),
                        Background = System.Windows.Media.Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(2),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Tag = pd.Key
                    };
                    // The button's Tag carries the parameter key to ResetSingle_Click.
                    resetButton.Click += ResetSingle_Click;
                    Grid.SetColumn(resetButton, 2);
                    labelRow.Children.Add(resetButton);

                    sidebar.Children.Add(labelRow);

                    // Value is set in the initializer before ValueChanged is subscribed, so
                    // building the sidebar triggers no re-render.
                    var slider = new Slider
                    {
                        Minimum = pd.Min,
                        Maximum = pd.Max,
                        Value = pd.DefaultVal,
                        IsSnapToTickEnabled = false,
                        TickFrequency = 0,
                        Margin = new Thickness(0, 0, 0, 6),
                        Tag = pd.Key
                    };
                    slider.ValueChanged += Slider_ValueChanged;
                    slider.PreviewMouseWheel += Slider_MouseWheel;
                    _sliders[pd.Key] = slider;
                    sidebar.Children.Add(slider);
                }
            }

            sidebar.Children.Add(new Border { Height = 8 });

            _saveButton = new Button { Content = "保存", FontSize = 12, FontWeight = FontWeights.Medium, Height = 32 };
            // IsDefault makes Enter trigger a save. IsCancel on the cancel button below makes
            // Escape click it.
            _saveButton.IsDefault = true;
            _saveButton.Click += SaveImage_Click;
            sidebar.Children.Add(_saveButton);

            sidebar.Children.Add(new Border { Height = 8 });

            _recallButton = new Button { Content = "前回呼び出し", FontSize = 11, Height = 26 };
            // Checked only once, while the sidebar is built; a save in this window does not change
            // it.
            _recallButton.IsEnabled = _lastSavedValues != null;
            _recallButton.Click += RecallLast_Click;
            sidebar.Children.Add(_recallButton);

            sidebar.Children.Add(new Border { Height = 4 });

            var resetAllButton = new Button { Content = "全リセット", FontSize = 11, Height = 26 };
            resetAllButton.Click += ResetAll_Click;
            sidebar.Children.Add(resetAllButton);

            sidebar.Children.Add(new Border { Height = 4 });

            var cancelButton = new Button { Content = "キャンセル", FontSize = 11, Height = 26, Foreground = BrushFromHex("#FF4444") };
            cancelButton.IsCancel = true;
            cancelButton.Click += Cancel_Click;
            sidebar.Children.Add(cancelButton);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Tag holds the parameter key. Every path that moves a slider ends here, including
            // reset, recall and the mouse wheel, so this is the one place where _params, the label
            // and the preview are updated.
            if (sender is not Slider slider || slider.Tag is not string key) return;

            SetParamValue(key, slider.Value);

            var valueFormat = key == "temperature" ? "F0" : "F2";
            if (_valueLabels.TryGetValue(key, out var valLabel))
                valLabel.Text = slider.Value.ToString(valueFormat);
            UpdatePreview();
        }

        private void Slider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not Slider slider) return;
            var range = slider.Maximum - slider.Minimum;
            // Example: temperature spans 8000, so one notch moves it by 80, or by 8 with Shift;
            // exposure spans 6, so one notch moves 0.06, or 0.006.
            var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? range * 0.001 : range * 0.01;
            var delta = step * (e.Delta > 0 ? 1 : -1);
            // Clamped so that repeated notches stop at the slider's limit. Marking the event
            // handled keeps the wheel event from reaching parent controls.
            slider.Value = Math.Clamp(slider.Value + delta, slider.Minimum, slider.Maximum);
            e.Handled = true;
        }

        private void ResetSingle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string key) return;
            // Tags come from _paramDefs, so First always finds a match here.
            var pd = _paramDefs.First(p => p.Key == key);
            // Setting the slider rather than _params lets Slider_ValueChanged update the
            // parameter, label and preview together. If the slider already holds its default, no
            // change event fires.
            if (_sliders.TryGetValue(key, out var slider))
                slider.Value = pd.DefaultVal;
        }

        private void RecallLast_Click(object sender, RoutedEventArgs e)
        {
            if (_lastSavedValues == null) return;

            // Each slider that changes re-renders the preview on its own, so a recall can run up
            // to eight full renders.
            SetSliderValue("exposure", _lastSavedValues.Exposure);
            SetSliderValue("brightness", _lastSavedValues.Brightness);
            SetSliderValue("contrast", _lastSavedValues.Contrast);
            SetSliderValue("highlight", _lastSavedValues.Highlight);
            SetSliderValue("shadow", _lastSavedValues.Shadow);
            SetSliderValue("saturation", _lastSavedValues.Saturation);
            SetSliderValue("temperature", _lastSavedValues.Temperature);
            SetSliderValue("sharpness", _lastSavedValues.Sharpness);
        }

        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var pd in _paramDefs)
                SetSliderValue(pd.Key, pd.DefaultVal);
        }

        private void SetSliderValue(string key, double value)
        {
            if (_sliders.TryGetValue(key, out var slider))
                slider.Value = value;
        }

        private void SetParamValue(string key, double value)
        {
            // Unknown keys fall through the switch and are ignored.
            switch (key)
            {
                case "exposure": _params.Exposure = value; break;
                case "brightness": _params.Brightness = value; break;
                case "contrast": _params.Contrast = value; break;
                case "highlight": _params.Highlight = value; break;
                case "shadow": _params.Shadow = value; break;
                case "saturation": _params.Saturation = value; break;
                case "temperature": _params.Temperature = value; break;
                case "sharpness": _params.Sharpness = value; break;
            }
        }

        private void UpdatePreview()
        {
            if (_originalBitmap == null) return;

            // The previous preview is disposed before the new one is assigned, so only one
            // rendered copy is held at a time.
            _previewBitmap?.Dispose();
            // Rendering always starts from the original bitmap with the full current parameter
            // set.
            _previewBitmap = StillFilters.Apply(_originalBitmap, _params);

            // Only requests a repaint; the drawing itself happens in SkiaCanvas_PaintSurface.
            SkiaCanvas.InvalidateVisual();
        }

        private void SkiaCanvas_PaintSurface(object? sender, SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.Black);

            // Falls back to the original bitmap when no preview exists.
            var bmp = _previewBitmap ?? _originalBitmap;
            if (bmp == null) return;

            var canvasW = e.Info.Width;
            var canvasH = e.Info.Height;
            var imgW = bmp.Width;
            var imgH = bmp.Height;
            // Fits the image inside the canvas while keeping its aspect ratio, then centres it.
            // Example: a 1920×1080 frame on a 1000×500 canvas gives scale min(0.521, 0.463) =
            // 0.463, so it is drawn at 889×500 with offsets 55.5 and 0.
            var scale = Math.Min((float)canvasW / imgW, (float)canvasH / imgH);
            var drawW = imgW * scale;
            var drawH = imgH * scale;
            var offsetX = (canvasW - drawW) / 2f;
            var offsetY = (canvasH - drawH) / 2f;
            canvas.DrawBitmap(bmp, new SKRect(offsetX, offsetY, offsetX + drawW, offsetY + drawH));
        }

        private async void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                FileName = _defaultFileName,
                DefaultExt = ".jpg",
                Filter = "JPEG Image|*.jpg",
                OverwritePrompt = true
            };

            if (!string.IsNullOrEmpty(_lastDir))
                saveDialog.InitialDirectory = _lastDir;

            if (saveDialog.ShowDialog() != true) return;

            var savePath = saveDialog.FileName;
            // Becomes empty if the path has no directory part.
            _lastDir = Path.GetDirectoryName(savePath) ?? "";
            OnSaved?.Invoke(_lastDir);

            // A snapshot of the values at save time, so later slider moves change neither what
            // Recall restores nor what the background render writes.
            _lastSavedValues = _params.Clone();
            var saveParams = _lastSavedValues;

            if (_saveButton != null)
            {
                _saveButton.IsEnabled = false;
                _saveButton.Content = "保存中...";
            }

            // Set before the first await. From here until after the one-second pause below,
            // requests to close the window are refused.
            _saving = true;
            try
            {
                // Filtering, JPEG encoding at quality 95 and the file write all run off the UI
                // thread, so the window keeps repainting meanwhile. File.Create overwrites an
                // existing file, which the dialog has already asked the user to confirm.
                await Task.Run(() =>
                {
                    if (_originalBitmap == null) return;
                    using var filtered = StillFilters.Apply(_originalBitmap, saveParams);

                    using var image = SKImage.FromBitmap(filtered);
                    using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95);
                    using var fileStream = File.Create(savePath);
                    data.SaveTo(fileStream);
                });
            }
            catch (Exception ex)
            {
                // A locked, read-only or full location: the editor stays open so the user can
                // save elsewhere.
                _saving = false;
                JsonProtocol.SendError($"Failed to save image: {ex.Message}");
                if (_saveButton != null)
                {
                    _saveButton.IsEnabled = true;
                    _saveButton.Content = "保存";
                }
                return;
            }

            // Sent only after the write has succeeded. It gives the host the saved path together
            // with the source video path, time and frame rate.
            JsonProtocol.SendEvent("frame_extracted", new Dictionary<string, object?>
            {
                ["path"] = savePath,
                ["originalPath"] = _originalFilePath,
                ["currentTime"] = _currentTime,
                ["fps"] = _fps
            });

            if (_saveButton != null)
                _saveButton.Content = "✓ 完了";
            // Leaves the completion label visible for one second. Close requests in that time are
            // still refused, because _saving stays true.
            await Task.Delay(1000);

            _saving = false;
            CloseEditor();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The temp file is deleted here and again in Window_Closing. The second delete does no
            // harm, because File.Delete does not throw when the file no longer exists.
            Cleanup();
            CloseEditor();
        }

        private void CloseEditor()
        {
            // Window_Closing restores the player and notifies the host, once, on every close path.
            Close();
        }

        private void Cleanup()
        {
            // Any failure, such as the file still being in use, is swallowed so that closing
            // always goes ahead.
            try { File.Delete(_tempImagePath); } catch { }
        }

        /// <summary>
        /// Because this method uses new rather than override, the player is hidden and the host
        /// told only when Show is called through a StillEditorWindow reference. A call through a
        /// plain Window reference shows the editor alone.
        /// </summary>
        public new void Show()
        {
            _playerWindow.Hide();
            JsonProtocol.SendEvent("still_editor_opened");
            base.Show();
            Activate();
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close path, including the title bar and after a save, so the temp
            // frame is always deleted here. The bitmaps are disposed last, after the host is
            // notified. During a save the close waits, since the save closes the editor when done.
            if (_saving)
            {
                e.Cancel = true;
                return;
            }
            Cleanup();
            _playerWindow.Show();
            _playerWindow.Activate();
            JsonProtocol.SendEvent("still_editor_closed");
            OnEditorClosed?.Invoke();
            _previewBitmap?.Dispose();
            _originalBitmap?.Dispose();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape takes the same route as the cancel button: delete the temp frame, then
                // close.
                Cancel_Click(sender, e);
                e.Handled = true;
            }
        }

        private static System.Windows.Media.SolidColorBrush BrushFromHex(string hex)
            => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    }
}
