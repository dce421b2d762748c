using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ArtNetMediaBridge.Helpers;
using ArtNetMediaBridge.Models;
using ArtNetMediaBridge.Views;

namespace ArtNetMediaBridge.Services;

/// <summary>
/// Plays the cues: audio players hosted by the main window, and video, image, text and colour
/// layers on one ScreenMixerWindow per screen. Every call is expected on the UI thread.
/// </summary>
public class MediaPlaybackService
{
    private readonly Dictionary<Guid, LoadedCue> _cues = [];
    private readonly Dictionary<int, ScreenMixerWindow> _screenWindows = [];
    private readonly DispatcherTimer _positionTimer;
    private List<Guid> _layerOrder = [];
    private double _masterLevel = 1;
    private double _blackoutOpacity;

    public MediaPlaybackService()
    {
        // Keeps CurrentTimeSeconds of playing cues in step with their players, so TimerDisplay runs.
        _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _positionTimer.Tick += (_, _) =>
        {
            foreach (var cue in _cues.Values.Where(c => c.Player is not null && c.Mapping.IsPlaying))
            {
                cue.Mapping.CurrentTimeSeconds = cue.Player!.Position.TotalSeconds;
            }
        };
        _positionTimer.Start();
    }

    /// <summary>
    /// Audio players; a MediaElement plays only inside a shown window, so the main window hosts
    /// them.
    /// </summary>
    public ObservableCollection<MediaElement> RegisteredElements { get; } = [];

    public event EventHandler<string>? LogMessage;
    public event Action? ResetAllRequestedByProjectionShortcut;
    public event Action<Key>? ProjectionShortcutKeyPressed;

