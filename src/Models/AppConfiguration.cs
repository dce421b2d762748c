namespace ArtNetMediaBridge.Models;

/// <summary>
/// Saved configuration file: the Art-Net and MIDI settings, the recent files and the cues.
/// </summary>
public class AppConfiguration
{
    public int ArtNetPort { get; set; } = 6454;
    public int MasterUniverse { get; set; }
    public int MasterChannel { get; set; }
    public int BlackoutUniverse { get; set; }
    public int BlackoutChannel { get; set; }
    public int MasterMidiChannel { get; set; }
    public int MasterMidiController { get; set; }
    public int BlackoutMidiChannel { get; set; }
    public int BlackoutMidiController { get; set; }
    /// <summary>
    /// -1 means no MIDI input device has been chosen.
    /// </summary>
    public int SelectedMidiDeviceId { get; set; } = -1;
    public List<string> RecentConfigurationPaths { get; set; } = [];
    public List<MediaMapping> Mappings { get; set; } = [];
}
