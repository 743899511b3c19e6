using NAudio.Wave;

namespace MeetNotesRecorder.Core.Services;

internal sealed class Rf64WaveFileWriter
{
    public static (WaveFormat Format, long DataBytes)? Repair(string path) => throw new NotImplementedException();
}
