/*
 * Holds one media cue as bindable, serializable state: its source file or text, the Art-Net
 * channels, MIDI controllers and keyboard key that drive it, and how its mask, video transform and
 * text are drawn. Setters clamp or replace invalid input. When the stored value changes, they also
 * raise PropertyChanged for each computed display string that depends on it. Members marked
 * JsonIgnore are runtime levels, flags and derived text that are left out of JSON. The byte level
 * fields are also exposed as doubles that round and clamp incoming values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using ArtNetMediaBridge.Helpers;

namespace ArtNetMediaBridge.Models;

/// <summary>
/// Chooses whether TimerDisplay shows elapsed time or time remaining.
/// </summary>
public enum TimerMode
{
    Progressive,
    Countdown
}

public enum MediaControlTarget
{
    Main,
    Video,
    Audio
}
/// <summary>
/// Audio is the first member and so the default value, which means a new mapping starts as Audio.
/// </summary>
public enum MediaType
{
    Audio,
    Video,
    Text,
    Screen
}

public class MediaMapping : ObservableObject
{
    /// <summary>
    /// Each new instance gets a fresh Guid. A stored Id replaces it when the property is set.
    /// </summary>
    private Guid _id = Guid.NewGuid();
    private string _name = "Nova mídia";
    private string _filePath = string.Empty;
    private int _universe;
    private int _channel = 1;
    private int _videoChannel = 1;
    private int _audioChannel = 1;
    private MediaType _mediaType;
    private int _triggerThreshold = 5;
    private bool _loop;
    private bool _restartWhenTriggeredFromZero = true;
    private int _screenIndex = 1;
    private bool _maskEnabled;
    /// <summary>
    /// Each mapping gets its own list from CreateRectangle, so editing one mapping's points never
    /// changes another's.
    /// </summary>
    private List<MaskPoint> _maskPoints = MaskDefaults.CreateRectangle();
    private string _maskGuideImagePath = string.Empty;
    /// <summary>
    /// The default opacity lies inside the 0–1 range that the MaskGuideOpacity setter enforces.
    /// </summary>
    private double _maskGuideOpacity = 0.45;
    private bool _useImageMask;
    private string _maskImagePath = string.Empty;
    private double _maskImageOffsetX;
    private double _maskImageOffsetY;
    private double _maskImageScale = 1.0;
    private double _maskImageRotation;
    private bool _videoMuted;
    private double _videoOffsetX;
    private double _videoOffsetY;
    private double _videoScale = 1.0;
    private string _textContent = "Texto";
    private string _textFontFamily = "Arial";
    private double _textFontSize = 72;
    private string _textColor = "#FFFFFFFF";
    private string _textBackgroundColor = "#FF000000";
    private TextAlignment _textAlignment = TextAlignment.Center;
    public Guid Id { get => _id; set => SetProperty(ref _id, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string FilePath { get => _filePath; set => SetProperty(ref _filePath, value); }
    public int Universe { get => _universe; set => SetProperty(ref _universe, value); }
    /// <summary>
    /// The channel is clamped to 0–512, so 600 is stored as 512 and -3 as 0. A value of 0 shows as
    /// "--". The dependent display is notified only when the clamped value differs from the stored
    /// one.
    /// </summary>
    public int Channel { get => _channel; set { if (SetProperty(ref _channel, ClampChannel(value))) OnPropertyChanged(nameof(MainControlDisplay)); } }
    public int VideoChannel { get => _videoChannel; set { if (SetProperty(ref _videoChannel, ClampChannel(value))) OnPropertyChanged(nameof(VideoControlDisplay)); } }
    public int AudioChannel { get => _audioChannel; set { if (SetProperty(ref _audioChannel, ClampChannel(value))) OnPropertyChanged(nameof(AudioControlDisplay)); } }
    /// <summary>
    /// Every computed member that branches on the media type is re-announced. TimerDisplay is
    /// included because Text and Screen always show "--:--".
    /// </summary>
    public MediaType MediaType { get => _mediaType; set { if (SetProperty(ref _mediaType, value)) { OnPropertyChanged(nameof(DisplayType)); OnPropertyChanged(nameof(IsVideo)); OnPropertyChanged(nameof(IsNotVideo)); OnPropertyChanged(nameof(MainControlDisplay)); OnPropertyChanged(nameof(VideoControlDisplay)); OnPropertyChanged(nameof(AudioControlDisplay)); OnPropertyChanged(nameof(TimerDisplay)); } } }
    public int TriggerThreshold { get => _triggerThreshold; set => SetProperty(ref _triggerThreshold, value); }
    public bool Loop { get => _loop; set => SetProperty(ref _loop, value); }
    public bool RestartWhenTriggeredFromZero { get => _restartWhenTriggeredFromZero; set => SetProperty(ref _restartWhenTriggeredFromZero, value); }
    /// <summary>
    /// Values below 1 are raised to 1, so 0 is stored as 1.
    /// </summary>
    public int ScreenIndex { get => _screenIndex; set => SetProperty(ref _screenIndex, value < 1 ? 1 : value); }
    public bool MaskEnabled { get => _maskEnabled; set => SetProperty(ref _maskEnabled, value); }
    /// <summary>
    /// Null restores the default rectangle. Only the list reference is compared, so editing points
    /// inside the existing list raises no notification.
    /// </summary>
    public List<MaskPoint> MaskPoints { get => _maskPoints; set => SetProperty(ref _maskPoints, value ?? MaskDefaults.CreateRectangle()); }
    public string MaskGuideImagePath { get => _maskGuideImagePath; set => SetProperty(ref _maskGuideImagePath, value ?? string.Empty); }
    /// <summary>
    /// Clamped to 0–1, so 1.3 is stored as 1 and -0.2 as 0.
    /// </summary>
    public double MaskGuideOpacity { get => _maskGuideOpacity; set => SetProperty(ref _maskGuideOpacity, value < 0 ? 0 : value > 1 ? 1 : value); }
    public bool UseImageMask { get => _useImageMask; set => SetProperty(ref _useImageMask, value); }
    public string MaskImagePath { get => _maskImagePath; set => SetProperty(ref _maskImagePath, value ?? string.Empty); }
    public double MaskImageOffsetX { get => _maskImageOffsetX; set => SetProperty(ref _maskImageOffsetX, value); }
    public double MaskImageOffsetY { get => _maskImageOffsetY; set => SetProperty(ref _maskImageOffsetY, value); }
    /// <summary>
    /// A zero or negative scale resets to 1 instead of being clamped, so -0.5 is stored as 1.
    /// VideoScale follows the same rule.
    /// </summary>
    public double MaskImageScale { get => _maskImageScale; set => SetProperty(ref _maskImageScale, value <= 0 ? 1 : value); }
    public double MaskImageRotation { get => _maskImageRotation; set => SetProperty(ref _maskImageRotation, value); }
    public bool VideoMuted { get => _videoMuted; set => SetProperty(ref _videoMuted, value); }
    public double VideoOffsetX { get => _videoOffsetX; set => SetProperty(ref _videoOffsetX, value); }
    public double VideoOffsetY { get => _videoOffsetY; set => SetProperty(ref _videoOffsetY, value); }
    public double VideoScale { get => _videoScale; set => SetProperty(ref _videoScale, value <= 0 ? 1 : value); }
    public string TextContent { get => _textContent; set => SetProperty(ref _textContent, value ?? string.Empty); }
    public string TextFontFamily { get => _textFontFamily; set => SetProperty(ref _textFontFamily, string.IsNullOrWhiteSpace(value) ? "Arial" : value); }
    /// <summary>
    /// Sizes of 1 or less reset to 72, so 0.5 and 1 both become 72, while 1.5 is kept.
    /// </summary>
    public double TextFontSize { get => _textFontSize; set => SetProperty(ref _textFontSize, value <= 1 ? 72 : value); }
    /// <summary>
    /// A blank color string falls back to the same default as the field initializer.
    /// TextBackgroundColor follows the same rule.
    /// </summary>
    public string TextColor { get => _textColor; set => SetProperty(ref _textColor, string.IsNullOrWhiteSpace(value) ? "#FFFFFFFF" : value); }
    public string TextBackgroundColor { get => _textBackgroundColor; set => SetProperty(ref _textBackgroundColor, string.IsNullOrWhiteSpace(value) ? "#FF000000" : value); }
    public TextAlignment TextAlignment { get => _textAlignment; set => SetProperty(ref _textAlignment, value); }
    private double _textOffsetX;
    private double _textOffsetY;
    public double TextOffsetX { get => _textOffsetX; set => SetProperty(ref _textOffsetX, value); }
    public double TextOffsetY { get => _textOffsetY; set => SetProperty(ref _textOffsetY, value); }
    private int _midiChannel;
    /// <summary>
    /// A controller value of -1 means no MIDI assignment. The displays show it as "--", or as
    /// "Clique" in MidiLearnDisplay.
    /// </summary>
    private int _midiController = -1;
    private int _videoMidiChannel;
    private int _videoMidiController = -1;
    private int _audioMidiChannel;
    private int _audioMidiController = -1;
    private string _shortcutKey = string.Empty;
    /// <summary>
    /// These hold the last received levels, 0–255, for the main, video and audio targets. They are
    /// runtime state only.
    /// </summary>
    private byte _lastValue;
    private byte _lastVideoValue;
    private byte _lastAudioValue;
    /// <summary>
    /// The MIDI channel is clamped to 0–16, and 0 is displayed as CH1.
    /// </summary>
    public int MidiChannel { get => _midiChannel; set { if (SetProperty(ref _midiChannel, ClampMidiChannel(value))) { OnPropertyChanged(nameof(MidiLearnDisplay)); OnPropertyChanged(nameof(MainControlDisplay)); } } }
    public int MidiController { get => _midiController; set { if (SetProperty(ref _midiController, ClampMidiController(value))) { OnPropertyChanged(nameof(MidiLearnDisplay)); OnPropertyChanged(nameof(MainControlDisplay)); } } }
    public int VideoMidiChannel { get => _videoMidiChannel; set { if (SetProperty(ref _videoMidiChannel, ClampMidiChannel(value))) OnPropertyChanged(nameof(VideoControlDisplay)); } }
    public int VideoMidiController { get => _videoMidiController; set { if (SetProperty(ref _videoMidiController, ClampMidiController(value))) OnPropertyChanged(nameof(VideoControlDisplay)); } }
    public int AudioMidiChannel { get => _audioMidiChannel; set { if (SetProperty(ref _audioMidiChannel, ClampMidiChannel(value))) OnPropertyChanged(nameof(AudioControlDisplay)); } }
    public int AudioMidiController { get => _audioMidiController; set { if (SetProperty(ref _audioMidiController, ClampMidiController(value))) OnPropertyChanged(nameof(AudioControlDisplay)); } }
    /// <summary>
    /// The key is normalized before storing, so "a" becomes "A" and an unassignable name becomes
    /// empty. All three control displays include the key, so each one is notified.
    /// </summary>
    public string ShortcutKey { get => _shortcutKey; set { string nextValue = KeyboardShortcutHelper.Normalize(value); if (SetProperty(ref _shortcutKey, nextValue)) { OnPropertyChanged(nameof(ShortcutKeyDisplay)); OnPropertyChanged(nameof(MainControlDisplay)); OnPropertyChanged(nameof(VideoControlDisplay)); OnPropertyChanged(nameof(AudioControlDisplay)); } } }
    [JsonIgnore]
    public string MidiLearnDisplay => MidiController < 0 ? "Clique" : $"CH{(MidiChannel <= 0 ? 1 : MidiChannel)} CC{MidiController}";
    [JsonIgnore]
    public byte LastValue
    {
        get => _lastValue;
        set
        {
            // ManualLevel and its percentage read this same field, so both are re-announced when
            // it changes.
            if (SetProperty(ref _lastValue, value))
            {
                OnPropertyChanged(nameof(ManualLevel));
                OnPropertyChanged(nameof(ManualLevelDisplay));
            }
        }
    }
    [JsonIgnore]
    public byte LastVideoValue
    {
        get => _lastVideoValue;
        set
        {
            if (SetProperty(ref _lastVideoValue, value))
            {
                OnPropertyChanged(nameof(VideoManualLevel));
                OnPropertyChanged(nameof(VideoManualLevelDisplay));
            }
        }
    }
    [JsonIgnore]
    public byte LastAudioValue
    {
        get => _lastAudioValue;
        set
        {
            if (SetProperty(ref _lastAudioValue, value))
            {
                OnPropertyChanged(nameof(AudioManualLevel));
                OnPropertyChanged(nameof(AudioManualLevelDisplay));
            }
        }
    }
    [JsonIgnore]
    public double ManualLevel
    {
        get => _lastValue;
        // NaN and infinity become 0. The value is then rounded and clamped to 0–255: 127.6 gives
        // 128, 300 gives 255 and -4 gives 0. Math.Round uses banker's rounding, so 128.5 gives
        // 128. Writing through LastValue keeps its notifications firing.
        set
        {
            double safeValue = double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
            LastValue = (byte)Math.Clamp((int)Math.Round(safeValue), 0, 255);
        }
    }
    [JsonIgnore]
    public string ManualLevelDisplay
    {
        // The level is scaled to a whole percentage, so 128 gives 50.2, shown as "50%", and 255
        // gives "100%".
        get => $"{Math.Round(_lastValue * 100.0 / 255.0):0}%";
    }
    [JsonIgnore]
    public double VideoManualLevel
    {
        get => _lastVideoValue;
        // Same conversion as ManualLevel, applied to the video level.
        set
        {
            double safeValue = double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
            LastVideoValue = (byte)Math.Clamp((int)Math.Round(safeValue), 0, 255);
        }
    }
    [JsonIgnore]
    public string VideoManualLevelDisplay => $"{Math.Round(_lastVideoValue * 100.0 / 255.0):0}%";
    [JsonIgnore]
    public double AudioManualLevel
    {
        get => _lastAudioValue;
        // Same conversion as ManualLevel, applied to the audio level.
        set
        {
            double safeValue = double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
            LastAudioValue = (byte)Math.Clamp((int)Math.Round(safeValue), 0, 255);
        }
    }
    [JsonIgnore]
    public string AudioManualLevelDisplay => $"{Math.Round(_lastAudioValue * 100.0 / 255.0):0}%";
    [JsonIgnore]
    public bool IsVideo => MediaType == MediaType.Video;
    [JsonIgnore]
    public bool IsNotVideo => MediaType != MediaType.Video;
    [JsonIgnore]
    public string MainControlDisplay => $"Art-Net CH {DisplayChannel(Channel)} | MIDI {DisplayMidi(MidiChannel, MidiController)} | Tecla {ShortcutKeyDisplay}";
    [JsonIgnore]
    public string VideoControlDisplay => $"Vídeo/imagem/opacidade: Art-Net CH {DisplayChannel(VideoChannel)} | MIDI {DisplayMidi(VideoMidiChannel, VideoMidiController)} | Tecla {ShortcutKeyDisplay}";
    [JsonIgnore]
    public string AudioControlDisplay => $"Áudio: Art-Net CH {DisplayChannel(AudioChannel)} | MIDI {DisplayMidi(AudioMidiChannel, AudioMidiController)} | Tecla {ShortcutKeyDisplay}";
    [JsonIgnore]
    public string ShortcutKeyDisplay => KeyboardShortcutHelper.GetDisplayName(ShortcutKey);
    /// <summary>
    /// Bounds for the channel setters: Art-Net 0–512, MIDI channel 0–16, and MIDI controller
    /// -1–127, where -1 means unassigned.
    /// </summary>
    private static int ClampChannel(int value) => value < 0 ? 0 : value > 512 ? 512 : value;
    private static int ClampMidiChannel(int value) => value < 0 ? 0 : value > 16 ? 16 : value;
    private static int ClampMidiController(int value) => value < -1 ? -1 : value > 127 ? 127 : value;
    private static string DisplayChannel(int channel) => channel <= 0 ? "--" : channel.ToString();
    private static string DisplayMidi(int midiChannel, int midiController) => midiController < 0 ? "--" : $"CH{(midiChannel <= 0 ? 1 : midiChannel)} CC{midiController}";
    [JsonIgnore]
    public string DisplayType => MediaType switch
    {
        MediaType.Video => "Vídeo/Imagem",
        MediaType.Text => "Texto",
        MediaType.Screen => "Tela",
        _ => "Áudio"
    };
    private bool _isPlaying;
    /// <summary>
    /// IsPlaying and IsLoaded are runtime flags that are not persisted.
    /// </summary>
    [JsonIgnore]
    public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }
    private bool _isLoaded;
    [JsonIgnore]
    public bool IsLoaded { get => _isLoaded; set => SetProperty(ref _isLoaded, value); }
    private bool _pendingRestartFromMinimum;
    [JsonIgnore]
    public bool PendingRestartFromMinimum { get => _pendingRestartFromMinimum; set => SetProperty(ref _pendingRestartFromMinimum, value); }
    private TimerMode _timerMode;
    public TimerMode TimerMode { get => _timerMode; set { if (SetProperty(ref _timerMode, value)) OnPropertyChanged(nameof(TimerDisplay)); } }

    private double _currentTimeSeconds;
    private double _durationSeconds;
    [JsonIgnore]
    public double CurrentTimeSeconds
    {
        get => _currentTimeSeconds;
        set
        {
            // NaN, infinite and negative times all become 0. DurationSeconds follows the same
            // rule.
            double safe = double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? 0 : value;
            if (SetProperty(ref _currentTimeSeconds, safe)) OnPropertyChanged(nameof(TimerDisplay));
        }
    }
    [JsonIgnore]
    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            double safe = double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? 0 : value;
            if (SetProperty(ref _durationSeconds, safe)) OnPropertyChanged(nameof(TimerDisplay));
        }
    }
    [JsonIgnore]
    public string TimerDisplay
    {
        get
        {
            if (MediaType == MediaType.Text || MediaType == MediaType.Screen) return "--:--";
            // A duration of 0.1 s or less is treated as unknown.
            if (DurationSeconds <= 0.1) return "--:--";
            // In countdown mode, a 90 s duration at 30 s shows 60 s, so the display reads "01:00".
            // Once the current time passes the duration, the remaining time floors at 0. Durations
            // of an hour or more switch to the hh:mm:ss format.
            var ts = TimeSpan.FromSeconds(TimerMode == TimerMode.Progressive ? CurrentTimeSeconds : Math.Max(0, DurationSeconds - CurrentTimeSeconds));
            return ts.TotalHours >= 1 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");
        }
    }

    /// <summary>
    /// Setting the mode through the property means TimerDisplay is re-announced.
    /// </summary>
    public void ToggleTimerMode() => TimerMode = TimerMode == TimerMode.Progressive ? TimerMode.Countdown : TimerMode.Progressive;
}
