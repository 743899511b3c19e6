using MeetNotesRecorder.Core.Models;
using MeetNotesRecorder.Core.Services;
using NAudio.Wave;

namespace MeetNotesRecorder.Core.Tests;

public class AudioLevelMeterTests
{
    private static readonly AudioSourceInfo Mic = new("Headset", AudioSourceStatus.Capturing, AudioCaptureKind.WasapiMicrophone, "mic-1");

    private static byte[] FloatTone(float amplitude) =>
        Enumerable.Range(0, 480).SelectMany(i => BitConverter.GetBytes(amplitude * (float)Math.Sin(i / 10.0))).ToArray();

    [Fact]
    public void Signal_silence_and_reset()
    {
        var meter = new AudioLevelMeter();
        // WASAPI's mix format: 32-bit float inside WaveFormatExtensible.
        var extensible = new WaveFormatExtensible(48000, 32, 1);
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

        meter.Add(Mic, FloatTone(1f), 1920, extensible, 10.0);
        var loud = meter.Read(Mic, 10.04);
        Assert.True(loud.HasSamples);
        Assert.InRange(loud.Level, 0.99, 1);
        Assert.Equal(loud.Level, loud.Peak);

        // -40 dBFS on a -60 dB scale: a third of the bar; the louder peak is held.
        meter.Add(Mic, FloatTone(0.01f), 1920, format, 10.1);
        var quiet = meter.Read(Mic, 10.12);
        Assert.InRange(quiet.Level, 0.32, 0.34);
        Assert.Equal(loud.Peak, quiet.Peak);

        var pcm = new WaveFormat(48000, 16, 1);
        meter.Add(Mic, new byte[960], 960, pcm, 10.2);
        var silence = meter.Read(Mic, 10.22);
        Assert.True(silence.HasSamples);
        Assert.Equal(0, silence.Level);

        // No buffers for a while: no samples, and the peak falls back after its hold.
        var idle = meter.Read(Mic, 13);
        Assert.False(idle.HasSamples);
        Assert.Equal(0, idle.Peak);

        meter.Add(Mic, BitConverter.GetBytes((short)16384), 2, pcm, 14);
        Assert.InRange(meter.Read(Mic, 14).Level, 0.89, 0.91);
        // Another device's info reads as nothing.
        Assert.Equal(default, meter.Read(Mic with { DeviceId = "mic-2" }, 14));
        meter.Add(Mic, FloatTone(1f), 1920, format, 14.1);
        meter.Reset(null);
        Assert.Equal(default, meter.Read(Mic, 14.1));
    }
}
