/*
 * Code-behind of the main window that turns clicks, key presses, drags and slider moves into calls
 * on the MainViewModel it creates and binds as its data context. It follows the view model's
 * SelectedMapping and subscribes to that one cue's PropertyChanged, so the selected-cue panel is
 * rebuilt when the cue's type or a control display changes. The panel holds the target list, the
 * Art-Net channel box and the MIDI display. The target combo box decides which control of the cue
 * (main, video or audio) the channel, learn and clear buttons act on. The settings and editor
 * dialogs copy their results back only when they return true.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ArtNetMediaBridge.Helpers;
using ArtNetMediaBridge.Models;
using ArtNetMediaBridge.Services;
using ArtNetMediaBridge.ViewModels;
using ArtNetMediaBridge.Views;

namespace ArtNetMediaBridge;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// The cue whose PropertyChanged is currently subscribed, kept so the handler can be detached
    /// when the selection moves; otherwise a deselected cue would go on refreshing the panel.
    /// </summary>
    private MediaMapping? _observedMapping;

    public MainWindow()
    {
        InitializeComponent();

        // The view model loads the saved configuration, starts Art-Net and picks a lone MIDI device.
        _viewModel = new MainViewModel();
        DataContext = _viewModel;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Shutdown saves the configuration and closes the screen windows.
        Closed += (_, _) => _viewModel.Shutdown();
        // Builds the target list and fields for whatever is selected at start, since no selection
        // change has been raised for it yet.
        RefreshSelectedControls();
    }

    /// <summary>
    /// Reads the Tag of the chosen combo item; with no item chosen, or a Tag of another type, the
    /// target falls back to Main.
    /// </summary>
    private MediaControlTarget SelectedTarget =>
        (TargetComboBox.SelectedItem as ComboBoxItem)?.Tag is MediaControlTarget target ? target : MediaControlTarget.Main;

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of selection rewires the subscription; other view model properties are
        // ignored here.
        if (e.PropertyName != nameof(MainViewModel.SelectedMapping))
        {
            return;
        }

        // The old cue is detached before the new one is attached, so a cue never holds more than
        // one handler from this window; a null selection leaves nothing observed.
        if (_observedMapping is not null)
        {
            _observedMapping.PropertyChanged -= SelectedMapping_PropertyChanged;
        }

        _observedMapping = _viewModel.SelectedMapping;
        if (_observedMapping is not null)
        {
            _observedMapping.PropertyChanged += SelectedMapping_PropertyChanged;
        }

        RefreshSelectedControls();
    }

    /// <summary>
    /// Channel, MIDI and shortcut changes all raise a control display, so only those (and the type)
    /// refresh the panel; playback ticks leave a channel being typed alone.
    /// </summary>
    private void SelectedMapping_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The suffix test is ordinal, and a null property name fails it.
        if (e.PropertyName is nameof(MediaMapping.MediaType) || e.PropertyName?.EndsWith("ControlDisplay", StringComparison.Ordinal) == true)
        {
            RefreshSelectedControls();
        }
    }

    private void RefreshSelectedControls()
    {
        var mapping = _viewModel.SelectedMapping;
        SelectedCuePanel.IsEnabled = mapping is not null;
        // Audio cues have no editor, because EditMapping_Click handles only text, video and screen
        // cues.
        EditMappingButton.IsEnabled = mapping is not null && mapping.MediaType != MediaType.Audio;

        // A video cue has separate video and audio controls; every other type has one.
        var isVideo = mapping?.IsVideo == true;
        // The list is rebuilt only when its item count must change, for example from a video cue
        // (2 items) to an audio cue (1 item). Moving between two video cues keeps the item chosen
        // before, such as Áudio.
        if (TargetComboBox.Items.Count != (isVideo ? 2 : 1))
        {
            TargetComboBox.Items.Clear();
            if (isVideo)
            {
                TargetComboBox.Items.Add(new ComboBoxItem { Content = "Vídeo", Tag = MediaControlTarget.Video });
                TargetComboBox.Items.Add(new ComboBoxItem { Content = "Áudio", Tag = MediaControlTarget.Audio });
            }
            else
            {
                TargetComboBox.Items.Add(new ComboBoxItem { Content = "Principal", Tag = MediaControlTarget.Main });
            }

            // After a rebuild the first target is chosen; ShowTargetControls below then fills the
            // fields for it.
            TargetComboBox.SelectedIndex = 0;
        }

        ShowTargetControls();
    }

    private void ShowTargetControls()
    {
        var mapping = _viewModel.SelectedMapping;
        // With no cue both fields are emptied. Otherwise the channel comes from the view model for
        // the chosen target, which overwrites any half-typed text in the box.
        ArtNetChannelTextBox.Text = mapping is null ? string.Empty : _viewModel.GetArtNetChannel(mapping, SelectedTarget).ToString();
        MidiDisplayText.Text = mapping is null ? string.Empty : _viewModel.GetMidiDisplay(mapping, SelectedTarget);
    }

    private void Target_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowTargetControls();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Reset-all is tested before the modifier, repeat and focus checks, so it works even while
        // a text box has focus.
        if (KeyboardShortcutHelper.IsResetAllShortcut(e))
        {
            _viewModel.ResetAllControlsFromShortcut();
            e.Handled = true;
            return;
        }

        // Keys typed into a text box stay there; only unmodified, non-repeated keys fire cues.
        if (Keyboard.Modifiers != ModifierKeys.None || e.IsRepeat || Keyboard.FocusedElement is TextBoxBase)
        {
            return;
        }

        // The key is marked handled only when the view model used it, so unassigned keys still
        // reach the focused control.
        if (_viewModel.HandleKeyboardShortcut(KeyboardShortcutHelper.GetActualKey(e)))
        {
            e.Handled = true;
        }
    }

    private void NewConfiguration_Click(object sender, RoutedEventArgs e) => _viewModel.NewConfiguration();

    private void RecentConfiguration_Click(object sender, RoutedEventArgs e)
    {
        // The items of the Recentes menu are the paths themselves.
        if (e.OriginalSource is MenuItem { DataContext: string path })
        {
            _viewModel.OpenRecentConfiguration(path);
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the current values and returns the edited ones through its
        // properties.
        var dialog = new SettingsWindow(
            _viewModel,
            _viewModel.ArtNetPort,
            _viewModel.MasterUniverse,
            _viewModel.MasterChannel,
            _viewModel.BlackoutChannel,
            _viewModel.MasterMidiChannel,
            _viewModel.MasterMidiController,
            _viewModel.BlackoutMidiChannel,
            _viewModel.BlackoutMidiController)
        {
            Owner = this
        };

        // Cancelling or closing the dialog leaves every setting unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The port is compared before it is assigned; after the assignment both sides would be
        // equal.
        var portChanged = dialog.ArtNetPort != _viewModel.ArtNetPort;
        _viewModel.ArtNetPort = dialog.ArtNetPort;
        _viewModel.MasterUniverse = dialog.MasterUniverse;
        _viewModel.MasterChannel = dialog.MasterChannel;
        _viewModel.BlackoutUniverse = dialog.BlackoutUniverse;
        _viewModel.BlackoutChannel = dialog.BlackoutChannel;
        _viewModel.MasterMidiChannel = dialog.MasterMidiChannel;
        _viewModel.MasterMidiController = dialog.MasterMidiController;
        _viewModel.BlackoutMidiChannel = dialog.BlackoutMidiChannel;
        _viewModel.BlackoutMidiController = dialog.BlackoutMidiController;
        _viewModel.SaveConfigurationFromWindow();

        // A new port takes effect only by stopping and restarting the listener; when not
        // listening, the port is just stored for the next start.
        if (portChanged && _viewModel.IsListening)
        {
            _viewModel.StopListeningCommand.Execute(null);
            _viewModel.StartListeningCommand.Execute(null);
        }
    }

    private void MidiDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null or foreign SelectedItem does nothing; a device that fails to open leaves only a
        // status message.
        if (MidiDeviceComboBox.SelectedItem is MidiInputDeviceInfo device && !_viewModel.SelectMidiDevice(device.DeviceId))
        {
            _viewModel.StatusMessage = $"Não foi possível abrir a entrada MIDI '{device.Name}'.";
        }
    }

    private void CueList_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Editing a field of a cue selects that cue.
        if (ItemsControl.ContainerFromElement(CueList, (DependencyObject)e.OriginalSource) is ListBoxItem item)
        {
            item.IsSelected = true;
        }
    }

    private void DragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        // Any mouse move over the handle with the left button held starts a drag. DoDragDrop does
        // not return until the drop or cancel. The cue itself is the payload, read back by type in
        // CueList_Drop.
        if (e.LeftButton == MouseButtonState.Pressed && sender is FrameworkElement { DataContext: MediaMapping mapping } handle)
        {
            DragDrop.DoDragDrop(handle, mapping, DragDropEffects.Move);
        }
    }

    /// <summary>
    /// For a row 40 units high, a drop at Y 25 passes true and places the dragged cue after the
    /// target, while a drop at Y 10 passes false and places it before.
    /// </summary>
    private void CueList_Drop(object sender, DragEventArgs e)
    {
        // A payload that is not a cue, or a drop outside any cue row, is ignored.
        if (e.Data.GetData(typeof(MediaMapping)) is not MediaMapping source ||
            ItemsControl.ContainerFromElement(CueList, (DependencyObject)e.OriginalSource) is not ListBoxItem { DataContext: MediaMapping target } item)
        {
            return;
        }

        // Dropped on the lower half of a cue, the dragged cue goes after it.
        _viewModel.MoveMapping(source, target, e.GetPosition(item).Y > item.ActualHeight / 2);
    }

    /// <summary>
    /// The sliders show the stored levels; a value that differs from the stored level is a move by
    /// the user, while a level arriving from Art-Net, MIDI or a shortcut equals it.
    /// </summary>
    private void LevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is not Slider { DataContext: MediaMapping mapping } slider)
        {
            return;
        }

        // Rounds and clamps to a byte: 127.6 becomes 128, and values outside 0..255 are held at
        // the edges.
        var value = (byte)Math.Clamp((int)Math.Round(e.NewValue), 0, 255);
        // The slider's Tag picks which stored level it compares with; a missing or unknown tag
        // matches no case and changes nothing.
        switch (slider.Tag as string)
        {
            case "Video" when value != mapping.LastVideoValue:
                _viewModel.SetManualVideoOpacityLevel(mapping, value);
                break;
            case "Audio" when value != mapping.LastAudioValue:
                _viewModel.SetManualVideoAudioLevel(mapping, value);
                break;
            case "Main" when value != mapping.LastValue:
                _viewModel.SetManualMappingLevel(mapping, value);
                break;
        }
    }

    private void Timer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MediaMapping mapping })
        {
            mapping.ToggleTimerMode();
        }
    }

    private void EditMapping_Click(object sender, RoutedEventArgs e)
    {
        // With no selected cue no editor opens.
        if (_viewModel.SelectedMapping is not { } mapping)
        {
            return;
        }

        // Each property set below is saved and re-registered by the view model.
        if (mapping.MediaType == MediaType.Text)
        {
            var editor = new TextEditorWindow(mapping) { Owner = this };
            // Properties are copied only after OK; cancelling leaves the cue as it was.
            if (editor.ShowDialog() != true)
            {
                return;
            }

            mapping.TextContent = editor.TextContent;
            mapping.TextFontFamily = editor.TextFontFamily;
            mapping.TextFontSize = editor.TextFontSize;
            mapping.TextColor = editor.TextColor;
            mapping.TextBackgroundColor = editor.TextBackgroundColor;
            mapping.TextAlignment = editor.TextAlignment;
            mapping.TextOffsetX = editor.TextOffsetX;
            mapping.TextOffsetY = editor.TextOffsetY;
        }
        else if (mapping.MediaType is MediaType.Video or MediaType.Screen)
        {
            var editor = new VideoMaskEditorWindow(mapping) { Owner = this };
            if (editor.ShowDialog() != true)
            {
                return;
            }

            mapping.MaskEnabled = editor.MaskEnabled;
            mapping.MaskPoints = editor.MaskPoints;
            mapping.MaskGuideImagePath = editor.GuideImagePath;
            mapping.MaskGuideOpacity = editor.GuideImageOpacity;
            mapping.UseImageMask = editor.UseImageMask;
            mapping.MaskImagePath = editor.MaskImagePath;
            mapping.MaskImageOffsetX = editor.MaskImageOffsetX;
            mapping.MaskImageOffsetY = editor.MaskImageOffsetY;
            mapping.MaskImageScale = editor.MaskImageScale;
            mapping.MaskImageRotation = editor.MaskImageRotation;
            mapping.VideoScale = editor.VideoScale;
            mapping.VideoOffsetX = editor.VideoOffsetX;
            mapping.VideoOffsetY = editor.VideoOffsetY;
            if (mapping.MediaType == MediaType.Screen)
            {
                // A screen cue keeps its colour in TextBackgroundColor, the same property the
                // playback layer draws as its background.
                mapping.TextBackgroundColor = editor.ScreenColor;
            }
        }
    }

    private void SetArtNetChannel_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedMapping is not { } mapping)
        {
            return;
        }

        // Only text that is not an integer is refused here; surrounding spaces are trimmed first.
        if (!int.TryParse(ArtNetChannelTextBox.Text.Trim(), out var channel))
        {
            MessageBox.Show(this, "Canal Art-Net inválido. Use um número de 0 a 512.", "Art-Net", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _viewModel.SetArtNetChannel(mapping, SelectedTarget, channel);
        // Re-reads the channel, so the box shows the value the view model kept rather than the
        // typed text.
        ShowTargetControls();
    }

    private void LearnMidi_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedMapping is { } mapping)
        {
            // Learning and clearing apply to the control chosen in the target list, so a video
            // cue's video and audio controls are learned separately.
            _viewModel.BeginMidiLearn(mapping, SelectedTarget);
        }
    }

    private void ClearMidi_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedMapping is { } mapping)
        {
            _viewModel.ClearMidiMapping(mapping, SelectedTarget);
        }
    }

    /// <summary>
    /// Takes the next assignable key pressed in the box as the cue's shortcut; other keys, such as
    /// Tab, keep their normal use.
    /// </summary>
    private void ShortcutBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = KeyboardShortcutHelper.GetActualKey(e);
        // Without a selected cue, or for a key that cannot be assigned, the event passes on
        // untouched.
        if (_viewModel.SelectedMapping is not { } mapping || !KeyboardShortcutHelper.IsAssignableShortcutKey(key))
        {
            return;
        }

        // Handled is set before the availability check, so even a refused key is not typed into
        // the box.
        e.Handled = true;
        var keyName = KeyboardShortcutHelper.Normalize(key);
        // Availability is checked on the normalized key name, while the warning shows the display
        // name of the key.
        if (!_viewModel.IsShortcutKeyAvailable(mapping, keyName))
        {
            MessageBox.Show(this, $"A tecla {KeyboardShortcutHelper.GetDisplayName(key)} já está em uso por outra mídia.", "Atalho", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _viewModel.SetShortcutKey(mapping, keyName);
    }

    private void ClearShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedMapping is { } mapping)
        {
            // Passing null removes the cue's shortcut.
            _viewModel.SetShortcutKey(mapping, null);
        }
    }
}
