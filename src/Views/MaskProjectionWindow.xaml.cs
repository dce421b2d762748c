/*
 * Shows a video or image file full screen on a chosen monitor, or a solid colour when no file path
 * is given. What is visible is shaped by one of two masks: a polygon of points given as fractions
 * of the window size, used as a clip, or an image used as an opacity mask with its own scale,
 * rotation and offset. ApplyMask stores every setting in fields and rebuilds the clip, the mask
 * and the media transform from them. The window calls it again on Loaded and on every size change,
 * because the polygon and the media offset are turned into pixels from the current size. Escape
 * closes the window, and closing stops playback and releases the sources.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ArtNetMediaBridge.Helpers;
using ArtNetMediaBridge.Models;

using WinForms = System.Windows.Forms;

namespace ArtNetMediaBridge.Views;

public class MaskProjectionWindow : Window
{
    private readonly Grid _root;

    private readonly MediaElement _mediaElement;
    private readonly Image _imageElement;
    private FrameworkElement? _visualElement;

    private readonly Rectangle _screenColorLayer;

    /// <summary>
    /// Last settings passed to ApplyMask, kept so that Loaded and SizeChanged can rebuild the mask.
    /// Until ApplyMask is called from outside, the mask is off.
    /// </summary>
    private bool _maskEnabled;
    private bool _useImageMask;
    private double _maskImageRotation;
    private double _maskImageOffsetX;
    private double _maskImageOffsetY;
    private double _videoOffsetX;
    private double _videoOffsetY;
    private List<MaskPoint> _maskPoints = new();
    private string _maskImagePath = string.Empty;
    private double _maskImageScale = 1.0;
    private double _videoScale = 1.0;

    /// <summary>
    /// screenIndex counts monitors from 1, since MoveToScreen subtracts one. screenColor is any
    /// string BrushConverter accepts, such as "#FF202020". Blank or unparsable text gives black.
    /// </summary>
    public MaskProjectionWindow(string videoFilePath, int screenIndex, string? screenColor = null)
    {
        Title = "Projeção da máscara";

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;

        // The window has no border or buttons, so Escape is the keyboard way to close it.
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
            }
        };

        _root = new Grid
        {
            Background = Brushes.Black,
            ClipToBounds = true
        };
        // The colour layer shows only when the path is blank. A path that is given but is missing
        // or fails to load hides the colour layer and both media elements, leaving the grid's
        // black background.
        _screenColorLayer = new Rectangle
        {
            Fill = CreateBrush(screenColor, Brushes.Black),
            Visibility = string.IsNullOrWhiteSpace(videoFilePath)
                ? Visibility.Visible
                : Visibility.Collapsed,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch
        };
        _root.Children.Add(_screenColorLayer);

        // With manual behaviours nothing plays until Play is called in the Loaded handler. The
        // video is muted.
        _mediaElement = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Stretch = Stretch.Fill,
            Volume = 0,
            IsMuted = true,
            Opacity = 1.0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch
        };

        // Rewinding and playing again each time the media ends makes the video loop.
        _mediaElement.MediaEnded += (_, _) =>
        {
            try
            {
                _mediaElement.Position = TimeSpan.Zero;
                _mediaElement.Play();
            }
            catch
            {
                // ignora erro de replay no loop
            }
        };

        _imageElement = new Image
        {
            Stretch = Stretch.Fill,
            Opacity = 1.0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Visibility = Visibility.Collapsed
        };

        if (!string.IsNullOrWhiteSpace(videoFilePath) && File.Exists(videoFilePath))
        {
            if (MediaFileHelper.IsImageFile(videoFilePath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the file is not held open.
                    // Freezing makes the bitmap immutable.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(videoFilePath, UriKind.Absolute);
                    bitmap.EndInit();
                    if (bitmap.CanFreeze)
                        bitmap.Freeze();

                    _imageElement.Source = bitmap;
                    _imageElement.Visibility = Visibility.Visible;
                    _mediaElement.Visibility = Visibility.Collapsed;
                    _screenColorLayer.Visibility = Visibility.Collapsed;
                    _visualElement = _imageElement;
                }
                catch
                {
                    _imageElement.Visibility = Visibility.Collapsed;
                    _mediaElement.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                try
                {
                    // UriKind.Absolute throws for a relative path, which lands in the catch and
                    // hides the element.
                    _mediaElement.Source = new Uri(videoFilePath, UriKind.Absolute);
                    _visualElement = _mediaElement;
                    _screenColorLayer.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    _mediaElement.Visibility = Visibility.Collapsed;
                }
            }
        }
        else
        {
            _mediaElement.Visibility = Visibility.Collapsed;
        }

        // Children added later draw on top, so the order is colour layer, then video, then image.
        _root.Children.Add(_mediaElement);
        _root.Children.Add(_imageElement);
        Content = _root;

        Loaded += (_, _) =>
        {
            MoveToScreen(screenIndex);
            // Runs with the stored fields. Before any outside ApplyMask call, that means the mask
            // is off. ActualWidth may still be 0 here, which the size checks in ApplyMask and
            // ApplyVideoTransform allow for.
            ApplyMask(_maskPoints, _maskEnabled, _useImageMask, _maskImagePath, _maskImageScale, _maskImageRotation, _maskImageOffsetX, _maskImageOffsetY, _videoScale, _videoOffsetX, _videoOffsetY);

            // Playback starts only for a video whose source was set without error.
            if (_mediaElement.Source != null && _mediaElement.Visibility == Visibility.Visible)
            {
                try
                {
                    _mediaElement.Position = TimeSpan.Zero;
                    _mediaElement.Play();
                }
                catch
                {
                    // ignora erro de play na abertura
                }
            }
        };

        SizeChanged += (_, _) =>
        {
            ApplyMask(_maskPoints, _maskEnabled, _useImageMask, _maskImagePath, _maskImageScale, _maskImageRotation, _maskImageOffsetX, _maskImageOffsetY, _videoScale, _videoOffsetX, _videoOffsetY);
        };
    }

    public void SetScreenColor(string? screenColor)
    {
        _screenColorLayer.Fill = CreateBrush(screenColor, Brushes.Black);
    }

    /// <summary>
    /// Points and offsets are fractions of the window size. An image mask takes priority over the
    /// polygon, and if the mask image fails to load, the polygon is used instead.
    /// </summary>
    public void ApplyMask(
        IReadOnlyList<MaskPoint> points,
        bool enabled,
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
        _maskEnabled = enabled;
        // The points are copied, so later changes to the caller's list don't affect the stored
        // mask. A null list becomes empty.
        _maskPoints = points?.Select(p => new MaskPoint(p.X, p.Y)).ToList()
                      ?? new List<MaskPoint>();
        _useImageMask = useImageMask;
        _maskImagePath = maskImagePath ?? string.Empty;
        // Scales at or below 0 fall back to 1.
        _maskImageScale = maskImageScale <= 0 ? 1.0 : maskImageScale;
        _maskImageRotation = maskImageRotation;
        _maskImageOffsetX = maskImageOffsetX;
        _maskImageOffsetY = maskImageOffsetY;
        _videoScale = videoScale <= 0 ? 1.0 : videoScale;
        _videoOffsetX = videoOffsetX;
        _videoOffsetY = videoOffsetY;
        // The media transform is applied even when the mask is off.
        ApplyVideoTransform();

        if (!_maskEnabled)
        {
            _root.Clip = null;
            _root.OpacityMask = null;
            return;
        }

        if (_useImageMask && !string.IsNullOrWhiteSpace(_maskImagePath) && File.Exists(_maskImagePath))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(_maskImagePath, UriKind.Absolute);
                bitmap.EndInit();

                var brush = new ImageBrush(bitmap)
                {
                    Stretch = Stretch.Uniform,
                    AlignmentX = System.Windows.Media.AlignmentX.Center,
                    AlignmentY = System.Windows.Media.AlignmentY.Center
                };

                // RelativeTransform works in the brush's 0–1 box. Scale and rotation turn about
                // its centre, and an offset of 0.1 moves the mask by a tenth of the window's width
                // or height.
                var transform = new TransformGroup();
                transform.Children.Add(new ScaleTransform(_maskImageScale, _maskImageScale, 0.5, 0.5));
                transform.Children.Add(new RotateTransform(_maskImageRotation, 0.5, 0.5));
                transform.Children.Add(new TranslateTransform(_maskImageOffsetX, _maskImageOffsetY));
                brush.RelativeTransform = transform;

                // The clip is cleared so that the image alone decides visibility, and transparent
                // parts of the mask image hide the content.
                _root.Clip = null;
                _root.OpacityMask = brush;
                return;
            }
            catch
            {
                _root.OpacityMask = null;
            }
        }

        _root.OpacityMask = null;

        // Fewer than three points can't enclose an area, so the clip is removed.
        if (_maskPoints.Count < 3)
        {
            _root.Clip = null;
            return;
        }

        // Before layout the size is 0. The existing clip is then kept, and the SizeChanged handler
        // rebuilds it once the size is known.
        if (_root.ActualWidth <= 1 || _root.ActualHeight <= 1)
            return;

        // Each point is clamped to 0–1 and scaled to pixels. In a 1920×1080 window, (0.5, 1.2)
        // becomes (960, 1080). The figure is closed back to the first point.
        var figure = new PathFigure();
        var first = _maskPoints[0];
        figure.StartPoint = new System.Windows.Point(
            Clamp01(first.X) * _root.ActualWidth,
            Clamp01(first.Y) * _root.ActualHeight);

        foreach (var point in _maskPoints.Skip(1))
        {
            figure.Segments.Add(new LineSegment(
                new System.Windows.Point(
                    Clamp01(point.X) * _root.ActualWidth,
                    Clamp01(point.Y) * _root.ActualHeight),
                true));
        }

        figure.IsClosed = true;
        figure.IsFilled = true;

        _root.Clip = new PathGeometry(new[] { figure });
    }

    /// <summary>
    /// The scale turns about the element's centre, and then the offset is converted to pixels: 0.25
    /// across a 1920-pixel window moves 480 pixels. Math.Max keeps the factor at least 1 before
    /// layout, when ActualWidth is 0. With nothing loaded, the transform goes on the media element.
    /// </summary>
    private void ApplyVideoTransform()
    {
        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform(_videoScale <= 0 ? 1.0 : _videoScale, _videoScale <= 0 ? 1.0 : _videoScale));
        group.Children.Add(new TranslateTransform(_videoOffsetX * Math.Max(1.0, _root.ActualWidth), _videoOffsetY * Math.Max(1.0, _root.ActualHeight)));
        var target = _visualElement ?? _mediaElement;
        target.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        target.RenderTransform = group;
    }

    /// <summary>
    /// Out-of-range indexes fall back to the first entry of AllScreens. With two monitors,
    /// screenIndex 3 gives index 2, which is out of range, so index 0 is used.
    /// </summary>
    private void MoveToScreen(int screenIndex)
    {
        var screens = WinForms.Screen.AllScreens;

        if (screens.Length == 0)
            return;

        var realScreenIndex = screenIndex - 1;

        if (realScreenIndex < 0 || realScreenIndex >= screens.Length)
            realScreenIndex = 0;

        var screen = screens[realScreenIndex];

        Left = screen.Bounds.Left;
        Top = screen.Bounds.Top;
        Width = screen.Bounds.Width;
        Height = screen.Bounds.Height;

        WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Stopping playback and clearing the sources releases the media. Any error is swallowed so
    /// that base.OnClosed still runs.
    /// </summary>
    protected override void OnClosed(System.EventArgs e)
    {
        try
        {
            _mediaElement.Stop();
            _mediaElement.Source = null;
            _imageElement.Source = null;
        }
        catch
        {
            // ignora
        }

        base.OnClosed(e);
    }

    private static Brush CreateBrush(string? value, Brush fallback)
    {
        try
        {
            // A blank value becomes opaque black. Text that BrushConverter can't parse throws, and
            // the fallback is returned.
            return (Brush)new BrushConverter().ConvertFromString(string.IsNullOrWhiteSpace(value) ? "#FF000000" : value)!;
        }
        catch
        {
            return fallback;
        }
    }

    private static double Clamp01(double value)
    {
        if (value < 0) return 0;
        if (value > 1) return 1;
        return value;
    }
}
