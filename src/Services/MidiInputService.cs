using NAudio.Midi;

namespace ArtNetMediaBridge.Services;

public class MidiControlChangedEventArgs(int midiChannel, int controller, int value) : EventArgs
{
    /// <summary>
    /// 1..16, as the device sends it.
    /// </summary>
    public int MidiChannel { get; } = midiChannel;
    public int Controller { get; } = controller;
    public int Value { get; } = value;
}

public class MidiInputDeviceInfo(int deviceId, string name)
{
    public int DeviceId { get; } = deviceId;
    public string Name { get; } = name;
}

/// <summary>
/// Listens to one MIDI input device through NAudio and reports its control-change messages.
/// </summary>
public class MidiInputService : IDisposable
{
    private MidiIn? _midiIn;

    public event EventHandler<MidiControlChangedEventArgs>? ControlChanged;

    public IReadOnlyList<MidiInputDeviceInfo> GetDevices()
    {
        var devices = new List<MidiInputDeviceInfo>();
        for (var deviceId = 0; deviceId < MidiIn.NumberOfDevices; deviceId++)
        {
            devices.Add(new MidiInputDeviceInfo(deviceId, MidiIn.DeviceInfo(deviceId).ProductName));
        }

        return devices;
    }

    /// <summary>
    /// Any input opened before is closed first, so selecting again never leaves two inputs open.
    /// </summary>
    public bool SelectDevice(int deviceId)
    {
        Stop();

        try
        {
            _midiIn = new MidiIn(deviceId);
            _midiIn.MessageReceived += MidiIn_MessageReceived;
            _midiIn.Start();
            return true;
        }
        catch
        {
            // A device that is missing or in use by another program cannot be opened.
            Stop();
            return false;
        }
    }

    public void Stop()
    {
        if (_midiIn is null)
        {
            return;
        }

        var midiIn = _midiIn;
        _midiIn = null;
        midiIn.MessageReceived -= MidiIn_MessageReceived;

        try
        {
            midiIn.Stop();
            midiIn.Close();
            midiIn.Dispose();
        }
        catch
        {
            // Ignored during shutdown.
        }
    }

    private void MidiIn_MessageReceived(object? sender, MidiInMessageEventArgs e)
    {
        // Raised on NAudio's callback thread. Notes, clock and other messages are ignored; the
        // event is null for messages NAudio could not decode.
        if (e.MidiEvent is ControlChangeEvent controlChange)
        {
            ControlChanged?.Invoke(this, new MidiControlChangedEventArgs(
                controlChange.Channel,
                (int)controlChange.Controller,
                controlChange.ControllerValue));
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
