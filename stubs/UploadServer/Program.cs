// Starts the stand-in upload server (see StandInUploadServer.cs) on 127.0.0.1 until Enter or Ctrl+C.
// Usage: dotnet run --project stubs/UploadServer -- <port> <bearer-token> [storage-folder]
using MeetNotesRecorder.Stubs;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: UploadServer <port> <bearer-token> [storage-folder]");
    return 2;
}
var folder = Path.GetFullPath(args.Length > 2 ? args[2] : "upload-server-data");
using var server = new StandInUploadServer(port, args[1], folder);
Console.WriteLine($"Stand-in upload server on {server.BaseUrl}, storing in {folder}. Press Enter to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
_ = Task.Run(() => { Console.ReadLine(); stop.TrySetResult(); });
await stop.Task;
return 0;
