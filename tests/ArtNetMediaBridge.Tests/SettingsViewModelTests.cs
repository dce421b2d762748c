/*
 * Checks that the master and blackout universes mirror each other and that RefreshDisplays turns
 * each MIDI mapping into a label.
 */
using Xunit;

namespace ArtNetMediaBridge.Tests;

public class SettingsViewModelTests
{
    [Fact]
    public void Universes_stay_paired_whichever_is_set()
    {
        // An object initializer is enough to trigger the pairing, because it goes through the
        // MasterUniverse setter.
        var settings = new SettingsViewModel { MasterUniverse = 3 };
        Assert.Equal(3, settings.BlackoutUniverse);

        settings.BlackoutUniverse = 5;
        Assert.Equal(5, settings.MasterUniverse);

        // Negative universes are stored as 0 on both sides.
        settings.MasterUniverse = -2;
        Assert.Equal(0, settings.MasterUniverse);
        Assert.Equal(0, settings.BlackoutUniverse);
    }

    [Fact]
    public void RefreshDisplays_shows_unmapped_for_controller_zero()
    {
        var settings = new SettingsViewModel
        {
            MasterMidiChannel = 2,
            MasterMidiController = 7,
            BlackoutMidiChannel = 3,
            BlackoutMidiController = 0
        };

        // Controller 0 is expected to give the unmapped text, while channel 2 with controller 7
        // gives "Atual: CH2 CC7".
        settings.RefreshDisplays();

        Assert.Equal("Atual: CH2 CC7", settings.MasterMidiDisplay);
        Assert.Equal("Não mapeado", settings.BlackoutMidiDisplay);
    }
}