    public void LoadMedia(MediaMapping mapping)
    {
        Unload(mapping.Id);

        var cue = new LoadedCue(mapping);
        _cues[mapping.Id] = cue;
        mapping.IsPlaying = false;
        mapping.IsLoaded = false;
        mapping.DurationSeconds = 0;
        mapping.CurrentTimeSeconds = 0;

        // Text and Screen cues are layers with no file.
        var path = mapping.FilePath;
        var isTextLayer = mapping.MediaType is MediaType.Text or MediaType.Screen;
        if (!isTextLayer && string.IsNullOrWhiteSpace(path))
        {
            LogMessage?.Invoke(this, $"Nenhum arquivo definido para '{mapping.Name}'.");
            return;
        }

        if (!isTextLayer && !File.Exists(path))
        {
            LogMessage?.Invoke(this, $"Arquivo não encontrado para '{mapping.Name}': {path}");
            return;
        }

        try
        {
            if (isTextLayer)
            {
                var textBlock = new TextBlock();
                cue.Visual = textBlock;
                cue.Window = GetScreenWindow(mapping.ScreenIndex);
                cue.Window.AttachTextLayer(mapping.Id, textBlock);
                mapping.IsLoaded = true;
            }
            else if (mapping.MediaType == MediaType.Audio)
            {
                cue.Player = CreatePlayer(cue, path);
                RegisteredElements.Add(cue.Player);
            }
            else if (MediaFileHelper.IsImageFile(path))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file now and releases it; freezing keeps it unchanged.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();

                var image = new Image { Source = bitmap };
                cue.Visual = image;
                cue.Window = GetScreenWindow(mapping.ScreenIndex);
                cue.Window.AttachImageLayer(mapping.Id, image);
                mapping.IsLoaded = true;
                LogMessage?.Invoke(this, $"Mídia carregada: '{mapping.Name}'.");
            }
            else
            {
                cue.Player = CreatePlayer(cue, path);
                cue.Visual = cue.Player;
                cue.Window = GetScreenWindow(mapping.ScreenIndex);
                cue.Window.AttachLayer(mapping.Id, cue.Player);
                // The hidden window is shown at zero opacity so the video can open; the warmup
                // ends when the media has opened or failed.
                cue.Window.BeginInvisibleWarmup();
            }

            // Preloads the media, so the cue starts at once when triggered.
            cue.Player?.Pause();
            ApplyLayerSettings(cue);
            cue.Window?.SetLayerOrder(_layerOrder);
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Falha ao abrir '{mapping.Name}': {ex.Message}");
        }
    }

    /// <summary>
    /// Loads cues that have no media yet (or were replaced by a new object with the same id),
    /// drops the media of cues no longer listed and pushes each cue's settings to its layer.
    /// </summary>
    public void RegisterMappings(IEnumerable<MediaMapping> mappings)
    {
        var list = mappings.ToList();
        var ids = list.Select(m => m.Id).ToHashSet();
        foreach (var staleId in _cues.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            Unload(staleId);
        }

        foreach (var mapping in list)
        {
            if (_cues.TryGetValue(mapping.Id, out var cue) && ReferenceEquals(cue.Mapping, mapping))
            {
                ApplyLayerSettings(cue);
            }
            else
            {
                LoadMedia(mapping);
            }
        }

        UpdateLayerOrder(list);
    }

    public void UpdateLayerOrder(IEnumerable<MediaMapping> mappings)
    {
        _layerOrder = mappings.Select(m => m.Id).ToList();
        foreach (var window in _screenWindows.Values)
        {
            window.SetLayerOrder(_layerOrder);
        }
    }

    /// <summary>
    /// Level of an audio, text or screen cue.
    /// </summary>
    public void ProcessMainValue(MediaMapping mapping, byte value, double master)
    {
        mapping.LastValue = value;
        if (TakeLevel(mapping, value, master) is not { } cue)
        {
            return;
        }

        var isOn = value > mapping.TriggerThreshold;
        if (mapping.MediaType == MediaType.Audio)
        {
            ApplyVolume(cue);
            SetPlaying(cue, isOn);
        }
        else if (mapping.MediaType is MediaType.Text or MediaType.Screen)
        {
            SetLayerOpacity(cue, isOn ? value / 255.0 : 0);
            mapping.IsPlaying = isOn;
        }
    }

    public void ProcessVideoOpacityValue(MediaMapping mapping, byte value, double master)
    {
        mapping.LastVideoValue = value;
        if (TakeLevel(mapping, value, master) is not { } cue)
        {
            return;
        }

        SetLayerOpacity(cue, value > mapping.TriggerThreshold ? value / 255.0 : 0);
        UpdateVideoPlayback(cue);
    }

    public void ProcessVideoAudioValue(MediaMapping mapping, byte value, double master)
    {
        mapping.LastAudioValue = value;
        if (TakeLevel(mapping, value, master) is not { } cue)
        {
            return;
        }

        ApplyVolume(cue);
        UpdateVideoPlayback(cue);
    }

    /// <summary>
    /// Recomputes the volume from the stored level and the new master; playback and opacity are
    /// left as they are.
    /// </summary>
    public void ApplyMasterVolumeOnly(MediaMapping mapping, double master)
    {
        _masterLevel = master;
        if (_cues.TryGetValue(mapping.Id, out var cue))
        {
            ApplyVolume(cue);
        }
    }

    public void SetBlackout(byte value)
    {
        _blackoutOpacity = value / 255.0;
        foreach (var window in _screenWindows.Values)
        {
            window.SetBlackoutOpacity(_blackoutOpacity);
        }
    }

    /// <summary>
    /// Every level goes to 0 through the normal paths, so cues pause and restart flags are set;
    /// blackout is cleared and the screen windows are hidden.
    /// </summary>
    public void ZeroAllControls()
    {
        foreach (var mapping in _cues.Values.Select(c => c.Mapping).ToList())
        {
            if (mapping.MediaType == MediaType.Video)
            {
                ProcessVideoOpacityValue(mapping, 0, _masterLevel);
                ProcessVideoAudioValue(mapping, 0, _masterLevel);
            }
            else
            {
                ProcessMainValue(mapping, 0, _masterLevel);
            }
        }

        SetBlackout(0);
        foreach (var window in _screenWindows.Values)
        {
            window.Hide();
        }
    }

    public void PauseAll()
    {
        foreach (var cue in _cues.Values)
        {
            SetPlaying(cue, false);
        }
    }

    public void Shutdown()
    {
        _positionTimer.Stop();
        foreach (var id in _cues.Keys.ToList())
        {
            Unload(id);
        }

        foreach (var window in _screenWindows.Values)
        {
            window.Close();
        }

        _screenWindows.Clear();
    }

    private MediaElement CreatePlayer(LoadedCue cue, string path)
    {
        var mapping = cue.Mapping;
        var player = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Volume = 0
        };

        player.MediaOpened += (_, _) =>
        {
            mapping.DurationSeconds = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0;
            mapping.IsLoaded = true;
            cue.Window?.CancelInvisibleWarmup();
            LogMessage?.Invoke(this, $"Mídia carregada: '{mapping.Name}'.");
        };
        player.MediaFailed += (_, e) =>
        {
            mapping.IsLoaded = false;
            cue.Window?.CancelInvisibleWarmup();
            LogMessage?.Invoke(this, $"Falha ao abrir '{mapping.Name}': {e.ErrorException?.Message}");
        };
        player.MediaEnded += (_, _) =>
        {
            if (mapping.Loop)
            {
                player.Position = TimeSpan.Zero;
                player.Play();
                return;
            }

            // Stop rewinds, so a later start plays from the beginning.
            player.Stop();
            mapping.IsPlaying = false;
            mapping.CurrentTimeSeconds = 0;
        };

        player.Source = new Uri(path, UriKind.Absolute);
        return player;
    }

    private ScreenMixerWindow GetScreenWindow(int screenIndex)
    {
        if (_screenWindows.TryGetValue(screenIndex, out var window))
        {
            return window;
        }

        window = new ScreenMixerWindow(screenIndex);
        // A topmost projection window takes the keyboard, so its keys are handed on.
        window.ResetAllRequested += () => ResetAllRequestedByProjectionShortcut?.Invoke();
        window.ShortcutKeyPressed += key => ProjectionShortcutKeyPressed?.Invoke(key);
        window.SetBlackoutOpacity(_blackoutOpacity);
        _screenWindows[screenIndex] = window;
        return window;
    }

    private void Unload(Guid mappingId)
    {
        if (!_cues.Remove(mappingId, out var cue))
        {
            return;
        }

        if (cue.Player is not null)
        {
            cue.Player.Stop();
            cue.Player.Close();
            RegisteredElements.Remove(cue.Player);
        }

        cue.Mapping.IsPlaying = false;
        cue.Window?.RemoveLayer(mappingId);
        cue.Window?.RefreshVisibility();
    }

    private void ApplyLayerSettings(LoadedCue cue)
    {
        var m = cue.Mapping;
        ApplyVolume(cue);
        if (cue.Window is null)
        {
            return;
        }

        cue.Window.UpdateLayerMask(m.Id, m.MaskPoints, m.MaskEnabled, m.UseImageMask, m.MaskImagePath, m.MaskImageScale, m.MaskImageRotation, m.MaskImageOffsetX, m.MaskImageOffsetY, m.VideoScale, m.VideoOffsetX, m.VideoOffsetY);
        if (m.MediaType is MediaType.Text or MediaType.Screen)
        {
            // A screen cue is an empty text layer whose background is the colour.
            var text = m.MediaType == MediaType.Text ? m.TextContent : string.Empty;
            cue.Window.UpdateTextLayer(m.Id, text, m.TextFontFamily, m.TextFontSize, m.TextColor, m.TextAlignment, m.TextOffsetX, m.TextOffsetY, m.TextBackgroundColor);
        }
    }

    private void ApplyVolume(LoadedCue cue)
    {
        if (cue.Player is null)
        {
            return;
        }

        var m = cue.Mapping;
        var level = m.MediaType == MediaType.Video ? (m.VideoMuted ? 0 : m.LastAudioValue) : m.LastValue;
        cue.Player.Volume = level / 255.0 * _masterLevel;
    }

    private void SetLayerOpacity(LoadedCue cue, double opacity)
    {
        if (cue.Visual is null || cue.Window is null)
        {
            return;
        }

        cue.Visual.Opacity = opacity;
        cue.Window.RefreshVisibility();
    }

    /// <summary>
    /// A video plays while either level is on; an image has no player and only follows its
    /// opacity level.
    /// </summary>
    private void UpdateVideoPlayback(LoadedCue cue)
    {
        var m = cue.Mapping;
        var isOn = m.LastVideoValue > m.TriggerThreshold || (cue.Player is not null && m.LastAudioValue > m.TriggerThreshold);
        if (cue.Player is null)
        {
            m.IsPlaying = isOn;
            return;
        }

        SetPlaying(cue, isOn);
    }

    private static void SetPlaying(LoadedCue cue, bool play)
    {
        var player = cue.Player;
        var mapping = cue.Mapping;
        if (player is null || play == mapping.IsPlaying)
        {
            return;
        }

        if (!play)
        {
            player.Pause();
            mapping.IsPlaying = false;
            return;
        }

        // Without a pending restart a paused cue resumes where it stopped.
        if (mapping.PendingRestartFromMinimum)
        {
            player.Position = TimeSpan.Zero;
            mapping.PendingRestartFromMinimum = false;
        }

        player.Play();
        mapping.IsPlaying = true;
    }

    /// <summary>
    /// Keeps the master for later volume changes and, when a level reaches 0 on a cue that
    /// restarts from zero, marks the next start to play from the beginning. Returns the cue's
    /// loaded media, if any.
    /// </summary>
    private LoadedCue? TakeLevel(MediaMapping mapping, byte value, double master)
    {
        _masterLevel = master;
        if (value == 0 && mapping.RestartWhenTriggeredFromZero)
        {
            mapping.PendingRestartFromMinimum = true;
        }

        return _cues.GetValueOrDefault(mapping.Id);
    }

    /// <summary>
    /// The player or layer that one cue has loaded, and the screen window holding its layer.
    /// </summary>
    private sealed class LoadedCue(MediaMapping mapping)
    {
        public MediaMapping Mapping { get; } = mapping;
        public MediaElement? Player { get; set; }
        public FrameworkElement? Visual { get; set; }
        public ScreenMixerWindow? Window { get; set; }
    }
}
