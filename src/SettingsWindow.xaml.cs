/*
 * Code-behind of the settings dialog. It copies the current settings into a SettingsViewModel
 * bound as DataContext, lets the user map MIDI controls by learning, and exposes the edited values
 * as read-only properties for the opener to read after the dialog closes. Learning works by
 * listening to the main view model's MidiControlObserved event while the window is open. A click
 * on a Learn button arms one of two flags, and the next observed control is written into the
 * matching mapping. The event handler is detached when the window closes.
 */
using System.Windows;
using ArtNetMediaBridge.Services;
using ArtNetMediaBridge.ViewModels;

namespace ArtNetMediaBridge
{
    public partial class SettingsWindow : Window
    {
        private readonly SettingsViewModel _viewModel;
        private readonly MainViewModel _mainViewModel;

        /// <summary>
        /// At most one of these is true at a time, because each Learn and Clear click sets both.
        /// </summary>
        private bool _learningMaster;
        private bool _learningBlackout;

        /// <summary>
        /// These read the view model live, so they hold the edited values however the dialog was
        /// closed.
        /// </summary>
        public int ArtNetPort => _viewModel.ArtNetPort;
        public int MasterUniverse => _viewModel.MasterUniverse;
        public int MasterChannel => _viewModel.MasterChannel;
        public int BlackoutUniverse => _viewModel.BlackoutUniverse;
        public int BlackoutChannel => _viewModel.BlackoutChannel;
        public int MasterMidiChannel => _viewModel.MasterMidiChannel;
        public int MasterMidiController => _viewModel.MasterMidiController;
        public int BlackoutMidiChannel => _viewModel.BlackoutMidiChannel;
        public int BlackoutMidiController => _viewModel.BlackoutMidiController;

        public SettingsWindow(
            MainViewModel mainViewModel,
            int artNetPort,
            int masterUniverse,
            int masterChannel,
            int blackoutChannel,
            int masterMidiChannel,
            int masterMidiController,
            int blackoutMidiChannel,
            int blackoutMidiController)
        {
            InitializeComponent();

            _mainViewModel = mainViewModel;

            // Only the master universe is taken from the caller. BlackoutUniverse gets the same
            // value, so the view model's one-universe rule holds from the start, and a negative
            // value becomes 0 for both.
            _viewModel = new SettingsViewModel
            {
                ArtNetPort = artNetPort,

                // As duas configurações ArtNet ficam travadas em um universo único.
                MasterUniverse = masterUniverse,
                MasterChannel = masterChannel,
                BlackoutUniverse = masterUniverse,
                BlackoutChannel = blackoutChannel,

                MasterMidiChannel = masterMidiChannel,
                MasterMidiController = masterMidiController,

                BlackoutMidiChannel = blackoutMidiChannel,
                BlackoutMidiController = blackoutMidiController,

                LearnStatus = ""
            };

            // Needed here because the display strings start as the unmapped text whatever values
            // were passed in.
            _viewModel.RefreshDisplays();
            DataContext = _viewModel;

            // The main view model holds a reference to this window through the handler, so the
            // handler is removed on Closed.
            _mainViewModel.MidiControlObserved += MainViewModel_MidiControlObserved;
            Closed += SettingsWindow_Closed;
        }

        private void SettingsWindow_Closed(object? sender, EventArgs e)
        {
            _mainViewModel.MidiControlObserved -= MainViewModel_MidiControlObserved;
        }

        private void MainViewModel_MidiControlObserved(object? sender, MidiControlChangedEventArgs e)
        {
            // Dispatcher.Invoke runs the update on the window's thread, where the bound view model
            // has to be changed, whichever thread raised the event.
            Dispatcher.Invoke(() =>
            {
                // Learning is one-shot. The first observed control is stored and the flag is
                // cleared, so later movements don't overwrite it. With neither flag set, events
                // are ignored.
                if (_learningMaster)
                {
                    _viewModel.MasterMidiChannel = e.MidiChannel;
                    _viewModel.MasterMidiController = e.Controller;
                    _viewModel.LearnStatus = $"Master de áudio mapeado: CH{e.MidiChannel} CC{e.Controller}.";
                    _viewModel.RefreshDisplays();
                    _learningMaster = false;
                    return;
                }

                if (_learningBlackout)
                {
                    _viewModel.BlackoutMidiChannel = e.MidiChannel;
                    _viewModel.BlackoutMidiController = e.Controller;
                    _viewModel.LearnStatus = $"Blackout mapeado: CH{e.MidiChannel} CC{e.Controller}.";
                    _viewModel.RefreshDisplays();
                    _learningBlackout = false;
                }
            });
        }

        private void LearnMasterMidi_Click(object sender, RoutedEventArgs e)
        {
            _learningMaster = true;
            _learningBlackout = false;
            _viewModel.LearnStatus = "Aprendendo Master de áudio. Mova agora o fader/knob desejado.";
        }

        private void LearnBlackoutMidi_Click(object sender, RoutedEventArgs e)
        {
            _learningMaster = false;
            _learningBlackout = true;
            _viewModel.LearnStatus = "Aprendendo Blackout. Mova agora o fader/knob desejado.";
        }

        /// <summary>
        /// Clearing cancels any pending learn and zeroes both the Art-Net channel and the MIDI
        /// mapping. Controller 0 makes RefreshDisplays show the unmapped text.
        /// </summary>
        private void ClearMasterAudio_Click(object sender, RoutedEventArgs e)
        {
            _learningMaster = false;
            _learningBlackout = false;

            _viewModel.MasterChannel = 0;
            _viewModel.MasterMidiChannel = 0;
            _viewModel.MasterMidiController = 0;
            _viewModel.LearnStatus = "Configuração do Master de áudio limpa.";
            _viewModel.RefreshDisplays();
        }

        private void ClearBlackout_Click(object sender, RoutedEventArgs e)
        {
            _learningMaster = false;
            _learningBlackout = false;

            _viewModel.BlackoutChannel = 0;
            _viewModel.BlackoutMidiChannel = 0;
            _viewModel.BlackoutMidiController = 0;
            _viewModel.LearnStatus = "Configuração do Blackout limpa.";
            _viewModel.RefreshDisplays();
        }

        /// <summary>
        /// DialogResult is the value ShowDialog returns to the opener.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
