using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

public class Uploader
{
    public Uploader(IAppLogger logger) { }
    public Task<string> UploadAsync(UploadJob job, Settings settings, UploadQueue queue, Action<UploadProgress> onProgress) => throw new NotImplementedException();
}
