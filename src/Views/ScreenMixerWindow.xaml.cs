/*
 * Composites video, image and text layers onto one display in a borderless, topmost, black window,
 * with each layer keyed by a mapping Guid. Each layer sits in its own clipping Grid host. Each
 * host goes below a full-window black rectangle whose opacity gives the blackout effect. Callers
 * attach a layer and then push mask, transform and text settings through the Update methods. Those
 * settings are stored on the layer record and applied again on resize, because offsets and polygon
 * clips are computed from pixel sizes. RefreshVisibility shows or hides the window depending on
 * whether any layer or the blackout has nonzero opacity, and the warmup methods let the window be
 * shown transparent ahead of content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArtNetMediaBridge.Helpers;
using ArtNetMediaBridge.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace ArtNetMediaBridge.Views;

public class ScreenMixerWindow : Window
{
    /// <summary>
    /// Holds every layer host plus the blackout overlay, which stays the last child and keeps the
    /// highest Z index.
    /// </summary>
    private readonly Grid _rootGrid;
    /// <summary>
    /// A mapping has at most one layer here, because every Attach call removes an existing layer
    /// for the same id before adding a new one.
    /// </summary>
    private readonly Dictionary<Guid, LayerVisual> _layers = new();
        /// <summary>
        /// One-based display number, forced to at least 1 by the constructor.
        /// </summary>
        private readonly int _screenIndex;
    private readonly Rectangle _blackoutOverlay;
    /// <summary>
    /// Clamped to the range 0 to 1; values above 0.001 count as an active blackout when deciding
    /// visibility.
    /// </summary>
    private double _blackoutOpacity;
    /// <summary>
    /// Lets RefreshVisibility place the window again if it became visible before any placement had
    /// happened.
    /// </summary>
    private bool _hasMovedToConfiguredScreen;
    /// <summary>
    /// True while the window is shown at zero opacity and no content is visible yet.
    /// </summary>
    private bool _isInvisibleWarmup;

    public event Action? ResetAllRequested;
    public event Action<Key>? ShortcutKeyPressed;

public ScreenMixerWindow(int screenIndex)
{
    // For example, 0 or -3 both become display 1.
    _screenIndex = screenIndex < 1 ? 1 : screenIndex;
    Title = $"Tela {_screenIndex}";
    WindowStyle = WindowStyle.None;
    ResizeMode = ResizeMode.NoResize;
    WindowState = WindowState.Normal;
    WindowStartupLocation = WindowStartupLocation.Manual;
    ShowInTaskbar = false;
    Topmost = true;
    Background = Brushes.Black;
    AllowsTransparency = false;

    _rootGrid = new Grid { Background = Brushes.Black };

    _blackoutOverlay = new Rectangle
    {
        Fill = Brushes.Black,
        Opacity = 0.0,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        IsHitTestVisible = false
    };

    // The highest Z index keeps the overlay above every layer host, whatever order SetLayerOrder
    // assigns.
    Panel.SetZIndex(_blackoutOverlay, int.MaxValue);
    _rootGrid.Children.Add(_blackoutOverlay);

    Content = _rootGrid;

    // Placement converts device pixels through the window's PresentationSource, so it runs once
    // the window has loaded.
    Loaded += (_, _) => MoveToConfiguredScreen();
    // Polygon clips and video offsets are computed in host pixels, so they must be rebuilt when
    // the window size changes.
    SizeChanged += (_, _) =>
    {
        RefreshAllMasks();
        RefreshAllVideoTransforms();
    };

    // Capturado como tunneling para o atalho ser processado antes de qualquer
    // TextBox/Slider da janela tentar consumi-lo como caractere de edição ou navegação.
    PreviewKeyDown += ScreenMixerWindow_PreviewKeyDown;
}

private void ScreenMixerWindow_PreviewKeyDown(object? sender, KeyEventArgs e)
{
    // The reset shortcut is checked before the modifier filter below, so it can still fire when
    // modifier keys are held.
    if (KeyboardShortcutHelper.IsResetAllShortcut(e))
    {
        // The handler is captured now and run later at Input priority, so subscribers run after
        // this key event has finished routing.
        var resetHandler = ResetAllRequested;
        Dispatcher.BeginInvoke(new Action(() => resetHandler?.Invoke()), DispatcherPriority.Input);
        e.Handled = true;
        return;
    }

    // Only unmodified, non-repeating presses count, so holding a key fires the shortcut once.
    if (Keyboard.Modifiers != ModifierKeys.None || e.IsRepeat)
        return;

    var key = KeyboardShortcutHelper.GetActualKey(e);
    // Keys the helper rejects are not marked handled and continue through normal key processing.
    if (!KeyboardShortcutHelper.IsAssignableShortcutKey(key))
        return;

    ShortcutKeyPressed?.Invoke(key);
    e.Handled = true;
}

public void AttachLayer(Guid mappingId, MediaElement mediaElement)
{

        // Attaching the same element again for the same id does nothing, which keeps its stored
        // mask and transform. A different element replaces the layer and resets those settings to
        // defaults.
        if (_layers.TryGetValue(mappingId, out var current) && ReferenceEquals(current.MediaElement, mediaElement))
            return;

        RemoveLayer(mappingId);

        mediaElement.Stretch = Stretch.Uniform;
        mediaElement.HorizontalAlignment = HorizontalAlignment.Stretch;
        mediaElement.VerticalAlignment = VerticalAlignment.Stretch;
        mediaElement.Visibility = Visibility.Visible;
        // The layer starts transparent; RefreshVisibility counts it only once a caller raises its
        // opacity above 0.001.
        mediaElement.Opacity = 0.0;
        // A centered origin makes VideoScale zoom around the middle of the frame rather than the
        // top-left corner.
        mediaElement.RenderTransformOrigin = new Point(0.5, 0.5);

    var host = CreateHost();
    host.Children.Add(mediaElement);
    // The translation and polygon clip depend on the host's pixel size, so both are recomputed
    // whenever the host resizes.
    host.SizeChanged += (_, _) =>
    {
            if (_layers.TryGetValue(mappingId, out var layer))
            {
                ApplyVideoTransform(layer);
                ApplyMask(mappingId);
            }
        };

    // The element is stored both as VisualElement, which drives transforms and visibility, and as
    // MediaElement, which the same-element check above uses.
    _layers[mappingId] = new LayerVisual
    {
        Host = host,
        VisualElement = mediaElement,
        MediaElement = mediaElement,
        MaskEnabled = false,
        MaskPoints = [],
        VideoScale = 1.0
    };

    InsertHost(host);
}

public void AttachImageLayer(Guid mappingId, Image image)
{

        // This works the same way as AttachLayer, but for a still image, which is stored as
        // VisualElement and ImageElement.
        if (_layers.TryGetValue(mappingId, out var current) && ReferenceEquals(current.ImageElement, image))
            return;

        RemoveLayer(mappingId);

        image.Stretch = Stretch.Uniform;
        image.HorizontalAlignment = HorizontalAlignment.Stretch;
        image.VerticalAlignment = VerticalAlignment.Stretch;
        image.Visibility = Visibility.Visible;
        image.Opacity = 0.0;
        image.RenderTransformOrigin = new Point(0.5, 0.5);

    var host = CreateHost();
    host.Children.Add(image);
    host.SizeChanged += (_, _) =>
    {
            if (_layers.TryGetValue(mappingId, out var layer))
            {
                ApplyVideoTransform(layer);
                ApplyMask(mappingId);
            }
        };

    _layers[mappingId] = new LayerVisual
    {
        Host = host,
        VisualElement = image,
        ImageElement = image,
        MaskEnabled = false,
        MaskPoints = [],
        VideoScale = 1.0
    };

    InsertHost(host);
}


public void AttachTextLayer(Guid mappingId, TextBlock textBlock)
{
    // Reattaching the same TextBlock does nothing; otherwise the layer is rebuilt with default
    // offsets.
    if (_layers.TryGetValue(mappingId, out var current) && ReferenceEquals(current.TextBlock, textBlock))
        return;

    RemoveLayer(mappingId);

    textBlock.HorizontalAlignment = HorizontalAlignment.Stretch;
    textBlock.VerticalAlignment = VerticalAlignment.Center;
    textBlock.TextAlignment = TextAlignment.Center;
    textBlock.TextWrapping = TextWrapping.Wrap;
    textBlock.Background = Brushes.Transparent;
    textBlock.Visibility = Visibility.Visible;
    textBlock.Opacity = 0.0;
    // The 40-unit margin keeps wrapped text away from the screen edges, while vertical centering
    // keeps short text in the middle.
    textBlock.Margin = new Thickness(40);
    textBlock.RenderTransformOrigin = new Point(0.5, 0.5);

    var host = CreateHost();

    // The full-host rectangle sits behind the text and supplies its background color.
    var textBackgroundRectangle = new Rectangle
    {
        Fill = Brushes.Black,
        Opacity = 0.0,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        IsHitTestVisible = false
    };

    // A one-way binding to the text's opacity makes the background fade in and out together with
    // the text.
    BindingOperations.SetBinding(
        textBackgroundRectangle,
        UIElement.OpacityProperty,
        new Binding("Opacity")
        {
            Source = textBlock,
            Mode = BindingMode.OneWay
        });

    host.Children.Add(textBackgroundRectangle);
    host.Children.Add(textBlock);

    // Text hosts only re-apply the text offset on resize, because the offset is measured in host
    // pixels.
    host.SizeChanged += (_, _) =>
    {
        if (_layers.TryGetValue(mappingId, out var layer))
            ApplyTextTransform(layer);
    };

    // There is no VisualElement, so ApplyVideoTransform skips this layer and RefreshVisibility
    // checks the TextBlock's opacity instead.
    _layers[mappingId] = new LayerVisual
    {
        Host = host,
        TextBlock = textBlock,
        TextBackgroundRectangle = textBackgroundRectangle,
        MaskEnabled = false,
        MaskPoints = [],
        VideoScale = 1.0
    };

    InsertHost(host);
}

/// <summary>
/// ClipToBounds keeps scaled or offset content inside its host's area.
/// </summary>
private Grid CreateHost() => new()
{
    HorizontalAlignment = HorizontalAlignment.Stretch,
    VerticalAlignment = VerticalAlignment.Stretch,
    Background = Brushes.Transparent,
    ClipToBounds = true
};

private void InsertHost(Grid host)
{
    // Inserting at Count-1 places the new host just before the overlay, which is always the last
    // child. With only the overlay present, Count is 1, so the host goes at index 0.
    _rootGrid.Children.Insert(Math.Max(0, _rootGrid.Children.Count - 1), host);
    // After the insert, the new host gets Z equal to the number of hosts minus one, so the newest
    // layer draws on top. The first host gets 0 and the second gets 1.
    Panel.SetZIndex(host, _rootGrid.Children.Count - 2);
    Panel.SetZIndex(_blackoutOverlay, int.MaxValue);
}

/// <summary>
/// Earlier ids get lower Z indexes, so later ids draw on top. Ids with no attached layer are
/// skipped. Attached layers missing from the list are stacked above all listed ones in dictionary
/// order. For example, [A, B] with C also attached gives A=0, B=1, C=2.
/// </summary>
public void SetLayerOrder(IReadOnlyList<Guid> orderedMappingIds)
{
    var assignedIds = new HashSet<Guid>();
    var z = 0;

    foreach (var mappingId in orderedMappingIds)
    {
        if (_layers.TryGetValue(mappingId, out var layer))
        {
            Panel.SetZIndex(layer.Host, z++);
            assignedIds.Add(mappingId);
        }
    }

    // The ToList snapshot avoids enumerating the dictionary while the loop runs.
    foreach (var pair in _layers.Where(pair => !assignedIds.Contains(pair.Key)).ToList())
        Panel.SetZIndex(pair.Value.Host, z++);

    Panel.SetZIndex(_blackoutOverlay, int.MaxValue);
}

public void UpdateLayerMask(
    Guid mappingId,
    IReadOnlyList<MaskPoint>? maskPoints,
    bool maskEnabled,
    bool useImageMask = false,
    string? maskImagePath = null,
    double maskImageScale = 1.0,
    double maskImageRotation = 0.0,
    double maskImageOffsetX = 0.0,
    double maskImageOffsetY = 0.0,
    double videoScale = 1.0,
    double videoOffsetX = 0.0,
    double videoOffsetY = 0.0)
{
    // Unknown ids are ignored, so settings sent before a layer is attached are lost.
    if (!_layers.TryGetValue(mappingId, out var layer))
        return;

    layer.MaskEnabled = maskEnabled;
    // Points are copied into new instances, so later changes to the caller's list do not alter the
    // stored mask.
    layer.MaskPoints = maskPoints?.Select(p => new MaskPoint(p.X, p.Y)).ToList() ?? [];
    layer.UseImageMask = useImageMask;
    layer.MaskImagePath = maskImagePath ?? string.Empty;
    // Zero or negative scales fall back to 1, so for example -2 becomes 1.
    layer.MaskImageScale = maskImageScale <= 0.0 ? 1.0 : maskImageScale;
    layer.MaskImageRotation = maskImageRotation;
    layer.MaskImageOffsetX = maskImageOffsetX;
    layer.MaskImageOffsetY = maskImageOffsetY;
    layer.VideoScale = videoScale <= 0.0 ? 1.0 : videoScale;
    layer.VideoOffsetX = videoOffsetX;
    layer.VideoOffsetY = videoOffsetY;

    ApplyVideoTransform(layer);
    ApplyMask(mappingId);
}

public void UpdateTextLayer(
    Guid mappingId,
    string text,
    string? fontFamily,
    double fontSize,
    string? color,
    TextAlignment alignment,
    double textOffsetX = 0.0,
    double textOffsetY = 0.0,
    string? backgroundColor = "#FF000000")
{
    // Calls for ids that are not text layers are ignored.
    if (!_layers.TryGetValue(mappingId, out var layer) || layer.TextBlock == null)
        return;

    layer.TextBlock.Text = text ?? string.Empty;
    layer.TextBlock.FontFamily = new FontFamily(string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily);
    // Sizes at or below 1 fall back to 72.
    layer.TextBlock.FontSize = fontSize <= 1 ? 72 : fontSize;
    layer.TextBlock.TextAlignment = alignment;

    // A color string BrushConverter cannot parse throws, and the catch falls back to white.
    try
    {
        layer.TextBlock.Foreground =
            (Brush)new BrushConverter().ConvertFromString(
                string.IsNullOrWhiteSpace(color) ? "#FFFFFFFF" : color!)!;
    }
    catch
    {
        layer.TextBlock.Foreground = Brushes.White;
    }

    if (layer.TextBackgroundRectangle != null)
    {
        try
        {
            layer.TextBackgroundRectangle.Fill =
                (Brush)new BrushConverter().ConvertFromString(
                    string.IsNullOrWhiteSpace(backgroundColor) ? "#FF000000" : backgroundColor!)!;
        }
        catch
        {
            layer.TextBackgroundRectangle.Fill = Brushes.Black;
        }
    }

    // Offsets are stored so ApplyTextTransform can convert them to pixels again after a resize.
    layer.TextOffsetX = textOffsetX;
    layer.TextOffsetY = textOffsetY;

    ApplyTextTransform(layer);
}

private void ApplyTextTransform(LayerVisual layer)
{
    if (layer.TextBlock == null)
        return;

    var transformGroup = new TransformGroup();
    // An offset of 1 moves the text by half the host size. For a 1920-wide host, 0.5 gives 480
    // pixels. Math.Max keeps the factor at least 1 before layout, when ActualWidth is 0.
    transformGroup.Children.Add(new TranslateTransform(
        layer.TextOffsetX * Math.Max(1, layer.Host.ActualWidth) * 0.5,
        layer.TextOffsetY * Math.Max(1, layer.Host.ActualHeight) * 0.5));

    layer.TextBlock.RenderTransform = transformGroup;
}

private void ApplyVideoTransform(LayerVisual layer)
{
    if (layer.VisualElement == null)
        return;

    var transformGroup = new TransformGroup();
    // Scaling comes before translation in the group, so the pixel offset is not itself scaled.
    transformGroup.Children.Add(new ScaleTransform(layer.VideoScale <= 0.0 ? 1.0 : layer.VideoScale, layer.VideoScale <= 0.0 ? 1.0 : layer.VideoScale));
    // Offsets are fractions of the full host size; with a 1920-wide host, 0.25 moves the frame 480
    // pixels.
    transformGroup.Children.Add(new TranslateTransform(
        layer.VideoOffsetX * Math.Max(1, layer.Host.ActualWidth),
        layer.VideoOffsetY * Math.Max(1, layer.Host.ActualHeight)));

    layer.VisualElement.RenderTransform = transformGroup;
}

public void RemoveLayer(Guid mappingId)
{
    // Unknown ids are ignored. Window visibility is not re-evaluated here.
    if (_layers.TryGetValue(mappingId, out var layer))
    {
        _rootGrid.Children.Remove(layer.Host);
        _layers.Remove(mappingId);
    }
}

public void SetBlackoutOpacity(double opacity)
{
    var wasBlackoutActive = _blackoutOpacity > 0.001;

    // For example, 1.4 becomes 1 and -0.2 becomes 0.
    _blackoutOpacity = opacity < 0 ? 0 : opacity > 1 ? 1 : opacity;
    _blackoutOverlay.Opacity = _blackoutOpacity;

    Panel.SetZIndex(_blackoutOverlay, int.MaxValue);

    var blackoutIsActive = _blackoutOpacity > 0.001;
    // Visibility is re-evaluated only when the blackout crosses the 0.001 threshold, either on or
    // off.
    if (wasBlackoutActive != blackoutIsActive)
        RefreshVisibility();
}

public void MoveToConfiguredScreen()
{
    var screens = WinForms.Screen.AllScreens;
    if (screens.Length == 0)
        return;

    var idx = _screenIndex - 1;
    // An out-of-range index falls back to the first screen; for example, display 3 on a
    // two-monitor system uses screens[0].
    if (idx < 0 || idx >= screens.Length)
        idx = 0;

    var bounds = screens[idx].Bounds;

    // Screen bounds are device pixels while WPF places windows in device-independent units, so
    // they are converted for displays scaled other than 100%.
    var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
    var topLeft = fromDevice.Transform(new Point(bounds.Left, bounds.Top));
    var size = fromDevice.Transform(new Vector(bounds.Width, bounds.Height));

    Left = topLeft.X;
    Top = topLeft.Y;
    Width = size.X;
    Height = size.Y;

    // Normal state is required for the explicit Left, Top, Width and Height to take effect.
    WindowState = WindowState.Normal;
    _hasMovedToConfiguredScreen = true;
}

public void BeginInvisibleWarmup()
{
    // Does nothing if the window is already visible. Otherwise the window is shown at zero opacity
    // and placed on its display before any content has been made visible.
    if (IsVisible)
        return;

    _isInvisibleWarmup = true;
    Opacity = 0.0;
    Show();
    MoveToConfiguredScreen();
}

public void EndInvisibleWarmup()
{
    // Restores full opacity whether or not a warmup was in progress.
    if (_isInvisibleWarmup)
        _isInvisibleWarmup = false;

    if (Opacity < 1.0)
        Opacity = 1.0;
}

public void CancelInvisibleWarmup()
{
    // After restoring opacity, RefreshVisibility hides the window again if nothing is showing.
    if (!_isInvisibleWarmup)
        return;

    _isInvisibleWarmup = false;
    Opacity = 1.0;
    RefreshVisibility();
}

public void RefreshVisibility()
{
    // The ToList snapshot keeps the check over a copy of the layer records.
    var hasVisibleLayer = _layers.Values
        .ToList()
        .Any(v =>
            (v.VisualElement != null &&
             v.VisualElement.Opacity > 0.001) ||
            (v.TextBlock != null &&
             v.TextBlock.Opacity > 0.001));

    var blackoutOverlayActive = _blackoutOpacity > 0.001;
    
    // During warmup with nothing to show, the window stays shown but transparent instead of being
    // hidden.
    if (_isInvisibleWarmup && !hasVisibleLayer && !blackoutOverlayActive)
        return;

    if (_isInvisibleWarmup && (hasVisibleLayer || blackoutOverlayActive))
        EndInvisibleWarmup();

    if (hasVisibleLayer || blackoutOverlayActive)
    {
        var wasVisible = IsVisible;

        if (!wasVisible)
            Show();

        // Placement happens on the first Show and also whenever no placement has succeeded yet.
        if (!wasVisible || !_hasMovedToConfiguredScreen)
        {
            MoveToConfiguredScreen();
        }
    }
    else if (IsVisible)
    {
        // Clearing warmup and resetting opacity makes the next Show appear opaque.
        _isInvisibleWarmup = false;
        Opacity = 1.0;
        Hide();
    }
}

private void RefreshAllMasks()
{
    foreach (var mappingId in _layers.Keys.ToList())
        ApplyMask(mappingId);
}

private void RefreshAllVideoTransforms()
{
    foreach (var layer in _layers.Values.ToList())
        ApplyVideoTransform(layer);
}

private void ApplyMask(Guid mappingId)
{
    if (!_layers.TryGetValue(mappingId, out var layer))
        return;

    // The image mask takes precedence when its file exists and loads; otherwise the polygon is
    // used, and a disabled mask removes both.
    if (!layer.MaskEnabled)
    {
        layer.Host.Clip = null;
        layer.Host.OpacityMask = null;
        return;
    }

    // PNG como máscara de opacidade.
    if (layer.UseImageMask && !string.IsNullOrWhiteSpace(layer.MaskImagePath) && File.Exists(layer.MaskImagePath))
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // With OnLoad, the bitmap is read fully during EndInit, so the file is not kept open
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(layer.MaskImagePath, UriKind.Absolute);
            bitmap.EndInit();

            var brush = new ImageBrush(bitmap)
            {
                Stretch = Stretch.Uniform,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };

            var brushTransform = new TransformGroup();
            // A RelativeTransform works in unit brush coordinates, so 0.5,0.5 is the center. An
            // offset of 0.1 shifts the mask by a tenth of the host width. Rotation is in degrees.
            brushTransform.Children.Add(new ScaleTransform(
                layer.MaskImageScale <= 0.0 ? 1.0 : layer.MaskImageScale,
                layer.MaskImageScale <= 0.0 ? 1.0 : layer.MaskImageScale,
                0.5,
                0.5));
            brushTransform.Children.Add(new RotateTransform(layer.MaskImageRotation, 0.5, 0.5));
            brushTransform.Children.Add(new TranslateTransform(layer.MaskImageOffsetX, layer.MaskImageOffsetY));

            brush.RelativeTransform = brushTransform;

            // The clip is cleared so an older polygon clip does not combine with the image mask.
            layer.Host.Clip = null;
            layer.Host.OpacityMask = brush;
            return;
        }
        catch
        {
            // Se o PNG não puder ser lido, cai para a máscara por pontos como contingência.
            layer.Host.OpacityMask = null;
        }
    }

    layer.Host.OpacityMask = null;

    // Fewer than three points cannot enclose any area, so clipping is turned off.
    if (layer.MaskPoints.Count < 3)
    {
        layer.Host.Clip = null;
        return;
    }

    var width = layer.Host.ActualWidth;
    var height = layer.Host.ActualHeight;

    // Before layout the host has no size, so the previous clip is kept; the host SizeChanged
    // handler calls this method again.
    if (width <= 1 || height <= 1)
        return;

    var figure = new PathFigure();
    var firstPoint = layer.MaskPoints[0];
    // Points are normalized to the host size and clamped to its bounds. For example, (0.5, 1.2) on
    // a 1920×1080 host becomes (960, 1080).
    figure.StartPoint = new Point(Clamp01(firstPoint.X) * width, Clamp01(firstPoint.Y) * height);

    foreach (var point in layer.MaskPoints.Skip(1))
    {
        figure.Segments.Add(new LineSegment(
            new Point(Clamp01(point.X) * width, Clamp01(point.Y) * height),
            true));
    }

    // The figure is closed back to the first point and filled, so the clip is the polygon's
    // interior.
    figure.IsClosed = true;
    figure.IsFilled = true;

    layer.Host.Clip = new PathGeometry([figure]);
}

private static double Clamp01(double value)
{
    if (value < 0)
        return 0;

    if (value > 1)
        return 1;

    return value;
}

    /// <summary>
    /// Per-layer record: the host, the element references and the latest mask, transform and offset
    /// settings. The settings are settable so they can be replayed after each resize.
    /// </summary>
    private sealed class LayerVisual
    {
        public required Grid Host { get; init; }

        // Conteúdo visual da camada. Pode ser MediaElement ou Image.
        public FrameworkElement? VisualElement { get; init; }

        /// <summary>
        /// Used only to detect reattachment of the same element; ImageElement and TextBlock play
        /// the same role for their layer kinds.
        /// </summary>
        public MediaElement? MediaElement { get; init; }

        public Image? ImageElement { get; init; }
        public TextBlock? TextBlock { get; init; }

        public Rectangle? TextBackgroundRectangle { get; init; }
        public bool MaskEnabled { get; set; }
        public bool UseImageMask { get; set; }
        public string MaskImagePath { get; set; } = string.Empty;
        public double MaskImageScale { get; set; } = 1.0;
        public double MaskImageOffsetX { get; set; }
        public double MaskImageOffsetY { get; set; }
        public double MaskImageRotation { get; set; }
        public double VideoScale { get; set; } = 1.0;
        public double VideoOffsetX { get; set; }
        public double VideoOffsetY { get; set; }

        public double TextOffsetX { get; set; }
        public double TextOffsetY { get; set; }

        /// <summary>
        /// Normalized 0 to 1 coordinates relative to the host, owned by this record as a private
        /// copy.
        /// </summary>
        public List<MaskPoint> MaskPoints { get; set; } = [];
    }
}
