/*
 * Bridges Art-Net DMX frames and MIDI control-change messages to media playback, and keeps the
 * editable configuration that defines the mappings. Incoming packets and MIDI events are moved
 * onto the UI dispatcher. They are matched against each MediaMapping's channel or controller and
 * passed to MediaPlaybackService as byte levels, together with an effective master level. The
 * master level is the product of an Art-Net level and a MIDI level. Blackout is the larger of two
 * byte sources. Most edits, including changes to mapping properties, trigger SaveConfiguration,
 * which writes the JSON file and moves its path to the top of a recent list capped at ten.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ArtNetMediaBridge.Helpers;
using ArtNetMediaBridge.Models;
using ArtNetMediaBridge.Services;
using Microsoft.Win32;

namespace ArtNetMediaBridge.ViewModels;

/// <summary>
/// View model that owns the receiver, MIDI, playback and configuration services for its whole
/// lifetime; the constructor wires their events and then loads the default configuration and starts
/// listening.
/// </summary>
public class MainViewModel : ObservableObject
{
    private readonly ConfigurationService _configurationService = new();
    private readonly ArtNetReceiverService _receiverService = new();
    private readonly MediaPlaybackService _mediaPlaybackService = new();
    private readonly MidiInputService _midiInputService = new();

    /// <summary>
    /// Art-Net port used by StartListening; NewConfiguration resets it to this same value.
    /// </summary>
    private int _artNetPort = 6454;
    /// <summary>
    /// The master universe is the only universe whose frames drive mappings, and it is also where
    /// the master and blackout channels are read.
    /// </summary>
    private int _masterUniverse;
    private int _masterChannel;
    private int _blackoutUniverse;
    private int _blackoutChannel;
    /// <summary>
    /// Backs IsListening, which enables exactly one of the start and stop commands at a time.
    /// </summary>
    private bool _isListening;
    private string _statusMessage = "Pronto.";
    private string _lastPacketInfo = "Nenhum pacote recebido ainda.";
    /// <summary>
    /// Blackout level read from the Art-Net blackout channel; ApplyGlobalControls combines it with
    /// the MIDI value by taking the maximum.
    /// </summary>
    private byte _artNetBlackoutValue;
    private byte _midiBlackoutValue;
    /// <summary>
    /// Both master levels are fractions from 0 to 1 and are multiplied together by
    /// GetEffectiveMasterLevel, so either source at 0 silences everything.
    /// </summary>
    private double _artNetMasterLevel = 1;
    private double _midiMasterLevel = 1;
    /// <summary>
    /// Null when nothing is selected, which disables RemoveMappingCommand.
    /// </summary>
    private MediaMapping? _selectedMapping;
    /// <summary>
    /// Null or blank means CurrentConfigurationPath reports the service's default path.
    /// </summary>
    private string? _currentConfigurationPath;
    private readonly ObservableCollection<string> _recentConfigurationPaths = [];
    private int _masterMidiChannel;
    private int _masterMidiController;
    private int _blackoutMidiChannel;
    private int _blackoutMidiController;
    /// <summary>
    /// -1 means no MIDI device has been chosen; StartListening and LoadConfiguration reopen the
    /// device only when this is 0 or above.
    /// </summary>
    private int _selectedMidiDeviceId = -1;
    private string _selectedMidiDeviceName = "Nenhuma";
    /// <summary>
    /// Non-null while MIDI learn is armed; the next control-change message is bound to this mapping
    /// and target, and then this field is cleared.
    /// </summary>
    private MediaMapping? _midiLearningMapping;
    private MediaControlTarget _midiLearningTarget = MediaControlTarget.Main;
    /// <summary>
    /// Last frame received per universe, copied out of the event data; cleared on each
    /// StartListening so stale values cannot drive master or blackout.
    /// </summary>
    private readonly Dictionary<int, byte[]> _artNetUniverseCache = [];

    /// <summary>
    /// Raised on the UI thread for every incoming MIDI control change, before any learn or matching
    /// is done.
    /// </summary>
    public event EventHandler<MidiControlChangedEventArgs>? MidiControlObserved;

    public MainViewModel()
    {
        Mappings = [];
        // Subscribing before any load ensures every mapping later added gets its PropertyChanged
        // handler attached.
        Mappings.CollectionChanged += Mappings_CollectionChanged;
        MediaElements = _mediaPlaybackService.RegisteredElements;
        Logs = [];

        // Seeds the recent list, although LoadConfiguration below clears and rebuilds it from both
        // sources.
        foreach (var recentPath in _configurationService.LoadRecentConfigurationPaths())
        {
            _recentConfigurationPaths.Add(recentPath);
        }

        AddMappingCommand = new RelayCommand(_ => AddMapping());
        // Both predicates are re-evaluated only when the SelectedMapping and IsListening setters
        // call RaiseCanExecuteChanged.
        RemoveMappingCommand = new RelayCommand(_ => RemoveSelectedMapping(), _ => SelectedMapping != null);
        // A mapping passed as the command parameter takes precedence over the current selection.
        BrowseFileCommand = new RelayCommand(param => BrowseFile(param as MediaMapping ?? SelectedMapping), _ => true);
        StartListeningCommand = new RelayCommand(_ => StartListening(), _ => !IsListening);
        StopListeningCommand = new RelayCommand(_ => StopListening(), _ => IsListening);
        SaveConfigCommand = new RelayCommand(_ => SaveConfiguration());
        SaveAsConfigCommand = new RelayCommand(_ => SaveConfigurationAs());
        LoadConfigCommand = new RelayCommand(_ => OpenConfiguration());

        _receiverService.ArtDmxReceived += OnArtDmxReceived;
        _midiInputService.ControlChanged += OnMidiControlChanged;
        _receiverService.LogMessage += (_, msg) => AppendLog(msg);
        _mediaPlaybackService.LogMessage += (_, msg) => AppendLog(msg);
        _mediaPlaybackService.ResetAllRequestedByProjectionShortcut += ResetAllControlsFromShortcut;
        // The returned bool from HandleKeyboardShortcut is discarded for shortcuts coming from the
        // projection window.
        _mediaPlaybackService.ProjectionShortcutKeyPressed += key => HandleKeyboardShortcut(key);

        // A failure while loading or starting is reported in the status bar and the log instead of
        // escaping the constructor.
        try
        {
            LoadConfiguration();
            StartListening();
        }
        catch (Exception ex)
        {
            StatusMessage = "Erro ao inicializar: " + ex.Message;
            AppendLog(StatusMessage);
        }
    }

    public ObservableCollection<MediaMapping> Mappings { get; }
    public ObservableCollection<MediaElement> MediaElements { get; }
    public ObservableCollection<string> Logs { get; }

    public RelayCommand AddMappingCommand { get; }
    public RelayCommand RemoveMappingCommand { get; }
    public RelayCommand BrowseFileCommand { get; }
    public RelayCommand StartListeningCommand { get; }
    public RelayCommand StopListeningCommand { get; }
    public RelayCommand SaveConfigCommand { get; }
    public RelayCommand SaveAsConfigCommand { get; }
    public RelayCommand LoadConfigCommand { get; }

    public int ArtNetPort
    {
        get => _artNetPort;
        set => SetProperty(ref _artNetPort, value);
    }

    /// <summary>
    /// Negative values become 0. Any change is mirrored into the blackout universe, so the two
    /// universes always stay equal.
    /// </summary>
    public int MasterUniverse
    {
        get => _masterUniverse;
        set
        {
            var normalized = value < 0 ? 0 : value;
            // The blackout field is set directly and notified by hand, so the BlackoutUniverse
            // setter logic does not run again.
            if (SetProperty(ref _masterUniverse, normalized) && _blackoutUniverse != normalized)
            {
                _blackoutUniverse = normalized;
                OnPropertyChanged(nameof(BlackoutUniverse));
            }
        }
    }

    public int MasterChannel
    {
        get => _masterChannel;
        set => SetProperty(ref _masterChannel, value);
    }

    /// <summary>
    /// Shares the master's normalization and writes the same value back into MasterUniverse. For
    /// example, setting 3 here makes MasterUniverse 3 as well.
    /// </summary>
    public int BlackoutUniverse
    {
        get => _blackoutUniverse;
        set
        {
            var normalized = value < 0 ? 0 : value;
            if (_blackoutUniverse != normalized)
            {
                SetProperty(ref _blackoutUniverse, normalized);
            }

            if (_masterUniverse != normalized)
            {
                SetProperty(ref _masterUniverse, normalized, nameof(MasterUniverse));
            }
        }
    }

    public int BlackoutChannel
    {
        get => _blackoutChannel;
        set => SetProperty(ref _blackoutChannel, value);
    }

    public int MasterMidiChannel
    {
        get => _masterMidiChannel;
        set => SetProperty(ref _masterMidiChannel, value);
    }

    public int MasterMidiController
    {
        get => _masterMidiController;
        set => SetProperty(ref _masterMidiController, value);
    }

    public int BlackoutMidiChannel
    {
        get => _blackoutMidiChannel;
        set => SetProperty(ref _blackoutMidiChannel, value);
    }

    public int BlackoutMidiController
    {
        get => _blackoutMidiController;
        set => SetProperty(ref _blackoutMidiController, value);
    }
    public bool IsListening
    {
        get => _isListening;
        set
        {
            // Only a real change refreshes the commands; setting the same value again raises
            // nothing.
            if (SetProperty(ref _isListening, value))
            {
                StartListeningCommand.RaiseCanExecuteChanged();
                StopListeningCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string LastPacketInfo
    {
        get => _lastPacketInfo;
        set => SetProperty(ref _lastPacketInfo, value);
    }

    public MediaMapping? SelectedMapping
    {
        get => _selectedMapping;
        set
        {
            if (SetProperty(ref _selectedMapping, value))
            {
                RemoveMappingCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string CurrentConfigurationPath
    {
        // Falls back to the default path, so every save has a target even before a file has been
        // chosen.
        get => string.IsNullOrWhiteSpace(_currentConfigurationPath)
            ? _configurationService.DefaultConfigurationPath
            : _currentConfigurationPath;
        set => SetProperty(ref _currentConfigurationPath, value);
    }

    public IReadOnlyList<string> RecentConfigurationPaths => _recentConfigurationPaths;
    /// <summary>
    /// Asks the MIDI service for the device list on every read rather than caching it.
    /// </summary>
    public IReadOnlyList<MidiInputDeviceInfo> MidiDevices => _midiInputService.GetDevices();

    public int SelectedMidiDeviceId
    {
        get => _selectedMidiDeviceId;
        set => SetProperty(ref _selectedMidiDeviceId, value);
    }

    public string SelectedMidiDeviceName
    {
        get => _selectedMidiDeviceName;
        set => SetProperty(ref _selectedMidiDeviceName, value);
    }

    /// <summary>
    /// Inputs are stopped first so that no packet or MIDI event arrives while playback is paused
    /// and the configuration is written. Playback shutdown comes last.
    /// </summary>
    public void Shutdown()
    {
        _receiverService.Stop();
        _midiInputService.Stop();
        _mediaPlaybackService.PauseAll();
        SaveConfiguration();
        _mediaPlaybackService.Shutdown();
    }

    /// <summary>
    /// Selects a device only when exactly one is present. With zero or several devices it returns
    /// false and leaves the selection unchanged.
    /// </summary>
    public bool AutoSelectSingleMidiDevice()
    {
        var devices = MidiDevices;
        return devices.Count == 1 && SelectMidiDevice(devices[0].DeviceId);
    }

    /// <summary>
    /// Returns false, without saving, if the id is not in the current device list or the service
    /// fails to open it. On success it stores the id and name and persists them.
    /// </summary>
    public bool SelectMidiDevice(int deviceId)
    {
        var device = MidiDevices.FirstOrDefault(d => d.DeviceId == deviceId);
        if (device is null)
        {
            return false;
        }

        if (!_midiInputService.SelectDevice(deviceId))
        {
            return false;
        }

        SelectedMidiDeviceId = deviceId;
        SelectedMidiDeviceName = device.Name;
        SaveConfiguration();
        return true;
    }

    /// <summary>
    /// Only arms learning. The binding itself happens in OnMidiControlChanged on the next
    /// control-change message. Calling this again before that simply replaces the pending mapping
    /// and target.
    /// </summary>
    public void BeginMidiLearn(MediaMapping mapping, MediaControlTarget target = MediaControlTarget.Main)
    {
        if (mapping is null)
        {
            return;
        }

        _midiLearningMapping = mapping;
        _midiLearningTarget = NormalizeTargetForMapping(mapping, target);
        StatusMessage = $"Aprendizado MIDI ativo para '{mapping.Name}' ({GetTargetLabel(_midiLearningTarget)}). Mova um fader/knob na controladora.";
    }

    /// <summary>
    /// The channel is clamped to 0–512, so 600 is stored as 512. A stored 0 never matches, because
    /// TryGetArtNetValue accepts only channels 1 and above.
    /// </summary>
    public void SetArtNetChannel(MediaMapping mapping, MediaControlTarget target, int channel)
    {
        if (mapping is null)
        {
            return;
        }

        var normalizedChannel = Math.Clamp(channel, 0, 512);
        // Non-video mappings always write Channel. Video mappings write AudioChannel for the Audio
        // target and VideoChannel for any other target.
        switch (NormalizeTargetForMapping(mapping, target))
        {
            case MediaControlTarget.Video:
                mapping.VideoChannel = normalizedChannel;
                break;
            case MediaControlTarget.Audio when mapping.MediaType == MediaType.Video:
                mapping.AudioChannel = normalizedChannel;
                break;
            default:
                mapping.Channel = normalizedChannel;
                break;
        }

        SaveConfiguration();
    }

    /// <summary>
    /// Reads the same field that SetArtNetChannel would write for this mapping and target.
    /// </summary>
    public int GetArtNetChannel(MediaMapping mapping, MediaControlTarget target)
    {
        return NormalizeTargetForMapping(mapping, target) switch
        {
            MediaControlTarget.Video => mapping.VideoChannel,
            MediaControlTarget.Audio when mapping.MediaType == MediaType.Video => mapping.AudioChannel,
            _ => mapping.Channel
        };
    }

    /// <summary>
    /// Shows "--" for an unmapped control; otherwise shows the learned channel and controller of
    /// the field chosen by the normalized target.
    /// </summary>
    public string GetMidiDisplay(MediaMapping mapping, MediaControlTarget target)
    {
        return NormalizeTargetForMapping(mapping, target) switch
        {
            MediaControlTarget.Video => FormatMidi(mapping.VideoMidiChannel, mapping.VideoMidiController),
            MediaControlTarget.Audio when mapping.MediaType == MediaType.Video => FormatMidi(mapping.AudioMidiChannel, mapping.AudioMidiController),
            _ => FormatMidi(mapping.MidiChannel, mapping.MidiController)
        };
    }

    private void OnMidiControlChanged(object? sender, MidiControlChangedEventArgs e)
    {
        // Runs synchronously on the UI thread, because it changes bound properties and walks the
        // Mappings collection.
        Application.Current.Dispatcher.Invoke(() =>
        {
            MidiControlObserved?.Invoke(this, e);

            // Learning happens before the matching loop below, so the same message that creates
            // the binding also drives the newly mapped control.
            if (_midiLearningMapping is not null)
            {
                ApplyMidiLearn(_midiLearningMapping, _midiLearningTarget, e.MidiChannel, e.Controller);
                StatusMessage = $"MIDI mapeado em '{_midiLearningMapping.Name}' ({GetTargetLabel(_midiLearningTarget)}): CH{e.MidiChannel} CC{e.Controller}.";
                SaveConfiguration();
                _midiLearningMapping = null;
            }

            // A master controller of 0 or below disables the MIDI master. A master MIDI channel of
            // 0 or below accepts the controller on any channel.
            if (MasterMidiController > 0 && MasterMidiController == e.Controller)
            {
                var midiMasterMatches = MasterMidiChannel <= 0 || MasterMidiChannel == e.MidiChannel;
                if (midiMasterMatches)
                {
                    // Scales 0–127 to a fraction. For example, 64 gives 64/127 ≈ 0.504, which is
                    // then multiplied with the Art-Net master level.
                    _midiMasterLevel = Math.Clamp(e.Value / 127.0, 0, 1);
                    StatusMessage = $"Master de áudio via MIDI: CH{e.MidiChannel} CC{e.Controller} = {e.Value}";
                    ReapplyMasterToAllMappings();
                }
            }

            if (BlackoutMidiController > 0 && BlackoutMidiController == e.Controller)
            {
                var midiBlackoutMatches = BlackoutMidiChannel <= 0 || BlackoutMidiChannel == e.MidiChannel;
                if (midiBlackoutMatches)
                {
                    // Scales 0–127 to 0–255. For example, 64 × 255 / 127 ≈ 128.5 rounds to 129,
                    // and 127 maps to 255.
                    _midiBlackoutValue = (byte)Math.Clamp((int)Math.Round(e.Value * 255.0 / 127.0), 0, 255);
                    StatusMessage = $"Blackout via MIDI: CH{e.MidiChannel} CC{e.Controller} = {e.Value}";
                }
            }

            // Runs on every MIDI message, whether or not it was a blackout control.
            ApplyGlobalControls();

            // The same 0–255 conversion, applied to whichever mapping controls the message matches
            // below.
            var midiValue = (byte)Math.Clamp((int)Math.Round(e.Value * 255.0 / 127.0), 0, 255);
            foreach (var mapping in Mappings)
            {
                // A video mapping can have separate opacity and audio controls; both may match one
                // message, and the main control fields are skipped for it.
                if (mapping.MediaType == MediaType.Video)
                {
                    if (MidiMatches(mapping.VideoMidiChannel, mapping.VideoMidiController, e.MidiChannel, e.Controller))
                    {
                        _mediaPlaybackService.ProcessVideoOpacityValue(mapping, midiValue, GetEffectiveMasterLevel());
                    }

                    if (MidiMatches(mapping.AudioMidiChannel, mapping.AudioMidiController, e.MidiChannel, e.Controller))
                    {
                        _mediaPlaybackService.ProcessVideoAudioValue(mapping, midiValue, GetEffectiveMasterLevel());
                    }

                    continue;
                }

                var controlMatches = MidiMatches(mapping.MidiChannel, mapping.MidiController, e.MidiChannel, e.Controller);
                if (!controlMatches)
                {
                    continue;
                }

                _mediaPlaybackService.ProcessMainValue(mapping, midiValue, GetEffectiveMasterLevel());
            }
        });
    }

    /// <summary>
    /// Manual operation skips the last-value comparison used by Art-Net and always sends the level
    /// with the current effective master. For example, 128 shows as 50%.
    /// </summary>
    public void SetManualMappingLevel(MediaMapping mapping, byte value)
    {
        if (mapping is null)
        {
            return;
        }

        _mediaPlaybackService.ProcessMainValue(mapping, value, GetEffectiveMasterLevel());
        StatusMessage = $"Operação manual: '{mapping.Name}' = {Math.Round((value / 255.0) * 100):0}%";
    }

    public void SetManualVideoOpacityLevel(MediaMapping mapping, byte value)
    {
        if (mapping is null)
        {
            return;
        }

        _mediaPlaybackService.ProcessVideoOpacityValue(mapping, value, GetEffectiveMasterLevel());
        StatusMessage = $"Operação manual: '{mapping.Name}' vídeo/opacidade = {Math.Round((value / 255.0) * 100):0}%";
    }

    public void SetManualVideoAudioLevel(MediaMapping mapping, byte value)
    {
        if (mapping is null)
        {
            return;
        }

        _mediaPlaybackService.ProcessVideoAudioValue(mapping, value, GetEffectiveMasterLevel());
        StatusMessage = $"Operação manual: '{mapping.Name}' áudio = {Math.Round((value / 255.0) * 100):0}%";
    }

    /// <summary>
    /// Does nothing if the dialog is cancelled. After a file is chosen, the media is loaded and the
    /// configuration saved.
    /// </summary>
    public void BrowseFile(MediaMapping mapping)
    {
        if (mapping is null) return;

        var dialog = new OpenFileDialog
        {
            Filter = "Mídias|*.mp3;*.wav;*.wma;*.aac;*.flac;*.mp4;*.wmv;*.avi;*.mov;*.mkv;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp|Áudio|*.mp3;*.wav;*.wma;*.aac;*.flac|Vídeo|*.mp4;*.wmv;*.avi;*.mov;*.mkv|Imagem|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp|Todos os arquivos|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            mapping.FilePath = dialog.FileName;
            // Replaces the name only when it is blank or equals the literal "Nova mídia", so a
            // name typed by the user is kept.
            if (string.IsNullOrWhiteSpace(mapping.Name) || mapping.Name == "Nova mídia")
            {
                mapping.Name = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
            }

            // Text and Screen mappings keep their type. Any other type becomes Video for visual
            // files and Audio otherwise.
            if (mapping.MediaType != MediaType.Text && mapping.MediaType != MediaType.Screen)
            {
                mapping.MediaType = MediaFileHelper.IsVisualFile(dialog.FileName) ? MediaType.Video : MediaType.Audio;
            }

            _mediaPlaybackService.LoadMedia(mapping);
            SaveConfiguration();
        }
    }

    public void OpenConfiguration()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Configuração NorleNix|*.json|Todos os arquivos|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            OpenRecentConfiguration(dialog.FileName);
        }
    }


    /// <summary>
    /// After loading, the file is saved straight back, so it is rewritten in the current format and
    /// becomes the current and most recent path.
    /// </summary>
    public void OpenRecentConfiguration(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        LoadConfiguration(path);
        SaveConfiguration(path);
        AddRecentConfigurationPath(path);
    }

    /// <summary>
    /// Resets the port, the universe and channel settings and the MIDI controls, and empties the
    /// mappings. The selected MIDI device is left as it is. Saving then writes the empty setup to
    /// the default path.
    /// </summary>
    public void NewConfiguration()
    {
        Mappings.Clear();
        ArtNetPort = 6454;
        MasterUniverse = 0;
        MasterChannel = 0;
        BlackoutUniverse = 0;
        BlackoutChannel = 0;
        MasterMidiChannel = 0;
        MasterMidiController = 0;
        BlackoutMidiChannel = 0;
        BlackoutMidiController = 0;
        CurrentConfigurationPath = _configurationService.DefaultConfigurationPath;
        _mediaPlaybackService.RegisterMappings(Mappings);
        SaveConfiguration();
    }

    public void SaveConfigurationAs()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Configuração NorleNix|*.json|Todos os arquivos|*.*",
            FileName = System.IO.Path.GetFileName(CurrentConfigurationPath)
        };

        if (dialog.ShowDialog() == true)
        {
            SaveConfiguration(dialog.FileName);
        }
    }

    public void SaveConfigurationFromWindow()
    {
        SaveConfiguration();
    }

    /// <summary>
    /// Clears both blackout sources, so a later blackout comes only from a new Art-Net or MIDI
    /// value.
    /// </summary>
    public void ResetAllControlsFromShortcut()
    {
        _artNetBlackoutValue = 0;
        _midiBlackoutValue = 0;
        _mediaPlaybackService.ZeroAllControls();
        StatusMessage = "Ctrl+D: todos os controles foram zerados e a tela de projeção foi fechada.";
    }

    /// <summary>
    /// Returns false for keys that cannot be assigned and for keys no mapping uses. Every mapping
    /// bound to the key is toggled, not just the first.
    /// </summary>
    public bool HandleKeyboardShortcut(Key key)
    {
        if (!KeyboardShortcutHelper.IsAssignableShortcutKey(key))
        {
            return false;
        }

        var matches = Mappings
            .Where(mapping => KeyboardShortcutHelper.Matches(mapping.ShortcutKey, key))
            .ToList();

        if (matches.Count == 0)
        {
            return false;
        }

        foreach (var mapping in matches)
        {
            ToggleMappingFromShortcut(mapping);
        }

        var displayName = KeyboardShortcutHelper.GetDisplayName(key);
        StatusMessage = matches.Count == 1
            ? $"Atalho {displayName}: '{matches[0].Name}' acionada."
            : $"Atalho {displayName}: {matches.Count} mídias acionadas.";

        return true;
    }

    /// <summary>
    /// Clearing a shortcut is always allowed. Otherwise the key is free only if no other mapping,
    /// compared by Id, has the same normalized key, ignoring case.
    /// </summary>
    public bool IsShortcutKeyAvailable(MediaMapping mapping, string? shortcutKey)
    {
        var normalized = KeyboardShortcutHelper.Normalize(shortcutKey);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return true;
        }

        return !Mappings.Any(other =>
            other.Id != mapping.Id &&
            string.Equals(KeyboardShortcutHelper.Normalize(other.ShortcutKey), normalized, StringComparison.OrdinalIgnoreCase));
    }

    public void SetShortcutKey(MediaMapping mapping, string? shortcutKey)
    {
        if (mapping is null)
        {
            return;
        }

        mapping.ShortcutKey = shortcutKey;
        SaveConfiguration();
    }

    /// <summary>
    /// Controller -1 marks the control as unmapped, which MidiMatches and FormatMidi both
    /// recognize. Channel 0 restores the any-channel default.
    /// </summary>
    public void ClearMidiMapping(MediaMapping mapping, MediaControlTarget target)
    {
        if (mapping is null) return;
        var normalizedTarget = NormalizeTargetForMapping(mapping, target);
        switch (normalizedTarget)
        {
            case MediaControlTarget.Video:
                mapping.VideoMidiChannel = 0;
                mapping.VideoMidiController = -1;
                break;
            case MediaControlTarget.Audio when mapping.MediaType == MediaType.Video:
                mapping.AudioMidiChannel = 0;
                mapping.AudioMidiController = -1;
                break;
            default:
                mapping.MidiChannel = 0;
                mapping.MidiController = -1;
                break;
        }

        SaveConfiguration();
        StatusMessage = $"Mapeamento MIDI limpo em '{mapping.Name}' ({GetTargetLabel(normalizedTarget)}).";
    }


    /// <summary>
    /// Inserts source before or after target. For example, in [A,B,C,D], moving A after C gives a
    /// destination of 3, which is reduced to 2 because removing A shifts later items, so the result
    /// is [B,C,A,D].
    /// </summary>
    public void MoveMapping(MediaMapping source, MediaMapping target, bool insertAfterTarget)
    {
        var sourceIndex = Mappings.IndexOf(source);
        var targetIndex = Mappings.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }

        var destinationIndex = targetIndex + (insertAfterTarget ? 1 : 0);
        if (sourceIndex < destinationIndex)
        {
            destinationIndex--;
        }

        // Keeps an "after the last item" drop in range. Moving A after D in four items gives 4,
        // then 3, and stays 3.
        destinationIndex = Math.Clamp(destinationIndex, 0, Mappings.Count - 1);
        if (sourceIndex == destinationIndex)
        {
            return;
        }

        Mappings.Move(sourceIndex, destinationIndex);
        SelectedMapping = source;
        // The playback layers are reordered to follow the new list order.
        _mediaPlaybackService.UpdateLayerOrder(Mappings);
        SaveConfiguration();
        StatusMessage = $"Ordem das mídias atualizada: '{source.Name}' reposicionada.";
    }

    /// <summary>
    /// A mapping counts as on if any of its levels is above TriggerThreshold or it is playing. On
    /// turns it off with 0, and off turns it on with 255.
    /// </summary>
    private void ToggleMappingFromShortcut(MediaMapping mapping)
    {
        var currentValue = mapping.MediaType == MediaType.Video
            ? (MediaFileHelper.IsImageFile(mapping.FilePath)
                ? (mapping.LastVideoValue > mapping.TriggerThreshold || mapping.IsPlaying)
                : (mapping.LastVideoValue > mapping.TriggerThreshold || mapping.LastAudioValue > mapping.TriggerThreshold || mapping.IsPlaying))
            : (mapping.LastValue > mapping.TriggerThreshold || mapping.IsPlaying);

        var targetValue = currentValue ? (byte)0 : (byte)255;
        var effectiveMaster = GetEffectiveMasterLevel();

        if (mapping.MediaType == MediaType.Video)
        {
            _mediaPlaybackService.ProcessVideoOpacityValue(mapping, targetValue, effectiveMaster);
            _mediaPlaybackService.ProcessVideoAudioValue(mapping, targetValue, effectiveMaster);
            return;
        }

        _mediaPlaybackService.ProcessMainValue(mapping, targetValue, effectiveMaster);
    }

    /// <summary>
    /// Stores the full path and removes duplicates without regard to case, so the newest entry
    /// comes first. The list keeps at most ten entries, and it is persisted on every call.
    /// </summary>
    private void AddRecentConfigurationPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var fullPath = System.IO.Path.GetFullPath(path);
        var existing = _recentConfigurationPaths.FirstOrDefault(p => string.Equals(p, fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            _recentConfigurationPaths.Remove(existing);
        }

        _recentConfigurationPaths.Insert(0, fullPath);
        while (_recentConfigurationPaths.Count > 10)
        {
            _recentConfigurationPaths.RemoveAt(_recentConfigurationPaths.Count - 1);
        }

        _configurationService.SaveRecentConfigurationPaths(_recentConfigurationPaths);
        OnPropertyChanged(nameof(RecentConfigurationPaths));
    }

    private void AddMapping()
    {
        // New mappings default to Audio on the next free channel, listening in the master
        // universe.
        var nextChannel = GetNextArtNetChannel();
        var mapping = new MediaMapping
        {
            Name = $"Mídia {Mappings.Count + 1}",
            Channel = nextChannel,
            VideoChannel = nextChannel,
            AudioChannel = nextChannel,
            TriggerThreshold = 5,
            Loop = false,
            RestartWhenTriggeredFromZero = true,
            ScreenIndex = 1,
            Universe = MasterUniverse,
            MediaType = MediaType.Audio,
            TextContent = "Texto"
        };

        Mappings.Add(mapping);
        SelectedMapping = mapping;
        _mediaPlaybackService.RegisterMappings(Mappings);
        SaveConfiguration();
    }

    private void RemoveSelectedMapping()
    {
        if (SelectedMapping is null) return;

        Mappings.Remove(SelectedMapping);
        SelectedMapping = null;
        _mediaPlaybackService.RegisterMappings(Mappings);
        SaveConfiguration();
    }

    /// <summary>
    /// Takes the highest in-range channel used by any mapping's three channel fields and adds one.
    /// For example, channels 3, 7 and 7 give 8; an empty list gives 1; and 512 wraps around to 1.
    /// </summary>
    private int GetNextArtNetChannel()
    {
        var maxUsedChannel = Mappings
            .SelectMany(m => new[] { m.Channel, m.VideoChannel, m.AudioChannel })
            .Where(ch => ch >= 1 && ch <= 512)
            .DefaultIfEmpty(0)
            .Max();

        return maxUsedChannel >= 512 ? 1 : maxUsedChannel + 1;
    }

    private void OnArtDmxReceived(object? sender, ArtDmxReceivedEventArgs e)
    {
        // Runs synchronously on the UI thread, for the same reason as the MIDI handler.
        Application.Current.Dispatcher.Invoke(() =>
        {
            LastPacketInfo = $"Pacote ArtDMX de {e.RemoteEndPoint.Address} | Universo {e.Universe} | {e.Data.Length} canais";
            // Stores a copy, so later changes to the event's buffer cannot alter cached frames.
            _artNetUniverseCache[e.Universe] = e.Data.ToArray();

            // The old values are kept so that master and blackout are reapplied only when a frame
            // actually changes them.
            var oldArtNetMaster = _artNetMasterLevel;
            var oldArtNetBlackout = _artNetBlackoutValue;

            UpdateArtNetMasterFromCache();
            UpdateArtNetBlackoutFromCache();

            // Differences of 0.001 or less are treated as no change, which avoids reapplying
            // volume on every frame.
            var artNetMasterChanged = Math.Abs(oldArtNetMaster - _artNetMasterLevel) > 0.001;
            if (oldArtNetBlackout != _artNetBlackoutValue)
            {
                ApplyGlobalControls();
            }

            // Frames from other universes can still update the global master or blackout, but they
            // never drive individual mappings.
            if (e.Universe != MasterUniverse)
            {
                if (artNetMasterChanged)
                {
                    ReapplyMasterToAllMappings();
                }

                return;
            }

            var effectiveMaster = GetEffectiveMasterLevel();

            foreach (var mapping in Mappings)
            {
                mapping.Universe = MasterUniverse;

                if (mapping.MediaType == MediaType.Video)
                {
                    var audioUpdated = false;

                    // A value is processed only when it differs from the last one applied, so a
                    // frame that repeats the same values triggers nothing.
                    if (TryGetArtNetValue(e.Data, mapping.VideoChannel, out var videoValue) && videoValue != mapping.LastVideoValue)
                    {
                        _mediaPlaybackService.ProcessVideoOpacityValue(mapping, videoValue, effectiveMaster);
                    }

                    if (TryGetArtNetValue(e.Data, mapping.AudioChannel, out var audioValue) && audioValue != mapping.LastAudioValue)
                    {
                        _mediaPlaybackService.ProcessVideoAudioValue(mapping, audioValue, effectiveMaster);
                        audioUpdated = true;
                    }

                    // When the audio level was just processed, the new master has already been
                    // applied with it; otherwise only the volume is refreshed.
                    if (artNetMasterChanged && !audioUpdated)
                    {
                        _mediaPlaybackService.ApplyMasterVolumeOnly(mapping, effectiveMaster);
                    }
                }
                else if (TryGetArtNetValue(e.Data, mapping.Channel, out var mainValue))
                {
                    if (mainValue != mapping.LastValue)
                    {
                        _mediaPlaybackService.ProcessMainValue(mapping, mainValue, effectiveMaster);
                    }
                    else if (artNetMasterChanged)
                    {
                        _mediaPlaybackService.ApplyMasterVolumeOnly(mapping, effectiveMaster);
                    }
                }
            }
        });
    }

    /// <summary>
    /// A master channel outside 1–512 means no Art-Net master and restores full level. A missing
    /// universe or a short frame keeps the previous level. For example, a value of 128 gives
    /// 128/255 ≈ 0.502.
    /// </summary>
    private void UpdateArtNetMasterFromCache()
    {
        if (MasterChannel <= 0 || MasterChannel > 512)
        {
            _artNetMasterLevel = 1;
            return;
        }

        if (!_artNetUniverseCache.TryGetValue(MasterUniverse, out var data))
        {
            return;
        }

        if (data.Length < MasterChannel)
        {
            return;
        }

        var masterValue = data[MasterChannel - 1];
        _artNetMasterLevel = masterValue / 255.0;
        StatusMessage = $"Master de áudio via Art-Net: U{MasterUniverse} CH{MasterChannel} = {masterValue}";
    }

    /// <summary>
    /// A blackout channel outside 1–512 clears the Art-Net blackout. The value is always read from
    /// the master universe frame.
    /// </summary>
    private void UpdateArtNetBlackoutFromCache()
    {
        if (BlackoutChannel <= 0 || BlackoutChannel > 512)
        {
            _artNetBlackoutValue = 0;
            return;
        }

        var blackoutUniverse = MasterUniverse;

        if (!_artNetUniverseCache.TryGetValue(blackoutUniverse, out var data))
        {
            return;
        }

        if (data.Length < BlackoutChannel)
        {
            return;
        }

        var blackoutValue = data[BlackoutChannel - 1];
        _artNetBlackoutValue = blackoutValue;
        StatusMessage = $"Blackout via Art-Net: U{blackoutUniverse} CH{BlackoutChannel} = {blackoutValue}";
    }



    /// <summary>
    /// Channels are 1-based. Channel 1 reads data[0], and any channel beyond the frame length is
    /// rejected.
    /// </summary>
    private static bool TryGetArtNetValue(byte[] data, int channel, out byte value)
    {
        value = 0;
        if (channel < 1 || channel > data.Length)
        {
            return false;
        }

        value = data[channel - 1];
        return true;
    }

    /// <summary>
    /// A configured controller below 0 never matches. A configured channel of 0 or below matches
    /// any incoming channel.
    /// </summary>
    private static bool MidiMatches(int configuredChannel, int configuredController, int incomingChannel, int incomingController)
    {
        if (configuredController < 0 || configuredController != incomingController)
        {
            return false;
        }

        return configuredChannel <= 0 || configuredChannel == incomingChannel;
    }

    /// <summary>
    /// Non-video mappings always use Main. For video mappings, Audio stays Audio and every other
    /// target becomes Video.
    /// </summary>
    private static MediaControlTarget NormalizeTargetForMapping(MediaMapping mapping, MediaControlTarget target)
    {
        if (mapping.MediaType != MediaType.Video)
        {
            return MediaControlTarget.Main;
        }

        return target == MediaControlTarget.Audio ? MediaControlTarget.Audio : MediaControlTarget.Video;
    }

    private static string GetTargetLabel(MediaControlTarget target) => target switch
    {
        MediaControlTarget.Video => "vídeo/opacidade",
        MediaControlTarget.Audio => "áudio",
        _ => "controle"
    };

    /// <summary>
    /// A channel of 0 or below is shown as CH1. For example, (0, 7) displays "CH1 CC7".
    /// </summary>
    private static string FormatMidi(int midiChannel, int midiController) => midiController < 0
        ? "--"
        : $"CH{(midiChannel <= 0 ? 1 : midiChannel)} CC{midiController}";

    private static void ApplyMidiLearn(MediaMapping mapping, MediaControlTarget target, int midiChannel, int controller)
    {
        switch (NormalizeTargetForMapping(mapping, target))
        {
            case MediaControlTarget.Video:
                mapping.VideoMidiChannel = midiChannel;
                mapping.VideoMidiController = controller;
                break;
            case MediaControlTarget.Audio when mapping.MediaType == MediaType.Video:
                mapping.AudioMidiChannel = midiChannel;
                mapping.AudioMidiController = controller;
                break;
            default:
                mapping.MidiChannel = midiChannel;
                mapping.MidiController = controller;
                break;
        }
    }
    /// <summary>
    /// The clamp keeps the product within 0–1. For example, 0.5 × 0.504 gives about 0.252.
    /// </summary>
    private double GetEffectiveMasterLevel()
    {
        return Math.Clamp(_artNetMasterLevel * _midiMasterLevel, 0, 1);
    }

    private void ApplyGlobalControls()
    {
        // The stronger of the two blackout sources wins, so either one alone can hold the
        // blackout.
        _mediaPlaybackService.SetBlackout(Math.Max(_artNetBlackoutValue, _midiBlackoutValue));
    }

    private void ReapplyMasterToAllMappings()
    {
        var effectiveMaster = GetEffectiveMasterLevel();
        foreach (var mapping in Mappings)
        {
            _mediaPlaybackService.ApplyMasterVolumeOnly(mapping, effectiveMaster);
        }
    }

    /// <summary>
    /// The receiver is started before IsListening is set, so an exception from Start leaves the
    /// state marked as not listening.
    /// </summary>
    private void StartListening()
    {
        _artNetUniverseCache.Clear();
        _receiverService.Start(ArtNetPort);
        // StopListening closes the MIDI input too, so the chosen device is opened again here.
        if (SelectedMidiDeviceId >= 0)
        {
            _midiInputService.SelectDevice(SelectedMidiDeviceId);
        }

        IsListening = true;
        StatusMessage = $"Escutando Art-Net na porta {ArtNetPort}.";
    }

    private void StopListening()
    {
        _receiverService.Stop();
        _midiInputService.Stop();
        IsListening = false;
        StatusMessage = "Recepção Art-Net parada.";
    }

    /// <summary>
    /// Attaches and detaches the per-mapping handler as items are added to or removed from the
    /// collection.
    /// </summary>
    private void Mappings_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (MediaMapping item in e.OldItems)
            {
                item.PropertyChanged -= Mapping_PropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (MediaMapping item in e.NewItems)
            {
                item.PropertyChanged += Mapping_PropertyChanged;
            }
        }
    }

    private void Mapping_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not MediaMapping mapping)
        {
            return;
        }

        // Playback and runtime display properties are ignored, so playback progress does not cause
        // reloads or writes to disk.
        if (e.PropertyName is nameof(MediaMapping.LastValue)
            or nameof(MediaMapping.IsPlaying)
            or nameof(MediaMapping.ManualLevel)
            or nameof(MediaMapping.ManualLevelDisplay)
            or nameof(MediaMapping.CurrentTimeSeconds)
            or nameof(MediaMapping.LastVideoValue)
            or nameof(MediaMapping.LastAudioValue)
            or nameof(MediaMapping.VideoManualLevel)
            or nameof(MediaMapping.AudioManualLevel)
            or nameof(MediaMapping.VideoManualLevelDisplay)
            or nameof(MediaMapping.AudioManualLevelDisplay)
            or nameof(MediaMapping.IsLoaded)
            or nameof(MediaMapping.DurationSeconds)
            or nameof(MediaMapping.TimerDisplay))
        {
            return;
        }

        // Only changes to source, type or screen reload the media; every other configuration edit
        // re-registers the mappings and saves.
        if (e.PropertyName is nameof(MediaMapping.FilePath) or nameof(MediaMapping.MediaType) or nameof(MediaMapping.ScreenIndex))
        {
            _mediaPlaybackService.LoadMedia(mapping);
        }

        _mediaPlaybackService.RegisterMappings(Mappings);
        SaveConfiguration();
    }

    /// <summary>
    /// The blackout universe is written from MasterUniverse, which keeps the two equal in the file.
    /// Every save also makes the path current and moves it to the top of the recent list.
    /// </summary>
    private void SaveConfiguration(string? targetPath = null)
    {
        var config = new AppConfiguration
        {
            ArtNetPort = ArtNetPort,
            MasterUniverse = MasterUniverse,
            MasterChannel = MasterChannel,
            BlackoutUniverse = MasterUniverse,
            BlackoutChannel = BlackoutChannel,
            MasterMidiChannel = MasterMidiChannel,
            MasterMidiController = MasterMidiController,
            BlackoutMidiChannel = BlackoutMidiChannel,
            BlackoutMidiController = BlackoutMidiController,
            SelectedMidiDeviceId = SelectedMidiDeviceId,
            RecentConfigurationPaths = [.. _recentConfigurationPaths],
            Mappings = [.. Mappings]
        };

        var resolvedPath = string.IsNullOrWhiteSpace(targetPath)
            ? CurrentConfigurationPath
            : targetPath;

        _configurationService.Save(config, resolvedPath);
        CurrentConfigurationPath = resolvedPath;
        AddRecentConfigurationPath(resolvedPath);
    }

    /// <summary>
    /// Without an explicit path, the default file is loaded. A successful load makes that path
    /// current even before anything is saved.
    /// </summary>
    private void LoadConfiguration(string? targetPath = null)
    {
        var resolvedPath = string.IsNullOrWhiteSpace(targetPath)
            ? _configurationService.DefaultConfigurationPath
            : targetPath;

        var config = _configurationService.Load(resolvedPath);
        CurrentConfigurationPath = resolvedPath;

        _recentConfigurationPaths.Clear();
        // The separately saved recent list is newer than the one stored in the file, so it comes first.
        var recentPaths = _configurationService.LoadRecentConfigurationPaths()
            .Concat(config.RecentConfigurationPaths ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10);

        foreach (var recentPath in recentPaths)
        {
            _recentConfigurationPaths.Add(recentPath);
        }

        AddRecentConfigurationPath(resolvedPath);

        ArtNetPort = config.ArtNetPort;
        MasterUniverse = config.MasterUniverse;
        MasterChannel = config.MasterChannel;
        // Loads the master universe into both fields whenever it is 0 or above, so a separately
        // stored blackout universe is used only when the master universe is negative.
        BlackoutUniverse = config.MasterUniverse >= 0 ? config.MasterUniverse : config.BlackoutUniverse;
        BlackoutChannel = config.BlackoutChannel;
        MasterMidiChannel = config.MasterMidiChannel;
        MasterMidiController = config.MasterMidiController;
        BlackoutMidiChannel = config.BlackoutMidiChannel;
        BlackoutMidiController = config.BlackoutMidiController;
        SelectedMidiDeviceId = config.SelectedMidiDeviceId;

        Mappings.Clear();
        foreach (var mapping in config.Mappings)
        {
            // Channels of 0 or below are repaired: the main channel becomes 1, and video and audio
            // fall back to the main channel.
            if (mapping.Channel <= 0) mapping.Channel = 1;
            if (mapping.VideoChannel <= 0) mapping.VideoChannel = mapping.Channel;
            if (mapping.AudioChannel <= 0) mapping.AudioChannel = mapping.Channel;
            // When the main MIDI control is set, it is copied into whichever video or audio
            // control is still unset, so video mappings respond to it.
            if (mapping.MidiController >= 0)
            {
                if (mapping.VideoMidiController < 0)
                {
                    mapping.VideoMidiChannel = mapping.MidiChannel;
                    mapping.VideoMidiController = mapping.MidiController;
                }

                if (mapping.AudioMidiController < 0)
                {
                    mapping.AudioMidiChannel = mapping.MidiChannel;
                    mapping.AudioMidiController = mapping.MidiController;
                }
            }

            // Assigned before Add, so this change happens before the mapping's PropertyChanged
            // handler is attached.
            mapping.Universe = MasterUniverse;
            Mappings.Add(mapping);
        }

        _mediaPlaybackService.RegisterMappings(Mappings);

        // A stored device that can no longer be opened falls back to auto-selecting a sole device;
        // a successful selection also saves the configuration.
        if (SelectedMidiDeviceId >= 0)
        {
            if (!SelectMidiDevice(SelectedMidiDeviceId))
            {
                AutoSelectSingleMidiDevice();
            }
        }
        else
        {
            AutoSelectSingleMidiDevice();
        }
    }

    /// <summary>
    /// Newest lines go first, and the log is trimmed to its 300 most recent entries.
    /// </summary>
    private void AppendLog(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        Logs.Insert(0, line);
        while (Logs.Count > 300)
        {
            Logs.RemoveAt(Logs.Count - 1);
        }
    }
}
