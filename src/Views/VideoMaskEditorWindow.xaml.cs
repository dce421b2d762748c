/*
 * Edits a projection mask for one media mapping, either as a polygon of normalized points or as an
 * image used as an opacity mask, together with the scale and offset of the media behind it, or a
 * solid screen color in screen mode. The constructor copies the mapping into private working
 * fields, and the Loaded handler pushes them into the controls. Edits mutate those fields and then
 * repaint, mostly through Redraw, which refreshes the preview mask, rebuilds the vertex handles
 * and forwards the state to an optional live projection window. Most edits first push a snapshot
 * onto a bounded undo stack, and the OK handler copies the working fields to the public properties
 * the caller reads. A set of static bitmap helpers separates a region in a guide image and traces
 * its outline into a polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ArtNetMediaBridge.Helpers;
using ArtNetMediaBridge.Models;

namespace ArtNetMediaBridge.Views
{
    public partial class VideoMaskEditorWindow : Window
    {
        /// <summary>
        /// Canvas coordinate space: normalized points are multiplied by these to get canvas pixels,
        /// so (0.5, 0.5) maps to (640, 360), and a mouse position is divided by them to get back to
        /// 0..1.
        /// </summary>
        private const double DesignWidth = 1280;
        private const double DesignHeight = 720;
        /// <summary>
        /// Handles are 20 by 20 ellipses centered on each vertex, so Redraw offsets them by this
        /// radius.
        /// </summary>
        private const double HandleRadius = 10;

        /// <summary>
        /// Working polygon in normalized 0..1 coordinates; its MaskPoint instances are mutated in
        /// place by drags, moves, scaling and rotation, which is why snapshots and outputs clone
        /// them.
        /// </summary>
        private readonly List<MaskPoint> _points;
        /// <summary>
        /// One handle per vertex, in the same order as _points; each handle's Tag holds its vertex
        /// index.
        /// </summary>
        private readonly List<Ellipse> _handles = new();
        private readonly int _screenIndex;
        private readonly string _videoFilePath;
        private readonly bool _isScreenMode;
        private string _screenColor = "#FF000000";
        /// <summary>
        /// Vertex being dragged, or -1 when none; Redraw paints that handle gold.
        /// </summary>
        private int _draggingIndex = -1;
        private bool _insertPointMode;
        /// <summary>
        /// Segment under the cursor, running from vertex i to vertex i+1 with wrap-around, or -1;
        /// drives the GuideLine highlight.
        /// </summary>
        private int _hoverSegmentIndex = -1;
        private bool _previewLoaded;
        /// <summary>
        /// The _isApplying flags are raised while code writes a slider value, so the matching
        /// ValueChanged handler returns at once instead of transforming the mask again or pushing
        /// an undo snapshot.
        /// </summary>
        private bool _isApplyingRotation;
        private bool _isApplyingScale;
        /// <summary>
        /// Baselines for the relative slider logic: polygon rotation and scale are applied as the
        /// change from these values, and in polygon mode they are also what Ok_Click and
        /// UpdateProjectionWindow report.
        /// </summary>
        private double _lastRotationDegrees = 0;
        private double _lastScaleFactor = 1.0;
        private bool _moveMaskMode;
        private bool _draggingWholeMask;
        private bool _magicWandMode;
        private Point _lastCanvasDragPoint;
        private string _guideImagePath = string.Empty;
        private bool _showGuideImage;
        private BitmapSource? _guideBitmap;
        private readonly Stack<EditorSnapshot> _undoStack = new();
        private bool _useImageMask;
        private string _maskImagePath = string.Empty;
        /// <summary>
        /// Image-mask transform: offsets are fractions of the design size (0.1 on X is 128 canvas
        /// pixels), scale is a factor and rotation is in degrees.
        /// </summary>
        private double _maskImageOffsetX;
        private double _maskImageOffsetY;
        private double _maskImageScale = 1.0;
        private double _maskImageRotation;

        /// <summary>
        /// Media transform applied to the preview and sent to the projection; offsets are fractions
        /// of the design size.
        /// </summary>
        private double _videoScale = 1.0;
        private double _videoOffsetX;
        private double _videoOffsetY;
        private bool _isApplyingVideoScale;
        private bool _isApplyingVideoOffset;

        private MaskProjectionWindow? _projectionWindow;

        /// <summary>
        /// Results read by the caller after the dialog closes; Ok_Click copies the final working
        /// state into them, while MaskEnabled and GuideImageOpacity also change during editing.
        /// </summary>
        public bool MaskEnabled { get; private set; }
        public List<MaskPoint> MaskPoints { get; private set; }
        public string GuideImagePath { get; private set; } = string.Empty;
        public double GuideImageOpacity { get; private set; } = 0.45;
        public bool UseImageMask { get; private set; }
        public string MaskImagePath { get; private set; } = string.Empty;
        public double MaskImageOffsetX { get; private set; }
        public double MaskImageOffsetY { get; private set; }
        public double MaskImageScale { get; private set; } = 1.0;
        public double MaskImageRotation { get; private set; }
        public double VideoScale { get; private set; } = 1.0;
        public double VideoOffsetX { get; private set; }
        public double VideoOffsetY { get; private set; }
        public string ScreenColor { get; private set; } = "#FF000000";

        /// <summary>
        /// Copies the mapping into working state; a null mapping yields screen 1, no file, a
        /// disabled mask and the default rectangle. A saved polygon with fewer than three points is
        /// replaced by MaskDefaults.CreateRectangle, and every point is clamped into 0..1 and
        /// copied, so edits never touch the mapping's own list. Non-positive opacity, mask-image
        /// scale and video scale fall back to 0.45, 1.0 and 1.0.
        /// </summary>
        public VideoMaskEditorWindow(MediaMapping mapping)
        {
            InitializeComponent();
            _screenIndex = mapping?.ScreenIndex ?? 1;
            _videoFilePath = mapping?.FilePath ?? string.Empty;
            _isScreenMode = mapping?.MediaType == MediaType.Screen;
            _screenColor = string.IsNullOrWhiteSpace(mapping?.TextBackgroundColor) ? "#FF000000" : mapping!.TextBackgroundColor;
            ScreenColor = _screenColor;
            _points = new List<MaskPoint>();
            _points.AddRange((mapping?.MaskPoints?.Count >= 3 ? mapping.MaskPoints : MaskDefaults.CreateRectangle())
                .Select(p => new MaskPoint(Clamp01(p.X), Clamp01(p.Y))));
            MaskEnabled = mapping?.MaskEnabled ?? false;
            MaskPoints = ClonePoints(_points);
            _guideImagePath = mapping?.MaskGuideImagePath ?? string.Empty;
            GuideImagePath = _guideImagePath;
            GuideImageOpacity = mapping == null || mapping.MaskGuideOpacity <= 0 ? 0.45 : mapping.MaskGuideOpacity;
            _useImageMask = mapping?.UseImageMask ?? false;
            // With no mask image path the guide image path is reused, so a mapping that stored
            // only a guide image can still switch to image mask mode with that picture.
            _maskImagePath = string.IsNullOrWhiteSpace(mapping?.MaskImagePath) ? _guideImagePath : mapping!.MaskImagePath;
            _maskImageOffsetX = mapping?.MaskImageOffsetX ?? 0;
            _maskImageOffsetY = mapping?.MaskImageOffsetY ?? 0;
            _maskImageScale = mapping == null || mapping.MaskImageScale <= 0 ? 1.0 : mapping.MaskImageScale;
            _maskImageRotation = mapping?.MaskImageRotation ?? 0;
            _videoScale = mapping == null || mapping.VideoScale <= 0 ? 1.0 : mapping.VideoScale;
            _videoOffsetX = mapping?.VideoOffsetX ?? 0;
            _videoOffsetY = mapping?.VideoOffsetY ?? 0;
            // Control setup waits for Loaded; the surrounding catch swallows any failure so the
            // window still opens with whatever was applied so far.
            Loaded += (_, _) =>
            {
                try
                {
                    ConfigureScreenModeUi();
                    if (EnableMaskCheckBox != null) EnableMaskCheckBox.IsChecked = MaskEnabled;
                    if (GuideOpacitySlider != null) GuideOpacitySlider.Value = GuideImageOpacity;
                    // The baselines are set before the sliders, so the scale and rotation handlers
                    // see no change from the baseline. A polygon already carries its transform in
                    // its points, so in polygon mode the sliders start at 1.0 and 0.
                    _lastScaleFactor = _useImageMask ? _maskImageScale : 1.0;
                    _lastRotationDegrees = _useImageMask ? _maskImageRotation : 0;
                    if (ScaleSlider != null) ScaleSlider.Value = _lastScaleFactor;
                    if (RotationSlider != null) RotationSlider.Value = _lastRotationDegrees;
                    _showGuideImage = !string.IsNullOrWhiteSpace(_guideImagePath);
                    if (ShowGuideImageCheckBox != null) ShowGuideImageCheckBox.IsChecked = _showGuideImage;
                    ApplyGuideImage();

                    if (PreviewMedia != null)
                    {
                        PreviewMedia.Volume = 0;
                        PreviewMedia.IsMuted = true;
                        // Screen mode shows a colored rectangle instead of media, so both media
                        // elements are hidden and emptied.
                        if (_isScreenMode)
                        {
                            PreviewMedia.Visibility = Visibility.Collapsed;
                            PreviewMedia.Source = null;
                            if (PreviewImage != null)
                            {
                                PreviewImage.Visibility = Visibility.Collapsed;
                                PreviewImage.Source = null;
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(_videoFilePath) && System.IO.File.Exists(_videoFilePath))
                        {
                            // Still images go to PreviewImage with OnLoad caching, which decodes
                            // the whole file during EndInit; freezing makes the bitmap read-only.
                            // A decode failure just hides the image.
                            if (MediaFileHelper.IsImageFile(_videoFilePath) && PreviewImage != null)
                            {
                                try
                                {
                                    var image = new BitmapImage();
                                    image.BeginInit();
                                    image.CacheOption = BitmapCacheOption.OnLoad;
                                    image.UriSource = new Uri(_videoFilePath, UriKind.Absolute);
                                    image.EndInit();
                                    if (image.CanFreeze) image.Freeze();
                                    PreviewImage.Source = image;
                                    PreviewImage.Visibility = Visibility.Visible;
                                    PreviewMedia.Visibility = Visibility.Collapsed;
                                    PreviewMedia.Source = null;
                                }
                                catch
                                {
                                    PreviewImage.Visibility = Visibility.Collapsed;
                                }
                            }
                            else
                            {
                                if (PreviewImage != null)
                                {
                                    PreviewImage.Visibility = Visibility.Collapsed;
                                    PreviewImage.Source = null;
                                }
                                // An invalid path is ignored; the media element stays without a
                                // source and TryStartPreview then does nothing.
                                try { PreviewMedia.Source = new Uri(_videoFilePath, UriKind.Absolute); }
                                catch { }
                            }
                        }
                    }

                    UpdateRotationText();
                    UpdateScaleText();
                    if (VideoScaleSlider != null)
                    {
                        // The guard flags keep these initial writes from counting as user edits in
                        // the video slider handlers.
                        _isApplyingVideoScale = true;
                        VideoScaleSlider.Value = _videoScale;
                        _isApplyingVideoScale = false;
                    }
                    if (VideoOffsetXSlider != null && VideoOffsetYSlider != null)
                    {
                        _isApplyingVideoOffset = true;
                        VideoOffsetXSlider.Value = _videoOffsetX;
                        VideoOffsetYSlider.Value = _videoOffsetY;
                        _isApplyingVideoOffset = false;
                    }
                    UpdateVideoTransformText();
                    ApplyPreviewVideoTransform();
                    UpdateMoveMaskButtonText();
                    UpdateMagicWandButtonText();
                    Redraw();
                    // Playback is attempted again on ContentRendered and MediaOpened;
                    // TryStartPreview exits early whenever there is no visible source.
                    TryStartPreview();
                }
                catch
                {
                }
            };
            ContentRendered += (_, _) => TryStartPreview();
        }


        /// <summary>
        /// Screen-mode-only setup that reveals the color controls and keeps _screenColor in step
        /// with the text box; any other mode returns at once.
        /// </summary>
        private void ConfigureScreenModeUi()
        {
            if (!_isScreenMode) return;

            Title = "Editor de tela e máscara";

            if (ScreenColorPanel != null) ScreenColorPanel.Visibility = Visibility.Visible;
            if (ScreenColorTextBox != null)
            {
                ScreenColorTextBox.Text = _screenColor;
                ScreenColorTextBox.TextChanged += (_, _) =>
                {
                    // Blank text falls back to opaque black; other text is stored trimmed without
                    // validation, CreateBrush falls back to black when it can't be parsed, and
                    // Ok_Click refuses to close with an unparsable value.
                    _screenColor = string.IsNullOrWhiteSpace(ScreenColorTextBox.Text) ? "#FF000000" : ScreenColorTextBox.Text.Trim();
                    UpdateScreenColorPreview();
                    UpdateProjectionWindow();
                };
            }

            if (PreviewScreenColor != null) PreviewScreenColor.Visibility = Visibility.Visible;
            if (VideoTransformTitleText != null) VideoTransformTitleText.Text = "Tela na projeção";
            UpdateScreenColorPreview();
        }

        private void UpdateScreenColorPreview()
        {
            var brush = CreateBrush(_screenColor, Brushes.Black);
            if (ScreenColorPreviewBorder != null) ScreenColorPreviewBorder.Background = brush;
            if (PreviewScreenColor != null) PreviewScreenColor.Fill = brush;
        }

        /// <summary>
        /// Opens the Windows Forms color picker seeded with the current color. The picker carries
        /// no alpha, so the result is always opaque: picking R=255, G=128, B=0 gives "#FFFF8000".
        /// Writing the text box also fires its TextChanged handler.
        /// </summary>
        private void ScreenColorPreviewBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            using var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                AnyColor = true,
                SolidColorOnly = false
            };

            // An unparsable current color leaves the dialog at its own default color.
            if (TryParseWpfColor(_screenColor, out var currentColor))
                dialog.Color = System.Drawing.Color.FromArgb(currentColor.R, currentColor.G, currentColor.B);

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _screenColor = $"#FF{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
                if (ScreenColorTextBox != null) ScreenColorTextBox.Text = _screenColor;
                UpdateScreenColorPreview();
                UpdateProjectionWindow();
            }
        }

        /// <summary>
        /// Parses with the WPF ColorConverter, which accepts hex forms such as #RGB, #RRGGBB and
        /// #AARRGGBB as well as named colors. Blank input counts as opaque black, and any parse
        /// failure returns false with the color left black.
        /// </summary>
        private static bool TryParseWpfColor(string value, out System.Windows.Media.Color color)
        {
            color = Colors.Black;
            try
            {
                var parsed = ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(value) ? "#FF000000" : value);
                if (parsed is System.Windows.Media.Color c)
                {
                    color = c;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same parsing as TryParseWpfColor but yielding a brush; any failure returns the given
        /// fallback.
        /// </summary>
        private static System.Windows.Media.Brush CreateBrush(string value, System.Windows.Media.Brush fallback)
        {
            try
            {
                return (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(string.IsNullOrWhiteSpace(value) ? "#FF000000" : value)!;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Records the full editable state before a change. Points are cloned because later edits
        /// mutate the MaskPoint objects in place. Guide image, MaskEnabled and screen color are not
        /// part of a snapshot.
        /// </summary>
        private void PushUndoSnapshot()
        {
            _undoStack.Push(new EditorSnapshot(
                ClonePoints(_points),
                _lastRotationDegrees,
                _lastScaleFactor,
                _useImageMask,
                _maskImagePath,
                _maskImageOffsetX,
                _maskImageOffsetY,
                _maskImageScale,
                _maskImageRotation,
                _videoScale,
                _videoOffsetX,
                _videoOffsetY));

            // Caps the stack at 100 entries: a Stack enumerates from the newest, so Take(100)
            // keeps the newest 100, and Reverse restores push order so the newest ends on top
            // again. The break makes this run at most once per push, which is enough because each
            // push adds one entry.
            while (_undoStack.Count > 100)
            {
                var items = _undoStack.Take(100).Reverse().ToList();
                _undoStack.Clear();
                foreach (var item in items) _undoStack.Push(item);
                break;
            }
        }

        /// <summary>
        /// Restores the newest snapshot. Slider values are written under the _isApplying flags so
        /// their handlers neither push a new snapshot nor reapply rotation or scale to points that
        /// already carry it. An empty stack does nothing.
        /// </summary>
        private void UndoLastChange()
        {
            if (_undoStack.Count == 0) return;

            var previous = _undoStack.Pop();
            _points.Clear();
            _points.AddRange(ClonePoints(previous.Points));
            _useImageMask = previous.UseImageMask;
            _maskImagePath = previous.MaskImagePath;
            _maskImageOffsetX = previous.MaskImageOffsetX;
            _maskImageOffsetY = previous.MaskImageOffsetY;
            // Non-positive scales in a snapshot fall back to 1.0, as in the constructor.
            _maskImageScale = previous.MaskImageScale <= 0 ? 1.0 : previous.MaskImageScale;
            _maskImageRotation = previous.MaskImageRotation;
            _videoScale = previous.VideoScale <= 0 ? 1.0 : previous.VideoScale;
            _videoOffsetX = previous.VideoOffsetX;
            _videoOffsetY = previous.VideoOffsetY;

            _isApplyingRotation = true;
            RotationSlider.Value = previous.RotationDegrees;
            _lastRotationDegrees = previous.RotationDegrees;
            _isApplyingRotation = false;

            _isApplyingScale = true;
            ScaleSlider.Value = previous.ScaleFactor;
            _lastScaleFactor = previous.ScaleFactor;
            _isApplyingScale = false;

            UpdateRotationText();
            UpdateScaleText();
            _isApplyingVideoScale = true;
            VideoScaleSlider.Value = _videoScale;
            _isApplyingVideoScale = false;
            _isApplyingVideoOffset = true;
            VideoOffsetXSlider.Value = _videoOffsetX;
            VideoOffsetYSlider.Value = _videoOffsetY;
            _isApplyingVideoOffset = false;
            UpdateVideoTransformText();
            ApplyPreviewVideoTransform();
            Redraw();
        }

        /// <summary>
        /// Leaves point-insertion mode and restores the arrow cursor.
        /// </summary>
        private void CancelTemporaryModes()
        {
            _insertPointMode = false;
            _magicWandMode = false;
            Cursor = Cursors.Arrow;
            UpdateMagicWandButtonText();
        }

        /// <summary>
        /// Marks the media as opened so TryStartPreview may rewind it, then starts playback.
        /// </summary>
        private void PreviewMedia_MediaOpened(object sender, RoutedEventArgs e)
        {
            _previewLoaded = true;
            TryStartPreview();
        }

        /// <summary>
        /// Loops the preview by rewinding and replaying; playback errors are ignored.
        /// </summary>
        private void PreviewMedia_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                PreviewMedia.Position = TimeSpan.Zero;
                PreviewMedia.Play();
            }
            catch { }
        }

        /// <summary>
        /// Starts muted preview playback when there is a visible media source; before MediaOpened
        /// it only calls Play without touching Position.
        /// </summary>
        private void TryStartPreview()
        {
            if (_isScreenMode)
                return;

            if (PreviewMedia.Source == null || PreviewMedia.Visibility != Visibility.Visible)
                return;

            try
            {
                if (_previewLoaded)
                    PreviewMedia.Position = TimeSpan.Zero;
                PreviewMedia.Play();
            }
            catch { }
        }

        /// <summary>
        /// Central repaint after an edit: updates the preview opacity mask, the polygon and the
        /// hover guide, rebuilds one handle per vertex (none in image mask mode), hides polygon and
        /// handles when the mask is off or image-based, and pushes the state to the projection
        /// window.
        /// </summary>
        private void Redraw()
        {
            ApplyPreviewMask();
            MaskPolygon.Points.Clear();
            foreach (var point in _points)
            {
                MaskPolygon.Points.Add(ToCanvasPoint(point));
            }

            // Old handles are removed and recreated on every call, so a handle reference held
            // across a Redraw is stale.
            foreach (var h in _handles)
                OverlayCanvas.Children.Remove(h);
            _handles.Clear();

            if (!_useImageMask)
            {
                for (var i = 0; i < _points.Count; i++)
                {
                    var p = ToCanvasPoint(_points[i]);
                    var handle = new Ellipse
                    {
                        Width = HandleRadius * 2,
                        Height = HandleRadius * 2,
                        Fill = i == _draggingIndex ? Brushes.Gold : Brushes.White,
                        Stroke = Brushes.DeepSkyBlue,
                        StrokeThickness = 2,
                        Tag = i,
                        Cursor = Cursors.SizeAll
                    };
                    // Canvas.SetLeft and SetTop place the ellipse's top-left corner, so
                    // subtracting the radius centers it on the vertex: a vertex at (640, 360) puts
                    // the handle at (630, 350).
                    Canvas.SetLeft(handle, p.X - HandleRadius);
                    Canvas.SetTop(handle, p.Y - HandleRadius);
                    handle.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
                    handle.MouseMove += Handle_MouseMove;
                    handle.MouseLeftButtonUp += Handle_MouseLeftButtonUp;
                    handle.MouseRightButtonDown += Handle_MouseRightButtonDown;
                    _handles.Add(handle);
                    OverlayCanvas.Children.Add(handle);
                }
            }

            UpdateGuides();
            MaskPolygon.Visibility = (MaskEnabled && !_useImageMask) ? Visibility.Visible : Visibility.Collapsed;
            foreach (var handle in _handles)
                handle.Visibility = (MaskEnabled && !_useImageMask) ? Visibility.Visible : Visibility.Collapsed;

            UpdateProjectionWindow();
        }

        /// <summary>
        /// Draws the segment from the hovered vertex to the next one, wrapping so the last vertex
        /// pairs with the first. It is hidden when the mask is off or image-based, or when the
        /// index is out of range, which also covers a stale index after vertices were removed.
        /// </summary>
        private void UpdateGuides()
        {
            if (!MaskEnabled || _useImageMask || _hoverSegmentIndex < 0 || _hoverSegmentIndex >= _points.Count)
            {
                GuideLine.Visibility = Visibility.Collapsed;
                return;
            }

            GuideLine.Points.Clear();
            var a = ToCanvasPoint(_points[_hoverSegmentIndex]);
            var b = ToCanvasPoint(_points[(_hoverSegmentIndex + 1) % _points.Count]);
            GuideLine.Points.Add(a);
            GuideLine.Points.Add(b);
            GuideLine.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Starts a vertex drag and ends move-mask mode; marking the event handled keeps the canvas
        /// underneath from starting a whole-mask drag for the same click.
        /// </summary>
        private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!MaskEnabled || _useImageMask || sender is not FrameworkElement element || element.Tag is not int index)
                return;
            PushUndoSnapshot();
            _draggingWholeMask = false;
            _moveMaskMode = false;
            _magicWandMode = false;
            UpdateMoveMaskButtonText();
            _draggingIndex = index;
            // Capturing the mouse keeps MouseMove and MouseUp reaching the handle when the cursor
            // leaves it. Redraw rebuilds the handles, so the new one is captured after each redraw.
            Redraw();
            _handles.ElementAtOrDefault(_draggingIndex)?.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Converts the cursor position to normalized coordinates, clamped to 0..1 so a vertex
        /// can't leave the canvas: (1400, 360) becomes (1.0, 0.5).
        /// </summary>
        private void Handle_MouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingIndex < 0 || !MaskEnabled)
                return;

            var pos = e.GetPosition(OverlayCanvas);
            _points[_draggingIndex].X = Clamp01(pos.X / DesignWidth);
            _points[_draggingIndex].Y = Clamp01(pos.Y / DesignHeight);
            Redraw();
            _handles.ElementAtOrDefault(_draggingIndex)?.CaptureMouse();
        }

        /// <summary>
        /// Ends a drag, releasing capture and repainting so the gold handle turns white again.
        /// </summary>
        private void Handle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is UIElement element)
                element.ReleaseMouseCapture();
            _draggingIndex = -1;
            Redraw();
        }

        /// <summary>
        /// Right-click on a handle deletes that vertex, but never below three vertices; the event
        /// is handled so the canvas right-click handler doesn't remove one as well.
        /// </summary>
        private void Handle_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!MaskEnabled || _points.Count <= 3 || sender is not FrameworkElement element || element.Tag is not int index)
                return;

            PushUndoSnapshot();
            _points.RemoveAt(index);
            _draggingIndex = -1;
            Redraw();
            e.Handled = true;
        }

        /// <summary>
        /// Left-click precedence: armed insert mode adds one vertex and disarms, a double-click
        /// inserts on the nearest segment, and otherwise a press inside the image mask or polygon,
        /// or anywhere in move-mask mode, starts a whole-mask drag with the canvas capturing the
        /// mouse.
        /// </summary>
        private void OverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!MaskEnabled)
                return;

            var pos = e.GetPosition(OverlayCanvas);

            if (_insertPointMode)
            {
                PushUndoSnapshot();
                InsertPointAtBestSegment(pos);
                _insertPointMode = false;
                Cursor = Cursors.Arrow;
                Redraw();
                return;
            }

            if (e.ClickCount >= 2)
            {
                PushUndoSnapshot();
                InsertPointAtBestSegment(pos);
                Redraw();
                return;
            }

            if (_useImageMask)
            {
                if (_moveMaskMode || IsPointInsideImageMask(pos))
                {
                    PushUndoSnapshot();
                    _draggingWholeMask = true;
                    _lastCanvasDragPoint = pos;
                    OverlayCanvas.CaptureMouse();
                    e.Handled = true;
                }
                return;
            }

            if (_moveMaskMode || IsPointInsidePolygon(pos))
            {
                PushUndoSnapshot();
                _draggingWholeMask = true;
                _lastCanvasDragPoint = pos;
                OverlayCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// During a whole-mask drag the motion since the last event is normalized and applied:
        /// image masks shift their offsets freely, while polygons move through MoveShape, which
        /// stops at the canvas edges. Without a drag the nearest segment is tracked for the guide
        /// line.
        /// </summary>
        private void OverlayCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!MaskEnabled)
                return;

            var pos = e.GetPosition(OverlayCanvas);

            if (_draggingWholeMask)
            {
                // Deltas are measured from the previous mouse event, not from the drag start, so
                // any part of a step that MoveShape clamps away is not carried into the next
                // event.
                var deltaX = (pos.X - _lastCanvasDragPoint.X) / DesignWidth;
                var deltaY = (pos.Y - _lastCanvasDragPoint.Y) / DesignHeight;

                if (_useImageMask)
                {
                    _maskImageOffsetX += deltaX;
                    _maskImageOffsetY += deltaY;
                }
                else
                {
                    MoveShape(deltaX, deltaY);
                }

                _lastCanvasDragPoint = pos;
                Redraw();
                return;
            }

            _hoverSegmentIndex = FindClosestSegmentIndex(pos);
            UpdateGuides();
        }


        private void OverlayCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_draggingWholeMask)
            {
                _draggingWholeMask = false;
                OverlayCanvas.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Right-click within 18 canvas pixels of a vertex deletes it; three vertices is the
        /// minimum.
        /// </summary>
        private void OverlayCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!MaskEnabled || _points.Count <= 3)
                return;

            var pos = e.GetPosition(OverlayCanvas);
            var index = FindNearestHandleIndex(pos, 18);
            if (index >= 0)
            {
                PushUndoSnapshot();
                _points.RemoveAt(index);
                Redraw();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Arms a one-shot insert: the next canvas click adds a vertex on the nearest segment.
        /// </summary>
        private void AddPoint_Click(object sender, RoutedEventArgs e)
        {
            _moveMaskMode = false;
            _magicWandMode = false;
            UpdateMoveMaskButtonText();
            UpdateMagicWandButtonText();
            _insertPointMode = true;
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Removes the last vertex in list order, not a selected one, keeping at least three.
        /// </summary>
        private void RemovePoint_Click(object sender, RoutedEventArgs e)
        {
            if (!_useImageMask && _points.Count > 3)
            {
                PushUndoSnapshot();
                _points.RemoveAt(_points.Count - 1);
                Redraw();
            }
        }

        /// <summary>
        /// Toggles move-mask mode, in which a press anywhere on the canvas drags the whole mask,
        /// not only a press inside it.
        /// </summary>
        private void MoveMask_Click(object sender, RoutedEventArgs e)
        {
            _insertPointMode = false;
            _magicWandMode = false;
            Cursor = Cursors.Arrow;
            _moveMaskMode = !_moveMaskMode;
            UpdateMoveMaskButtonText();
            UpdateMagicWandButtonText();
        }

        /// <summary>
        /// The slider holds an absolute factor, but polygon points already carry earlier scaling,
        /// so only the ratio to the last value is applied. ScaleShape may cap growth so no vertex
        /// leaves 0..1, and the slider is then snapped back under the guard to the factor actually
        /// reached. Example: last 1.0, slider moved to 1.5, cap 1.25, so points grow by 1.25 and
        /// the slider is set to 1.25. Image masks store the absolute factor directly.
        /// </summary>
        private void ScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isApplyingScale || ScaleSlider == null || ScaleValueText == null) return;

            if (!_useImageMask && _points.Count == 0) return;

            if (!_isApplyingScale && Math.Abs(e.NewValue - e.OldValue) > 0.0001)
                PushUndoSnapshot();

            var target = e.NewValue;
            // A zero or negative target is ignored and leaves the baseline unchanged.
            if (target <= 0) return;

            var ratio = target / _lastScaleFactor;
            if (Math.Abs(ratio - 1.0) < 0.0001)
            {
                UpdateScaleText();
                return;
            }

            double applied;
            if (_useImageMask)
            {
                _maskImageScale = target;
                applied = ratio;
            }
            else
            {
                applied = ScaleShape(ratio);
            }

            var actual = _useImageMask ? target : _lastScaleFactor * applied;
            if (Math.Abs(actual - target) > 0.0001)
            {
                _isApplyingScale = true;
                ScaleSlider.Value = actual;
                _isApplyingScale = false;
            }

            _lastScaleFactor = actual;
            UpdateScaleText();
            Redraw();
        }

        /// <summary>
        /// Steps of ten percent relative to the current value, clamped to the slider range, so 1.0
        /// becomes 0.9 here and 1.1 in ScaleUp10. Setting Value runs the slider handler, which does
        /// the scaling and the undo snapshot.
        /// </summary>
        private void ScaleDown10_Click(object sender, RoutedEventArgs e)
        {
            ScaleSlider.Value = Math.Max(ScaleSlider.Minimum, ScaleSlider.Value * 0.9);
        }

        private void ScaleUp10_Click(object sender, RoutedEventArgs e)
        {
            ScaleSlider.Value = Math.Min(ScaleSlider.Maximum, ScaleSlider.Value * 1.1);
        }

        /// <summary>
        /// Removes the accumulated polygon scale by applying its inverse: a baseline of 1.25
        /// applies 0.8. Shrinking is never capped in ScaleShape, so the inverse is applied in full,
        /// and the slider then returns to 1.0 as the new baseline.
        /// </summary>
        private void ResetScale_Click(object sender, RoutedEventArgs e)
        {
            if (Math.Abs(_lastScaleFactor - 1.0) < 0.0001) return;
            PushUndoSnapshot();
            if (_useImageMask)
                _maskImageScale = 1.0;
            else
                ScaleShape(1.0 / _lastScaleFactor);
            ResetScaleState();
            Redraw();
        }

        /// <summary>
        /// Shape presets replace the polygon, leave image mask mode and reset the rotation and
        /// scale sliders, so the new points become the baseline.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            PushUndoSnapshot();
            _useImageMask = false;
            _points.Clear();
            _points.AddRange(MaskDefaults.CreateRectangle());
            ResetRotationState();
            ResetScaleState();
            Redraw();
        }

        private void Circle_Click(object sender, RoutedEventArgs e)
        {
            PushUndoSnapshot();
            _useImageMask = false;
            _points.Clear();
            // Circle with vertical radius 0.42 and 36 vertices, centered on the canvas.
            _points.AddRange(CreateCirclePoints(0.5, 0.5, 0.42, 36));
            ResetRotationState();
            ResetScaleState();
            Redraw();
        }

        private void Oval_Click(object sender, RoutedEventArgs e)
        {
            PushUndoSnapshot();
            _useImageMask = false;
            _points.Clear();
            _points.AddRange(CreateEllipsePoints(0.5, 0.5, 0.43, 0.30, 28));
            ResetRotationState();
            ResetScaleState();
            Redraw();
        }

        private void SemiCircle_Click(object sender, RoutedEventArgs e)
        {
            PushUndoSnapshot();
            _useImageMask = false;
            _points.Clear();
            // Semicircle whose flat side lies at y 0.72; the horizontal radius 0.23625 equals 0.42
            // × 0.5625, so it is round on the 16:9 canvas like the circle.
            _points.AddRange(CreateSemiCirclePoints(0.50, 0.72, 0.236250, 0.42, 24));
            ResetRotationState();
            ResetScaleState();
            Redraw();
        }

        /// <summary>
        /// Smooths with 1-2-1 weights over each vertex and its wrapping neighbours, written into a
        /// new list so every vertex reads unsmoothed neighbours: previous x 0.2, current 0.5 and
        /// next 0.2 give (0.2 + 1.0 + 0.2) / 4 = 0.35. Repeated presses round sharp corners
        /// further.
        /// </summary>
        private void Smooth_Click(object sender, RoutedEventArgs e)
        {
            if (_points.Count < 3) return;
            PushUndoSnapshot();
            _useImageMask = false;
            var smoothed = new List<MaskPoint>();
            for (var i = 0; i < _points.Count; i++)
            {
                var prev = _points[(i - 1 + _points.Count) % _points.Count];
                var curr = _points[i];
                var next = _points[(i + 1) % _points.Count];
                smoothed.Add(new MaskPoint(
                    Clamp01((prev.X + curr.X * 2 + next.X) / 4.0),
                    Clamp01((prev.Y + curr.Y * 2 + next.Y) / 4.0)));
            }
            _points.Clear();
            _points.AddRange(smoothed);
            ResetRotationState();
            ResetScaleState();
            Redraw();
        }

        /// <summary>
        /// Rotation mirrors scaling: polygons rotate by the difference from the last angle, while
        /// image masks store the absolute angle. Moving from 30 to 45 degrees rotates the points by
        /// 15.
        /// </summary>
        private void RotationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isApplyingRotation || RotationSlider == null || RotationValueText == null) return;

            if (!_useImageMask && _points.Count == 0) return;

            if (!_isApplyingRotation && Math.Abs(e.NewValue - e.OldValue) > 0.0001)
                PushUndoSnapshot();

            var delta = e.NewValue - _lastRotationDegrees;
            if (Math.Abs(delta) < 0.001)
            {
                UpdateRotationText();
                return;
            }

            if (_useImageMask)
                _maskImageRotation = e.NewValue;
            else
                RotateShape(delta);

            _lastRotationDegrees = e.NewValue;
            UpdateRotationText();
            Redraw();
        }

        /// <summary>
        /// Fifteen-degree steps go through the slider, so its handler does the rotation and the
        /// undo snapshot, and the slider's own limits apply.
        /// </summary>
        private void RotateLeft15_Click(object sender, RoutedEventArgs e)
        {
            RotationSlider.Value -= 15.0;
        }

        private void RotateRight15_Click(object sender, RoutedEventArgs e)
        {
            RotationSlider.Value += 15.0;
        }

        /// <summary>
        /// Rotates the polygon back by the whole accumulated angle, or zeroes the image rotation,
        /// then makes 0 the new baseline.
        /// </summary>
        private void ResetRotation_Click(object sender, RoutedEventArgs e)
        {
            if (Math.Abs(_lastRotationDegrees) < 0.001) return;
            PushUndoSnapshot();
            if (_useImageMask)
                _maskImageRotation = 0;
            else
                RotateShape(-_lastRotationDegrees);
            ResetRotationState();
            Redraw();
        }


        /// <summary>
        /// Non-positive values fall back to 1.0. The video transform affects only the media layer,
        /// so the mask is not redrawn.
        /// </summary>
        private void VideoScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isApplyingVideoScale || VideoScaleSlider == null)
                return;

            if (Math.Abs(e.NewValue - e.OldValue) > 0.0001)
                PushUndoSnapshot();

            _videoScale = e.NewValue <= 0 ? 1.0 : e.NewValue;
            UpdateVideoTransformText();
            ApplyPreviewVideoTransform();
            UpdateProjectionWindow();
        }

        /// <summary>
        /// Both offset sliders share this handler, which rereads both values instead of using
        /// e.NewValue.
        /// </summary>
        private void VideoOffsetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isApplyingVideoOffset || VideoOffsetXSlider == null || VideoOffsetYSlider == null)
                return;

            if (Math.Abs(e.NewValue - e.OldValue) > 0.0001)
                PushUndoSnapshot();

            _videoOffsetX = VideoOffsetXSlider.Value;
            _videoOffsetY = VideoOffsetYSlider.Value;
            UpdateVideoTransformText();
            ApplyPreviewVideoTransform();
            UpdateProjectionWindow();
        }

        /// <summary>
        /// Scales around the element's center, then shifts by the offsets converted to canvas
        /// pixels: an X offset of 0.1 moves the media 128 pixels right. The image preview gets its
        /// own copy of the group.
        /// </summary>
        private void ApplyPreviewVideoTransform()
        {
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(_videoScale <= 0 ? 1.0 : _videoScale, _videoScale <= 0 ? 1.0 : _videoScale));
            group.Children.Add(new TranslateTransform(_videoOffsetX * DesignWidth, _videoOffsetY * DesignHeight));

            if (PreviewMedia != null)
            {
                PreviewMedia.RenderTransformOrigin = new Point(0.5, 0.5);
                PreviewMedia.RenderTransform = group;
            }

            if (PreviewImage != null)
            {
                PreviewImage.RenderTransformOrigin = new Point(0.5, 0.5);
                PreviewImage.RenderTransform = group.Clone();
            }
        }

        /// <summary>
        /// Shows whole percentages: scale 1.25 reads "125%" and an offset of -0.05 reads "-5%".
        /// </summary>
        private void UpdateVideoTransformText()
        {
            if (VideoScaleValueText == null || VideoOffsetXText == null || VideoOffsetYText == null)
                return;

            VideoScaleValueText.Text = $"{_videoScale * 100:0}%";
            VideoOffsetXText.Text = $"X: {_videoOffsetX * 100:0}%";
            VideoOffsetYText.Text = $"Y: {_videoOffsetY * 100:0}%";
        }

        /// <summary>
        /// Sliders are written under the guard flags so the reset is recorded as one undo step
        /// rather than one per slider.
        /// </summary>
        private void ResetVideoTransform_Click(object sender, RoutedEventArgs e)
        {
            PushUndoSnapshot();
            _videoScale = 1.0;
            _videoOffsetX = 0.0;
            _videoOffsetY = 0.0;

            _isApplyingVideoScale = true;
            VideoScaleSlider!.Value = 1.0;
            _isApplyingVideoScale = false;

            _isApplyingVideoOffset = true;
            VideoOffsetXSlider!.Value = 0.0;
            VideoOffsetYSlider!.Value = 0.0;
            _isApplyingVideoOffset = false;

            UpdateVideoTransformText();
            ApplyPreviewVideoTransform();
            UpdateProjectionWindow();
        }

        /// <summary>
        /// Moves by 2% of the design size per click (25.6 pixels across, 14.4 down), clamped to the
        /// slider range; the Value write runs the offset handler, which records the undo step.
        /// </summary>
        private void MoveVideoLeft_Click(object sender, RoutedEventArgs e)
        {
            VideoOffsetXSlider!.Value = Math.Max(VideoOffsetXSlider.Minimum, VideoOffsetXSlider.Value - 0.02);
        }

        private void MoveVideoRight_Click(object sender, RoutedEventArgs e)
        {
            VideoOffsetXSlider!.Value = Math.Min(VideoOffsetXSlider.Maximum, VideoOffsetXSlider.Value + 0.02);
        }

        private void MoveVideoUp_Click(object sender, RoutedEventArgs e)
        {
            VideoOffsetYSlider!.Value = Math.Max(VideoOffsetYSlider.Minimum, VideoOffsetYSlider.Value - 0.02);
        }

        private void MoveVideoDown_Click(object sender, RoutedEventArgs e)
        {
            VideoOffsetYSlider!.Value = Math.Min(VideoOffsetYSlider.Maximum, VideoOffsetYSlider.Value + 0.02);
        }

        /// <summary>
        /// Toggles a live projection window, which in screen mode receives the screen color instead
        /// of a media path. Its Closed handler clears the field and restores the button text, so
        /// closing it by any route, including Escape or this window closing, leaves the editor
        /// consistent. The current state is sent right after Show.
        /// </summary>
        private void ProjectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_projectionWindow == null)
            {
                _projectionWindow = _isScreenMode
                    ? new MaskProjectionWindow(null, _screenIndex, _screenColor)
                    : new MaskProjectionWindow(_videoFilePath, _screenIndex, null);
                _projectionWindow.Closed += (_, _) =>
                {
                    _projectionWindow = null;
                    ProjectionButton.Content = "Projetar enquanto edita";
                };
                _projectionWindow.Show();
                ProjectionButton.Content = "Parar projeção";
                UpdateProjectionWindow();
            }
            else
            {
                _projectionWindow.Close();
            }
        }

        /// <summary>
        /// PreviewKeyDown runs before focused controls see the key, so Ctrl+Z undoes here even
        /// while a slider or text box has focus; Escape only stops an open projection.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) && e.Key == Key.Z)
            {
                UndoLastChange();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && _projectionWindow != null)
            {
                _projectionWindow.Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Picking a guide image also makes it the active image mask, enables masking and resets
        /// the image transform and both sliders, all as one undo step. The guide path itself isn't
        /// in snapshots, so undo leaves the new guide showing.
        /// </summary>
        private void LoadGuideImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar imagem-guia",
                Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Todos os arquivos (*.*)|*.*"
            };

            if (dialog.ShowDialog() != true)
                return;

            PushUndoSnapshot();
            _guideImagePath = dialog.FileName;
            _maskImagePath = dialog.FileName;
            _useImageMask = true;
            MaskEnabled = true;
            if (EnableMaskCheckBox != null) EnableMaskCheckBox.IsChecked = true;
            _showGuideImage = true;
            _maskImageOffsetX = 0;
            _maskImageOffsetY = 0;
            _maskImageScale = 1.0;
            _maskImageRotation = 0;
            _isApplyingScale = true;
            ScaleSlider.Value = 1.0;
            _lastScaleFactor = 1.0;
            _isApplyingScale = false;
            _isApplyingRotation = true;
            RotationSlider.Value = 0;
            _lastRotationDegrees = 0;
            _isApplyingRotation = false;
            ShowGuideImageCheckBox.IsChecked = true;
            ApplyGuideImage();
            Redraw();
        }

        /// <summary>
        /// Empties the polygon and disables the mask. With no points the scale and rotation
        /// handlers return early until a preset or reset rebuilds a shape.
        /// </summary>
        private void ClearMask_Click(object sender, RoutedEventArgs e)
        {
            PushUndoSnapshot();
            _points.Clear();
            _useImageMask = false;
            _maskImagePath = string.Empty;
            _maskImageOffsetX = 0;
            _maskImageOffsetY = 0;
            _maskImageScale = 1.0;
            _maskImageRotation = 0;
            if (PreviewMedia != null) PreviewMedia.OpacityMask = null;
            if (PreviewScreenColor != null) PreviewScreenColor.OpacityMask = null;
            MaskEnabled = false;
            if (EnableMaskCheckBox != null) EnableMaskCheckBox.IsChecked = false;
            ResetRotationState();
            ResetScaleState();
            Redraw();
        }

        /// <summary>
        /// Clears only the guide; _maskImagePath is kept, so an image mask built from it stays
        /// active. No undo snapshot is taken.
        /// </summary>
        private void ClearGuideImage_Click(object sender, RoutedEventArgs e)
        {
            _guideImagePath = string.Empty;
            _showGuideImage = false;
            ShowGuideImageCheckBox.IsChecked = false;
            ApplyGuideImage();
        }

        private void ShowGuideImageCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (ShowGuideImageCheckBox == null)
                return;

            _showGuideImage = ShowGuideImageCheckBox.IsChecked == true;
            ApplyGuideImage();
        }

        /// <summary>
        /// The null checks cover events raised while the window is still being built, before the
        /// guide image element exists.
        /// </summary>
        private void GuideOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (GuideImage == null || GuideOpacitySlider == null)
                return;
            GuideImage.Opacity = e.NewValue;
            GuideImageOpacity = e.NewValue;
        }

        /// <summary>
        /// Redraw is skipped with no points and no image mask, since there is nothing to show.
        /// </summary>
        private void EnableMaskCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (EnableMaskCheckBox == null || MaskPolygon == null || OverlayCanvas == null)
                return;
            MaskEnabled = EnableMaskCheckBox.IsChecked == true;
            if (_points.Count > 0 || _useImageMask) Redraw();
        }

        /// <summary>
        /// Rejects an unparsable screen color before anything is published. In polygon mode the
        /// reported mask scale and rotation are the last slider values, which are already baked
        /// into MaskPoints.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (_isScreenMode && !TryParseWpfColor(_screenColor, out _))
            {
                System.Windows.MessageBox.Show(this, "Cor da tela inválida. Use por exemplo #FF000000 ou #000000.", "Tela", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            MaskEnabled = EnableMaskCheckBox.IsChecked == true;
            MaskPoints = ClonePoints(_points);
            GuideImagePath = _guideImagePath;
            GuideImageOpacity = GuideOpacitySlider.Value;
            UseImageMask = _useImageMask;
            MaskImagePath = _maskImagePath;
            MaskImageOffsetX = _maskImageOffsetX;
            MaskImageOffsetY = _maskImageOffsetY;
            MaskImageScale = _useImageMask ? _maskImageScale : _lastScaleFactor;
            MaskImageRotation = _useImageMask ? _maskImageRotation : _lastRotationDegrees;
            VideoScale = _videoScale;
            VideoOffsetX = _videoOffsetX;
            VideoOffsetY = _videoOffsetY;
            ScreenColor = _screenColor;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Stops and releases the preview media and closes any projection window; errors here are
        /// ignored so base.OnClosed still runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                PreviewMedia.Stop();
                PreviewMedia.Source = null;
            }
            catch
            {
            }

            try
            {
                _projectionWindow?.Close();
            }
            catch
            {
            }

            base.OnClosed(e);
        }
        /// <summary>
        /// Loads the guide image for display and keeps it in _guideBitmap for hit testing and
        /// bitmap analysis. A missing, hidden or undecodable file clears both, so code reading
        /// _guideBitmap sees null.
        /// </summary>
        private void ApplyGuideImage()
        {
            if (GuideImagePathText == null || GuideImage == null)
                return;

            GuideImagePathText.Text = string.IsNullOrWhiteSpace(_guideImagePath) ? "Nenhuma imagem-guia carregada." : _guideImagePath;
            if (!_showGuideImage || string.IsNullOrWhiteSpace(_guideImagePath) || !System.IO.File.Exists(_guideImagePath))
            {
                GuideImage.Source = null;
                _guideBitmap = null;
                GuideImage.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(_guideImagePath, UriKind.Absolute);
                image.EndInit();
                GuideImage.Source = image;
                _guideBitmap = image;
                GuideImage.Opacity = GuideOpacitySlider.Value;
                GuideImage.Visibility = Visibility.Visible;
            }
            catch
            {
                GuideImage.Source = null;
                _guideBitmap = null;
                GuideImage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Screen color is sent first, then the full mask and video state. For image masks the
        /// absolute image scale and rotation are passed; for polygons the slider baselines are
        /// passed alongside points that already include them.
        /// </summary>
        private void UpdateProjectionWindow()
        {
            if (_isScreenMode)
                _projectionWindow?.SetScreenColor(_screenColor);

            _projectionWindow?.ApplyMask(
                _points,
                MaskEnabled,
                _useImageMask,
                _maskImagePath,
                _useImageMask ? _maskImageScale : _lastScaleFactor,
                _useImageMask ? _maskImageRotation : _lastRotationDegrees,
                _maskImageOffsetX,
                _maskImageOffsetY,
                _videoScale,
                _videoOffsetX,
                _videoOffsetY);
        }

        /// <summary>
        /// Masks the media element, or the color rectangle in screen mode. An image mask becomes an
        /// ImageBrush opacity mask fitted uniformly and centered; scale and rotation pivot on the
        /// brush center, and the translation is relative to the brush box, so an offset of 0.1
        /// moves it a tenth of the target's width. A failed load, a disabled mask and polygon mode
        /// all clear the opacity mask; the polygon is drawn by MaskPolygon.
        /// </summary>
        private void ApplyPreviewMask()
        {
            var target = _isScreenMode ? (System.Windows.UIElement)PreviewScreenColor : PreviewMedia;
            if (!MaskEnabled)
            {
                target.OpacityMask = null;
                return;
            }

            if (_useImageMask && !string.IsNullOrWhiteSpace(_maskImagePath) && System.IO.File.Exists(_maskImagePath))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(_maskImagePath, UriKind.Absolute);
                    image.EndInit();

                    var brush = new ImageBrush(image)
                    {
                        Stretch = Stretch.Uniform,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    var group = new TransformGroup();
                    group.Children.Add(new ScaleTransform(_maskImageScale <= 0 ? 1.0 : _maskImageScale, _maskImageScale <= 0 ? 1.0 : _maskImageScale, 0.5, 0.5));
                    group.Children.Add(new RotateTransform(_maskImageRotation, 0.5, 0.5));
                    group.Children.Add(new TranslateTransform(_maskImageOffsetX, _maskImageOffsetY));
                    brush.RelativeTransform = group;
                    target.OpacityMask = brush;
                    return;
                }
                catch
                {
                }
            }

            target.OpacityMask = null;
        }

        /// <summary>
        /// Hit test for starting an image-mask drag: the guide bitmap's uniformly fitted rectangle
        /// is scaled about its center and shifted by the offsets in pixels, without applying the
        /// rotation. Returns false whenever no guide bitmap is loaded.
        /// </summary>
        private bool IsPointInsideImageMask(Point pos)
        {
            if (!_useImageMask || string.IsNullOrWhiteSpace(_maskImagePath) || !System.IO.File.Exists(_maskImagePath) || _guideBitmap == null)
                return false;

            var dest = GetDisplayedImageRect(_guideBitmap.PixelWidth, _guideBitmap.PixelHeight);
            var scale = _maskImageScale <= 0 ? 1.0 : _maskImageScale;
            var width = dest.Width * scale;
            var height = dest.Height * scale;
            var rect = new Rect(
                dest.X + (dest.Width - width) / 2 + (_maskImageOffsetX * DesignWidth),
                dest.Y + (dest.Height - height) / 2 + (_maskImageOffsetY * DesignHeight),
                width,
                height);
            return rect.Contains(pos);
        }
        /// <summary>
        /// Sets the slider under the guard so the points aren't rotated again, and makes 0 the
        /// baseline for later relative changes.
        /// </summary>
        private void ResetRotationState()
        {
            _isApplyingRotation = true;
            RotationSlider.Value = 0;
            _lastRotationDegrees = 0;
            _isApplyingRotation = false;
            UpdateRotationText();
        }

        /// <summary>
        /// Sets the slider under the guard so the points aren't rescaled, and makes 1.0 the
        /// baseline for later ratios.
        /// </summary>
        private void ResetScaleState()
        {
            _isApplyingScale = true;
            ScaleSlider.Value = 1.0;
            _lastScaleFactor = 1.0;
            _isApplyingScale = false;
            UpdateScaleText();
        }


        private void UpdateScaleText()
        {
            if (ScaleValueText == null || ScaleSlider == null) return;
            ScaleValueText.Text = $"{ScaleSlider.Value * 100:0}%";
        }


        private void UpdateMoveMaskButtonText()
        {
            if (MoveMaskButton == null) return;
            MoveMaskButton.Content = _moveMaskMode ? "Mover máscara inteira: ligado" : "Mover máscara inteira";
        }

        private void UpdateMagicWandButtonText()
        {
            _ = _magicWandMode;
        }

        private static int GetImportedMaskTolerance()
        {
            return 24;
        }

        private void UpdateRotationText()
        {
            if (RotationValueText == null || RotationSlider == null) return;
            RotationValueText.Text = $"{RotationSlider.Value:0}°";
        }

        /// <summary>
        /// Rotates in canvas pixels around the average of the vertices; in normalized units a turn
        /// would skew the shape on the 16:9 canvas. Example: center (640, 360) and vertex (740,
        /// 360) turned 90 degrees gives (640, 460), which appears clockwise because y grows
        /// downward. Vertices pushed past an edge are clamped, flattening that part of the shape.
        /// </summary>
        private void RotateShape(double deltaDegrees)
        {
            if (_points.Count < 3 || Math.Abs(deltaDegrees) < 0.001) return;
            var radians = deltaDegrees * Math.PI / 180.0;
            var centerX = _points.Average(p => p.X) * DesignWidth;
            var centerY = _points.Average(p => p.Y) * DesignHeight;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            foreach (var p in _points)
            {
                var x = p.X * DesignWidth;
                var y = p.Y * DesignHeight;
                var dx = x - centerX;
                var dy = y - centerY;
                var newX = centerX + (dx * cos - dy * sin);
                var newY = centerY + (dx * sin + dy * cos);
                p.X = Clamp01(newX / DesignWidth);
                p.Y = Clamp01(newY / DesignHeight);
            }
        }

        /// <summary>
        /// Clamps the move against the bounding box so the whole polygon stays inside 0..1 and
        /// keeps its shape: with the leftmost vertex at 0.05, a delta of -0.1 becomes -0.05.
        /// </summary>
        private void MoveShape(double deltaX, double deltaY)
        {
            if (_points.Count < 3)
                return;

            var currentMinX = _points.Min(p => p.X);
            var currentMaxX = _points.Max(p => p.X);
            var currentMinY = _points.Min(p => p.Y);
            var currentMaxY = _points.Max(p => p.Y);

            deltaX = Math.Max(-currentMinX, Math.Min(1 - currentMaxX, deltaX));
            deltaY = Math.Max(-currentMinY, Math.Min(1 - currentMaxY, deltaY));

            foreach (var point in _points)
            {
                point.X = Clamp01(point.X + deltaX);
                point.Y = Clamp01(point.Y + deltaY);
            }
        }

        /// <summary>
        /// Scales about the vertex average and returns the factor actually used. For growth it
        /// finds the largest factor that keeps every vertex inside 0..1: a center at 0.5 and a
        /// vertex at 0.9 give (1 - 0.5) / 0.4 = 1.25. Shrinking is applied as asked. Fewer than
        /// three points or a non-positive ratio returns 1.0 and changes nothing.
        /// </summary>
        private double ScaleShape(double scaleRatio)
        {
            if (_points.Count < 3 || scaleRatio <= 0) return 1.0;
            var centerX = _points.Average(p => p.X);
            var centerY = _points.Average(p => p.Y);
            var limit = double.MaxValue;
            foreach (var point in _points)
            {
                var dx = point.X - centerX;
                var dy = point.Y - centerY;
                if (dx > 0) limit = Math.Min(limit, (1.0 - centerX) / dx);
                else if (dx < 0) limit = Math.Min(limit, (0.0 - centerX) / dx);
                if (dy > 0) limit = Math.Min(limit, (1.0 - centerY) / dy);
                else if (dy < 0) limit = Math.Min(limit, (0.0 - centerY) / dy);
            }
            // A vertex already touching an edge in its direction from the center gives a limit of
            // exactly 1, so any growth is blocked.
            if (double.IsInfinity(limit) || limit <= 0) limit = 1.0;
            var applied = scaleRatio > 1.0 ? Math.Min(scaleRatio, limit) : scaleRatio;
            foreach (var point in _points)
            {
                point.X = Clamp01(centerX + (point.X - centerX) * applied);
                point.Y = Clamp01(centerY + (point.Y - centerY) * applied);
            }
            return applied;
        }


        /// <summary>
        /// Switches to image mask mode using the loaded guide image.
        /// </summary>
        private void CreateMaskFromGuide_Click(object sender, RoutedEventArgs e)
        {
            ApplyGuideImageAsMask();
        }

        private void ApplyMagicWandSelection(Point canvasPoint)
        {
            if (_guideBitmap == null)
            {
                System.Windows.MessageBox.Show(this, "Carregue uma imagem-guia antes de usar a varinha mágica.", "Varinha mágica", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var displayRect = GetDisplayedImageRect(_guideBitmap.PixelWidth, _guideBitmap.PixelHeight);
            if (!displayRect.Contains(canvasPoint))
                return;

            var imageX = (int)Math.Round((canvasPoint.X - displayRect.X) / displayRect.Width * (_guideBitmap.PixelWidth - 1));
            var imageY = (int)Math.Round((canvasPoint.Y - displayRect.Y) / displayRect.Height * (_guideBitmap.PixelHeight - 1));
            var tolerance = GetImportedMaskTolerance();

            var contourRegion = ExtractWholeImageContourRegion(_guideBitmap, tolerance);
            if (contourRegion.Count < 40)
            {
                contourRegion = FloodFillRegion(_guideBitmap, imageX, imageY, tolerance);
            }

            if (contourRegion.Count < 40)
                return;

            var imagePolygon = BuildBoundaryPolygon(contourRegion, _guideBitmap.PixelWidth, _guideBitmap.PixelHeight);
            var canvasPolygon = MapImagePolygonToCanvas(imagePolygon, _guideBitmap.PixelWidth, _guideBitmap.PixelHeight);
            if (canvasPolygon.Count < 3)
                return;

            PushUndoSnapshot();
            _points.Clear();
            _points.AddRange(canvasPolygon);
            ResetRotationState();
            ResetScaleState();
            _magicWandMode = false;
            Cursor = Cursors.Arrow;
            UpdateMagicWandButtonText();
            Redraw();
        }

        /// <summary>
        /// Needs a decoded guide bitmap, not just a path; resets the image transform and both
        /// sliders before repainting.
        /// </summary>
        private void ApplyGuideImageAsMask()
        {
            if (_guideBitmap == null || string.IsNullOrWhiteSpace(_guideImagePath))
                return;

            _useImageMask = true;
            _maskImagePath = _guideImagePath;
            _maskImageOffsetX = 0;
            _maskImageOffsetY = 0;
            _maskImageScale = 1.0;
            _maskImageRotation = 0;
            ResetRotationState();
            ResetScaleState();
            Redraw();
        }

        /// <summary>
        /// Separates an object from its background by flood-filling inward from every border pixel,
        /// absorbing neighbours that are nearly transparent or close in color to the pixel they
        /// were reached from, so gradual gradients are absorbed step by step. Remaining pixels with
        /// alpha of at least 16 form the object, and only its largest 4-connected piece is
        /// returned, as flat indices y × width + x.
        /// </summary>
        private static HashSet<int> ExtractWholeImageContourRegion(BitmapSource bitmap, int tolerance)
        {
            static int PixelIndex(int pixelX, int pixelY, int rowStride)
            {
                // Byte offset of a pixel, with four bytes per pixel.
                return pixelY * rowStride + pixelX * 4;
            }

            // Squared color distance over the first three bytes of each pixel (blue, green, red in
            // BGRA order); alpha is ignored.
            static int DistSq(byte[] px, int idxA, int idxB)
            {
                int db = px[idxA] - px[idxB];
                int dg = px[idxA + 1] - px[idxB + 1];
                int dr = px[idxA + 2] - px[idxB + 2];
                return db * db + dg * dg + dr * dr;
            }

            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            if (width <= 1 || height <= 1)
                return new HashSet<int>();

            // The buffer is read as four bytes per pixel with tightly packed rows, so row y starts
            // at byte y × width × 4.
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            bitmap.CopyPixels(pixels, stride, 0);

            // Threshold summed over three channels: with tolerance 24 it is 1728, which a
            // difference of 24 on all three channels reaches exactly.
            int thresholdSq = tolerance * tolerance * 3;
            bool[] background = new bool[width * height];
            bool[] visited = new bool[width * height];
            var queue = new Queue<int>();

            // Every border pixel is taken as background whatever its color; the visited flags keep
            // each pixel from being queued twice.
            bool TrySeedBackground(int x, int y)
            {
                int idx = y * width + x;
                if (visited[idx])
                    return false;

                visited[idx] = true;
                background[idx] = true;
                queue.Enqueue(idx);
                return true;
            }

            for (int x = 0; x < width; x++)
            {
                TrySeedBackground(x, 0);
                TrySeedBackground(x, height - 1);
            }

            // The side columns skip the first and last rows, which the loop above already seeded.
            for (int y = 1; y < height - 1; y++)
            {
                TrySeedBackground(0, y);
                TrySeedBackground(width - 1, y);
            }

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                int x = current % width;
                int y = current / width;
                int idxBase = PixelIndex(x, y, stride);

                void VisitNeighbor(int nx, int ny)
                {
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                        return;

                    int n = ny * width + nx;
                    if (visited[n])
                        return;

                    int idxN = PixelIndex(nx, ny, stride);
                    byte alpha = pixels[idxN + 3];

                    bool mergeTransparent = alpha < 16;
                    // Compares with the pixel the fill came from, not with the seed.
                    bool mergeSimilar = DistSq(pixels, idxBase, idxN) <= thresholdSq;

                    if (mergeTransparent || mergeSimilar)
                    {
                        visited[n] = true;
                        background[n] = true;
                        queue.Enqueue(n);
                    }
                }

                VisitNeighbor(x - 1, y);
                VisitNeighbor(x + 1, y);
                VisitNeighbor(x, y - 1);
                VisitNeighbor(x, y + 1);
            }

            // Background pixels and pixels with alpha under 16 are excluded; the rest is the
            // candidate object.
            bool[] objectMask = new bool[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    int p = PixelIndex(x, y, stride);
                    byte alpha = pixels[p + 3];
                    objectMask[i] = alpha >= 16 && !background[i];
                }
            }

            return ExtractLargestConnectedRegion(objectMask, width, height);
        }

        private static bool HasUsefulTransparency(BitmapSource bitmap)
        {
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            if (width <= 1 || height <= 1)
                return false;

            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            bitmap.CopyPixels(pixels, stride, 0);

            int transparentPixels = 0;
            int totalPixels = width * height;
            for (int i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] < 250)
                    transparentPixels++;
            }

            return transparentPixels > totalPixels / 100;
        }

        private static HashSet<int> ExtractOpaqueRegion(BitmapSource bitmap)
        {
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            if (width <= 1 || height <= 1)
                return new HashSet<int>();

            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            bitmap.CopyPixels(pixels, stride, 0);

            bool[] objectMask = new bool[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int p = y * stride + x * 4;
                    objectMask[y * width + x] = pixels[p + 3] >= 16;
                }
            }

            return ExtractLargestConnectedRegion(objectMask, width, height);
        }

        /// <summary>
        /// Labels 4-connected regions of true cells with a breadth-first search and keeps the
        /// biggest; on a tie the one found first in row order wins. The result is empty when no
        /// cell is true.
        /// </summary>
        private static HashSet<int> ExtractLargestConnectedRegion(bool[] mask, int width, int height)
        {
            bool[] visited = new bool[mask.Length];
            HashSet<int> best = new HashSet<int>();
            var queue = new Queue<int>();

            void TryVisit(int nidx)
            {
                if (nidx < 0 || nidx >= mask.Length || visited[nidx] || !mask[nidx])
                    return;
                visited[nidx] = true;
                queue.Enqueue(nidx);
            }

            for (int idx = 0; idx < mask.Length; idx++)
            {
                if (!mask[idx] || visited[idx])
                    continue;

                var component = new HashSet<int>();
                visited[idx] = true;
                queue.Enqueue(idx);

                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
                    component.Add(current);
                    int x = current % width;
                    int y = current / width;

                    // The row-boundary checks stop a step from the last column wrapping into the
                    // first column of the next row.
                    if (x > 0) TryVisit(current - 1);
                    if (x < width - 1) TryVisit(current + 1);
                    if (y > 0) TryVisit(current - width);
                    if (y < height - 1) TryVisit(current + width);
                }

                if (component.Count > best.Count)
                    best = component;
            }

            return best;
        }

        /// <summary>
        /// Traces the outline of a pixel region along pixel edges. Each region pixel contributes
        /// the sides of its square that face a non-region pixel or the image edge, stored as an
        /// undirected graph keyed by corner coordinates from (0, 0) to (width, height). The walk
        /// starts at the top-most, then left-most corner and follows edges until it returns there;
        /// the chain is then thinned and divided by width and height into 0..1 points.
        /// </summary>
        private static List<MaskPoint> BuildBoundaryPolygon(HashSet<int> region, int width, int height)
        {
            if (region.Count == 0 || width <= 1 || height <= 1)
                return new List<MaskPoint>();

            var mask = new bool[width * height];
            foreach (var idx in region)
            {
                if (idx >= 0 && idx < mask.Length)
                    mask[idx] = true;
            }

            var segments = new Dictionary<(int X, int Y), List<(int X, int Y)>>();
            void AddSegment((int X, int Y) a, (int X, int Y) b)
            {
                if (!segments.TryGetValue(a, out var listA))
                {
                    listA = new List<(int X, int Y)>();
                    segments[a] = listA;
                }
                if (!listA.Contains(b)) listA.Add(b);

                if (!segments.TryGetValue(b, out var listB))
                {
                    listB = new List<(int X, int Y)>();
                    segments[b] = listB;
                }
                if (!listB.Contains(a)) listB.Add(a);
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!mask[y * width + x]) continue;
                    // Sides are emitted top, right, bottom, left, clockwise on screen; a single
                    // pixel at (2, 3) yields the corners (2,3), (3,3), (3,4) and (2,4).
                    if (y == 0 || !mask[(y - 1) * width + x]) AddSegment((x, y), (x + 1, y));
                    if (x == width - 1 || !mask[y * width + (x + 1)]) AddSegment((x + 1, y), (x + 1, y + 1));
                    if (y == height - 1 || !mask[(y + 1) * width + x]) AddSegment((x + 1, y + 1), (x, y + 1));
                    if (x == 0 || !mask[y * width + (x - 1)]) AddSegment((x, y + 1), (x, y));
                }
            }

            if (segments.Count == 0)
                return new List<MaskPoint>();

            // The top-left corner lies on the top edge of the uppermost pixels, so the walk begins
            // on the outer outline rather than around a hole.
            var start = segments.Keys
                .OrderBy(p => p.Y)
                .ThenBy(p => p.X)
                .First();

            var chain = new List<(int X, int Y)>();
            var current = start;
            (int X, int Y) previous = (start.X - 1, start.Y);
            // Caps the walk at eight steps per corner so a path that never leads back to the start
            // still ends.
            var safety = Math.Max(1, segments.Count * 8);

            while (safety-- > 0)
            {
                chain.Add(current);
                if (!segments.TryGetValue(current, out var nexts) || nexts.Count == 0)
                    break;

                (int X, int Y) nextPoint;
                if (nexts.Count == 1)
                {
                    nextPoint = nexts[0];
                }
                else
                {
                    // At a corner with several edges the candidate with the smallest positive turn
                    // from the incoming direction wins, with turns taken in (0, 2π], so going
                    // straight counts as 2π. Heading right, a step down scores π/2, back left π,
                    // up 3π/2 and straight on 2π.
                    var incomingAngle = Math.Atan2(current.Y - previous.Y, current.X - previous.X);
                    nextPoint = nexts
                        .Select(candidate =>
                        {
                            var outAngle = Math.Atan2(candidate.Y - current.Y, candidate.X - current.X);
                            var turn = outAngle - incomingAngle;
                            while (turn <= 0) turn += Math.PI * 2;
                            return (candidate, turn);
                        })
                        .OrderBy(t => t.turn)
                        .ThenBy(t => Math.Pow(t.Item1.X - current.X, 2) + Math.Pow(t.Item1.Y - current.Y, 2))
                        .First().Item1;
                }

                previous = current;
                current = nextPoint;
                if (current == start)
                    break;
            }

            if (chain.Count < 3)
                return new List<MaskPoint>();

            var compact = new List<(int X, int Y)>();
            int n = chain.Count;
            // Keeps about 220 points for long outlines: 1000 corners give a step of 4, so every
            // fourth corner is kept, about 250 in all. With a step of 1 only corners where the
            // direction changes are kept.
            int step = Math.Max(1, n / 220);
            for (int i = 0; i < n; i += step)
            {
                var a = chain[(i - step + n) % n];
                var b = chain[i];
                var c = chain[(i + step) % n];
                var sameDirection = (b.X - a.X) == (c.X - b.X) && (b.Y - a.Y) == (c.Y - b.Y);
                if (compact.Count == 0 || !sameDirection || step > 1)
                    compact.Add(b);
            }

            // Falls back to the full chain if thinning leaves fewer than three points.
            if (compact.Count < 3)
                compact = chain;

            // Corner coordinates run from 0 to width, so dividing by width maps the right edge of
            // the image to exactly 1.
            return compact
                .Select(p => new MaskPoint(
                    Clamp01(p.X / (double)Math.Max(1, width)),
                    Clamp01(p.Y / (double)Math.Max(1, height))))
                .ToList();
        }

        /// <summary>
        /// Maps 0..1 image coordinates into the image's uniformly fitted rectangle and back to
        /// canvas-normalized coordinates. For a 1000×1000 image fitted to (280, 0, 720, 720), the
        /// image point (0.5, 0.5) lands at canvas (640, 360), i.e. (0.5, 0.5), and (0, 0) lands at
        /// (280 / 1280, 0), about (0.219, 0).
        /// </summary>
        private List<MaskPoint> MapImagePolygonToCanvas(List<MaskPoint> imagePoints, int pixelWidth, int pixelHeight)
        {
            if (imagePoints.Count == 0)
                return imagePoints;

            var rect = GetDisplayedImageRect(pixelWidth, pixelHeight);
            return imagePoints
                .Select(p => new MaskPoint(
                    Clamp01((rect.X + p.X * rect.Width) / DesignWidth),
                    Clamp01((rect.Y + p.Y * rect.Height) / DesignHeight)))
                .ToList();
        }

        /// <summary>
        /// Breadth-first fill from a start pixel, accepting 4-connected pixels whose color is
        /// within the tolerance of the start pixel, not of their neighbour. Pixels are marked
        /// visited when queued, so each is tested once, and a rejected pixel is not expanded. The
        /// fill stops once the region holds half of the image's pixels. Indices are y × width + x,
        /// and the start coordinates must lie inside the bitmap.
        /// </summary>
        private static HashSet<int> FloodFillRegion(BitmapSource bitmap, int startX, int startY, int tolerance)
        {
            static int DistSq(byte[] px, int i1, int i2)
            {
                int db = px[i1] - px[i2];
                int dg = px[i1 + 1] - px[i2 + 1];
                int dr = px[i1 + 2] - px[i2 + 2];
                return db * db + dg * dg + dr * dr;
            }

            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            bitmap.CopyPixels(pixels, stride, 0);

            int startIndex = startY * stride + startX * 4;
            int thresholdSq = tolerance * tolerance * 3;
            bool[] visited = new bool[width * height];
            HashSet<int> region = new HashSet<int>();
            var queue = new Queue<(int X, int Y)>();
            queue.Enqueue((startX, startY));
            visited[startY * width + startX] = true;

            while (queue.Count > 0 && region.Count < width * height / 2)
            {
                var (x, y) = queue.Dequeue();
                int idx = y * width + x;
                int pidx = y * stride + x * 4;
                int dist = DistSq(pixels, startIndex, pidx);
                if (dist > thresholdSq)
                    continue;

                region.Add(idx);
                if (x > 0 && !visited[idx - 1]) { visited[idx - 1] = true; queue.Enqueue((x - 1, y)); }
                if (x < width - 1 && !visited[idx + 1]) { visited[idx + 1] = true; queue.Enqueue((x + 1, y)); }
                if (y > 0 && !visited[idx - width]) { visited[idx - width] = true; queue.Enqueue((x, y - 1)); }
                if (y < height - 1 && !visited[idx + width]) { visited[idx + width] = true; queue.Enqueue((x, y + 1)); }
            }

            return region;
        }

        /// <summary>
        /// Fits an image of the given pixel size into the 1280×720 canvas, keeping its aspect and
        /// splitting the spare space evenly: a 1000×1000 image gives a 720-wide rectangle at x 280,
        /// and a 2000×500 image a 320-high rectangle at y 200.
        /// </summary>
        private static Rect GetDisplayedImageRect(int pixelWidth, int pixelHeight)
        {
            var containerWidth = DesignWidth;
            var containerHeight = DesignHeight;
            var imageRatio = pixelWidth / (double)pixelHeight;
            var containerRatio = containerWidth / containerHeight;

            if (imageRatio > containerRatio)
            {
                var height = containerWidth / imageRatio;
                var y = (containerHeight - height) / 2.0;
                return new Rect(0, y, containerWidth, height);
            }

            var width = containerHeight * imageRatio;
            var x = (containerWidth - width) / 2.0;
            return new Rect(x, 0, width, containerHeight);
        }
        /// <summary>
        /// Even-odd ray casting in canvas pixels: each edge crossed by a horizontal ray running
        /// right from pos flips the result. An edge counts only when its ends lie on opposite sides
        /// of pos.Y, which excludes horizontal edges before the division.
        /// </summary>
        private bool IsPointInsidePolygon(Point pos)
        {
            var inside = false;
            for (int i = 0, j = _points.Count - 1; i < _points.Count; j = i++)
            {
                var pi = ToCanvasPoint(_points[i]);
                var pj = ToCanvasPoint(_points[j]);
                var intersects = ((pi.Y > pos.Y) != (pj.Y > pos.Y)) &&
                                 (pos.X < (pj.X - pi.X) * (pos.Y - pi.Y) / ((pj.Y - pi.Y) == 0 ? 0.000001 : (pj.Y - pi.Y)) + pi.X);
                if (intersects) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// The new vertex goes right after the first vertex of the nearest segment, between
        /// vertices i and i+1: nearest segment 2 puts it at index 3. With fewer than two vertices
        /// it is appended.
        /// </summary>
        private void InsertPointAtBestSegment(Point pos)
        {
            var segment = FindClosestSegmentIndex(pos);
            var newPoint = new MaskPoint(
                Clamp01(pos.X / DesignWidth),
                Clamp01(pos.Y / DesignHeight));

            if (segment < 0)
            {
                _points.Add(newPoint);
                return;
            }

            _points.Insert(segment + 1, newPoint);
        }

        /// <summary>
        /// Segment i runs from vertex i to vertex i+1, and the last wraps to vertex 0, so the
        /// closing edge counts too. Ties keep the lower index.
        /// </summary>
        private int FindClosestSegmentIndex(Point pos)
        {
            if (_points.Count < 2)
                return -1;

            var nearest = -1;
            var nearestDistance = double.MaxValue;
            for (int i = 0; i < _points.Count; i++)
            {
                var a = ToCanvasPoint(_points[i]);
                var b = ToCanvasPoint(_points[(i + 1) % _points.Count]);
                var d = DistanceToSegment(pos, a, b);
                if (d < nearestDistance)
                {
                    nearestDistance = d;
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Nearest vertex within maxDistance canvas pixels, or -1; with equal distances the later
        /// vertex wins because the comparison uses &lt;=.
        /// </summary>
        private int FindNearestHandleIndex(Point pos, double maxDistance)
        {
            var nearest = -1;
            var bestDistance = maxDistance;
            for (int i = 0; i < _points.Count; i++)
            {
                var handle = ToCanvasPoint(_points[i]);
                var distance = (handle - pos).Length;
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Projects p onto the line through a and b, clamping the parameter to 0..1 so the nearest
        /// point stays on the segment; Vector.Multiply of two vectors is their dot product. With a
        /// (0,0), b (10,0) and p (15,5), t is 1.5, clamped to 1, so the distance is measured from
        /// (10,0): about 7.07. A near-zero-length segment is measured to a.
        /// </summary>
        private static double DistanceToSegment(Point p, Point a, Point b)
        {
            var ab = b - a;
            if (ab.LengthSquared < 0.0001)
                return (p - a).Length;

            var t = Vector.Multiply(p - a, ab) / ab.LengthSquared;
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            var projection = a + ab * t;
            return (p - projection).Length;
        }

        private static IEnumerable<MaskPoint> CreateCirclePoints(double centerX, double centerY, double radiusY, int segments)
        {
            // radiusY é o alvo principal. O círculo tem leve ajuste horizontal para
            // preservar visualmente a proporção 1280x720 dentro do editor.
            var radiusX = radiusY * 0.5625;
            // With radiusY 0.42 this gives radiusX 0.23625, and both radii come to 302.4 canvas
            // pixels.
            return CreateEllipsePoints(centerX, centerY, radiusX, radiusY, segments);
        }

        /// <summary>
        /// Evenly spaced angles starting at the right-most point; since y grows downward, the
        /// points run clockwise on screen. Points outside 0..1 are clamped, which flattens the
        /// shape at the edges.
        /// </summary>
        private static IEnumerable<MaskPoint> CreateEllipsePoints(double centerX, double centerY, double radiusX, double radiusY, int segments)
        {
            for (var i = 0; i < segments; i++)
            {
                var t = 2 * Math.PI * i / segments;
                yield return new MaskPoint(
                    Clamp01(centerX + Math.Cos(t) * radiusX),
                    Clamp01(centerY + Math.Sin(t) * radiusY));
            }
        }

        /// <summary>
        /// Arc from the left end (angle π) over the top to the right end (angle 0), subtracting the
        /// sine so it bulges upward on the canvas, followed by the two base corners, for segments +
        /// 3 points in all.
        /// </summary>
        private static IEnumerable<MaskPoint> CreateSemiCirclePoints(double centerX, double centerY, double radiusX, double radiusY, int segments)
        {
            var points = new List<MaskPoint>();
            for (var i = 0; i <= segments; i++)
            {
                var t = Math.PI - Math.PI * i / segments;
                points.Add(new MaskPoint(
                    Clamp01(centerX + Math.Cos(t) * radiusX),
                    Clamp01(centerY - Math.Sin(t) * radiusY)));
            }
            // Fecha a forma no segmento inferior.
            points.Add(new MaskPoint(Clamp01(centerX + radiusX), Clamp01(centerY)));
            points.Add(new MaskPoint(Clamp01(centerX - radiusX), Clamp01(centerY)));
            return points;
        }

        private static Point ToCanvasPoint(MaskPoint point)
        {
            return new Point(point.X * DesignWidth, point.Y * DesignHeight);
        }

        /// <summary>
        /// Deep copy with clamping, so a copy never shares MaskPoint objects with the working list.
        /// </summary>
        private static List<MaskPoint> ClonePoints(IEnumerable<MaskPoint> points)
        {
            return points.Select(p => new MaskPoint(Clamp01(p.X), Clamp01(p.Y))).ToList();
        }

        private static double Clamp01(double value)
        {
            if (value < 0) return 0;
            if (value > 1) return 1;
            return value;
        }

        /// <summary>
        /// Editor state for one undo step; its Points list is a ClonePoints copy and is cloned
        /// again on restore, so later edits never alter a stored entry.
        /// </summary>
        private sealed record EditorSnapshot(
            List<MaskPoint> Points,
            double RotationDegrees,
            double ScaleFactor,
            bool UseImageMask,
            string MaskImagePath,
            double MaskImageOffsetX,
            double MaskImageOffsetY,
            double MaskImageScale,
            double MaskImageRotation,
            double VideoScale,
            double VideoOffsetX,
            double VideoOffsetY);
    }
}
