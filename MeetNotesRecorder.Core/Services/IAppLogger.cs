/*
 * Logging sink with three levels; only Error takes an optional exception.
 */
namespace MeetNotesRecorder.Core.Services;

public interface IAppLogger
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}
