/*
 * Holds the editable values of the settings dialog: the Art-Net port, a universe and channel for
 * the audio master and for the blackout, and the MIDI channel and controller mapped to each. Every
 * property notifies through SetProperty so that bindings refresh, and the two universe properties
 * are kept equal to each other. The display strings are not derived automatically. Callers change
 * the MIDI values and then call RefreshDisplays to rebuild the text shown for each mapping.
 */
using ArtNetMediaBridge.Helpers;

namespace ArtNetMediaBridge
{
    public class SettingsViewModel : ObservableObject
    {
        private int _artNetPort;

        private int _masterUniverse;
        private int _masterChannel;

        private int _blackoutUniverse;
        private int _blackoutChannel;

        private int _masterMidiChannel;
        private int _masterMidiController;

        private int _blackoutMidiChannel;
        private int _blackoutMidiController;

        /// <summary>
        /// Text shown for an unmapped control until RefreshDisplays runs.
        /// </summary>
        private string _masterMidiDisplay = "Não mapeado";
        private string _blackoutMidiDisplay = "Não mapeado";
        private string _learnStatus = "";

        public int ArtNetPort
        {
            get => _artNetPort;
            set => SetProperty(ref _artNetPort, value);
        }

        public int MasterUniverse
        {
            get => _masterUniverse;
            set
            {
                // Negative values are stored as 0. The blackout universe is copied only when
                // SetProperty reports a change, so setting the same value again raises nothing.
                if (SetProperty(ref _masterUniverse, value < 0 ? 0 : value))
                {
                    // Força universo único: qualquer alteração em um vira a mesma no outro.
                    if (_blackoutUniverse != _masterUniverse)
                    {
                        // The field is written directly rather than through BlackoutUniverse,
                        // which stops the two setters from calling each other back and forth, so
                        // the notification is raised by hand. Example: setting MasterUniverse to
                        // -2 stores 0 and also moves BlackoutUniverse to 0.
                        _blackoutUniverse = _masterUniverse;
                        OnPropertyChanged(nameof(BlackoutUniverse));
                    }
                }
            }
        }

        public int MasterChannel
        {
            get => _masterChannel;
            set => SetProperty(ref _masterChannel, value);
        }

        public int BlackoutUniverse
        {
            get => _blackoutUniverse;
            set
            {
                // Mirrors MasterUniverse: the same clamping, and the master field is written
                // directly so the setters don't loop.
                if (SetProperty(ref _blackoutUniverse, value < 0 ? 0 : value))
                {
                    // Força universo único: qualquer alteração em um vira a mesma no outro.
                    if (_masterUniverse != _blackoutUniverse)
                    {
                        _masterUniverse = _blackoutUniverse;
                        OnPropertyChanged(nameof(MasterUniverse));
                    }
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

        public string MasterMidiDisplay
        {
            get => _masterMidiDisplay;
            set => SetProperty(ref _masterMidiDisplay, value);
        }

        public string BlackoutMidiDisplay
        {
            get => _blackoutMidiDisplay;
            set => SetProperty(ref _blackoutMidiDisplay, value);
        }

        public string LearnStatus
        {
            get => _learnStatus;
            set => SetProperty(ref _learnStatus, value);
        }

        /// <summary>
        /// A controller number above 0 counts as mapped. A controller of 0, the value the settings
        /// window's clear actions use, shows the unmapped text. Example: channel 1 with controller
        /// 7 gives "Atual: CH1 CC7".
        /// </summary>
        public void RefreshDisplays()
        {
            MasterMidiDisplay = MasterMidiController > 0
                ? $"Atual: CH{MasterMidiChannel} CC{MasterMidiController}"
                : "Não mapeado";

            BlackoutMidiDisplay = BlackoutMidiController > 0
                ? $"Atual: CH{BlackoutMidiChannel} CC{BlackoutMidiController}"
                : "Não mapeado";
        }
    }
}
