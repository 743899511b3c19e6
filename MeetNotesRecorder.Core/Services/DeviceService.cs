/*
 * Lists Windows playback (render) and capture endpoints through NAudio's Core Audio enumerator.
 * Each list returns the active devices with their ids and friendly names, plus the default device
 * for the multimedia role. Any failure is logged and becomes an empty result with no default, so
 * callers get no exception. The two string helpers build on GetMicrophones and do not use their
 * ffmpegPath argument.
 */
using MeetNotesRecorder.Core.Models;
using NAudio.CoreAudioApi;

namespace MeetNotesRecorder.Core.Services;

public class DeviceService
{
    private readonly IAppLogger _logger;

    public DeviceService(IAppLogger logger)
    {
        _logger = logger;
    }

    public AudioOutputDevices GetAudioOutputs()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var active = new List<AudioOutputDevice>();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // Each endpoint is disposed as soon as its id and name have been copied into a
                // plain record.
                using (device)
                    active.Add(new AudioOutputDevice(device.ID, device.FriendlyName));
            }
            AudioOutputDevice? defaultDevice = null;
            // Checking first avoids the exception GetDefaultAudioEndpoint raises when there is no
            // default; in that case the default stays null.
            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                using (var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                    defaultDevice = new AudioOutputDevice(device.ID, device.FriendlyName);
            }
            return new AudioOutputDevices(defaultDevice, active);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to list Windows audio outputs", ex);
            return new AudioOutputDevices(null, []);
        }
    }

    public AudioOutputDevices GetMicrophones()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var active = new List<AudioOutputDevice>();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (device)
                    active.Add(new AudioOutputDevice(device.ID, device.FriendlyName));
            }
            AudioOutputDevice? defaultDevice = null;
            // Same check as for outputs: no default capture device leaves the default null.
            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia))
            {
                using (var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia))
                    defaultDevice = new AudioOutputDevice(device.ID, device.FriendlyName);
            }
            return new AudioOutputDevices(defaultDevice, active);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to list Windows microphones", ex);
            return new AudioOutputDevices(null, []);
        }
    }

    public List<string> ListMicDevices(string? ffmpegPath)
    {
        // Distinct works on names, so two microphones with the same friendly name appear only
        // once.
        return GetMicrophones().Active.Select(d => d.Name).Distinct().ToList();
    }

    public string GetDefaultMicDevice(string? ffmpegPath)
    {
        // Returns an empty string when there is no default microphone or when enumeration failed.
        return GetMicrophones().Default?.Name ?? "";
    }
}
