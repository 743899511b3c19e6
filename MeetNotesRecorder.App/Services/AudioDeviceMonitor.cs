/*
 * Subscribes to Windows Core Audio endpoint notifications. Every device event (added, removed,
 * state, default or property change) is collapsed into one parameterless DevicesChanged event.
 * Disposal unregisters the callback and silences further events.
 */
using System.Runtime.InteropServices;
using MeetNotesRecorder.Core.Services;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace MeetNotesRecorder.App.Services;

internal sealed class AudioDeviceMonitor : IMMNotificationClient, IDisposable
{
    private readonly MMDeviceEnumerator _enumerator;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Volatile so that a flag written by Dispose is seen by callbacks running on other threads.
    /// </summary>
    private volatile bool _disposed;

    public event Action? DevicesChanged;

    public AudioDeviceMonitor(IAppLogger logger)
    {
        _logger = logger;
        _enumerator = new MMDeviceEnumerator();
        try
        {
            // If registration fails, the enumerator is disposed before the exception is rethrown,
            // so a failed construction leaves nothing open.
            Marshal.ThrowExceptionForHR(_enumerator.RegisterEndpointNotificationCallback(this));
        }
        catch
        {
            _enumerator.Dispose();
            throw;
        }
    }

    private void Notify() { if (!_disposed) DevicesChanged?.Invoke(); }
    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Notify();
    public void OnDeviceAdded(string deviceId) => Notify();
    public void OnDeviceRemoved(string deviceId) => Notify();
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => Notify();
    public void OnPropertyValueChanged(string deviceId, PropertyKey key) => Notify();

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before unregistering so that callbacks racing with disposal are dropped
        // by Notify. An unregister failure is logged rather than thrown, and the enumerator is
        // disposed either way.
        _disposed = true;
        try
        {
            Marshal.ThrowExceptionForHR(_enumerator.UnregisterEndpointNotificationCallback(this));
        }
        catch (Exception ex) 
        {
            _logger.Error("Failed to unregister audio device notifications", ex);
        }
        finally
        {
            _enumerator.Dispose();
        }
    }
}
