/*
 * Tracks the user's chosen microphone and decides which device to record from. The choice falls
 * back to the Windows default when it is absent from the active list or failed recently. Select
 * records the request, ReportFailure starts a back-off, and Resolve applies both to the current
 * device list.
 */
using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

internal sealed class MicrophoneSelection
{
    private string? _id, _name, _failedId, _requestedId, _requestedName;
    private long _retryAt;

    public void Select(string? id, string? name)
    {
        // Repeating the same request keeps the learned id and any failure back-off; a different
        // request resets both.
        if (_requestedId == id && _requestedName == name) return;
        (_requestedId, _requestedName) = (id, name);
        (_id, _name, _failedId) = (id, name, null);
    }

    public void ReportFailure(string? id, long now)
    {
        _failedId = id;
        // The failed device is avoided until now + 10,000, in whatever time units the caller
        // passes to both methods.
        _retryAt = now + 10_000;
    }

    public AudioOutputDevice? Resolve(IReadOnlyList<AudioOutputDevice> active, AudioOutputDevice? defaultDevice, long now)
    {
        // Matches by id when one is known, otherwise by name; with duplicate names, the first
        // match wins.
        var selected = active.FirstOrDefault(d => !string.IsNullOrEmpty(_id) ? d.Id == _id : d.Name == _name);
        if (selected != null && (selected.Id != _failedId || now >= _retryAt))
        {
            // Stores the resolved id, so a selection made only by name is matched by id from then
            // on.
            _id = selected.Id;
            return selected;
        }
        // The default is returned with a note only when the user had picked something; with no
        // default device, the result is null.
        return defaultDevice == null ? null : defaultDevice with
        {
            Detail = string.IsNullOrEmpty(_id) && string.IsNullOrEmpty(_name)
                ? null
                : "Using Windows default microphone · selected microphone unavailable"
        };
    }
}
