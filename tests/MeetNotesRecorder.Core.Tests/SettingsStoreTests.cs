/*
 * Checks that SettingsStore writes its values to settings.json under Root, so a new store on the
 * same folder loads them back. A file that is not valid JSON instead gives default values and a
 * warning beginning "Using default settings".
 */
using MeetNotesRecorder.Core.Services;

namespace MeetNotesRecorder.Core.Tests;

public class SettingsStoreTests : TempFolderTest
{
    [Fact]
    public void Saved_values_are_loaded_by_a_new_store()
    {
        // Load is called before changing Current, so the values start from whatever the store
        // loads.
        var store = new SettingsStore(new ListLogger(), Root);
        store.Load();
        store.Current.BearerToken = "key-123";
        store.Current.MicDeviceId = "{mic-2}";
        store.Current.CaptureSystemAudio = false;
        store.Current.HotkeyVirtualKey = 0x54;
        store.Save();

        // A separate instance reads only what Save wrote to disk, not anything held in memory.
        var reloaded = new SettingsStore(new ListLogger(), Root);
        reloaded.Load();

        Assert.Equal("key-123", reloaded.Current.BearerToken);
        Assert.Equal("{mic-2}", reloaded.Current.MicDeviceId);
        Assert.False(reloaded.Current.CaptureSystemAudio);
        Assert.Equal(0x54, reloaded.Current.HotkeyVirtualKey);
    }

    [Fact]
    public void An_unreadable_file_gives_defaults_and_is_logged()
    {
        // Not valid JSON, so loading must fail to parse and fall back to defaults.
        File.WriteAllText(Path.Combine(Root, "settings.json"), "{ not json");
        var logger = new ListLogger();
        var store = new SettingsStore(logger, Root);

        store.Load();

        // Defaults include system audio capture on and an empty token.
        Assert.True(store.Current.CaptureSystemAudio);
        Assert.Equal("", store.Current.BearerToken);
        Assert.Contains(logger.Lines, x => x.StartsWith("WARN Using default settings"));
    }
}
