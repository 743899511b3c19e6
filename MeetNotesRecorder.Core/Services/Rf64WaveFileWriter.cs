using System.Text;
using NAudio.Wave;

namespace MeetNotesRecorder.Core.Services;

/// <summary>
/// Writes one capture segment as a WAV file that stays valid past 4 GiB: a JUNK chunk after the
/// RIFF header keeps room for an RF64 ds64 chunk, which replaces it when the sizes no longer fit in
/// 32 bits. Sizes are written when the writer is closed, or by Repair after a crash.
/// </summary>
internal sealed class Rf64WaveFileWriter : IDisposable
{
    /// <summary>
    /// The JUNK or ds64 chunk sits right after "RIFF", its size and "WAVE"; its 28 bytes hold the
    /// RIFF size, data size and sample count (8 bytes each) and an empty table length.
    /// </summary>
    private const int Ds64Offset = 12;
    private const int Ds64Size = 28;
    private readonly FileStream _stream;
    private readonly long _dataStart;

    public WaveFormat Format { get; }
    public long DataBytes { get; private set; }

    public Rf64WaveFileWriter(string path, WaveFormat format)
    {
        Format = format;
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        using var writer = new BinaryWriter(_stream, Encoding.ASCII, leaveOpen: true);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(0u);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("JUNK"));
        writer.Write(Ds64Size);
        writer.Write(new byte[Ds64Size]);
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        // Serialize writes the chunk length first, then the format itself.
        format.Serialize(writer);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(0u);
        writer.Flush();
        _dataStart = _stream.Position;
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        _stream.Write(buffer, offset, count);
        DataBytes += count;
    }

    /// <summary>Zero bytes, which is silence for the float and 16-bit formats capture delivers.</summary>
    public void WriteSilence(long bytes)
    {
        var zeros = new byte[Math.Min(bytes, 64 * 1024)];
        for (var left = bytes; left > 0; left -= zeros.Length)
            Write(zeros, 0, (int)Math.Min(left, zeros.Length));
    }

    public void Dispose()
    {
        WriteSizes(_stream, _dataStart, DataBytes, Format.BlockAlign);
        _stream.Dispose();
    }

    /// <summary>
    /// Reads the format of a segment left open by a crash and sets its sizes from the file's length
    /// in whole frames; null when the header is unreadable.
    /// </summary>
    public static (WaveFormat Format, long DataBytes)? Repair(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        try
        {
            var riff = new string(reader.ReadChars(4));
            reader.ReadUInt32();
            if (riff is not ("RIFF" or "RF64") || new string(reader.ReadChars(4)) != "WAVE") return null;
            WaveFormat? format = null;
            while (stream.Position + 8 <= stream.Length)
            {
                var id = new string(reader.ReadChars(4));
                var size = reader.ReadUInt32();
                if (id == "data")
                {
                    if (format == null || format.BlockAlign <= 0) return null;
                    var dataStart = stream.Position;
                    var dataBytes = stream.Length - dataStart;
                    dataBytes -= dataBytes % format.BlockAlign;
                    stream.SetLength(dataStart + dataBytes);
                    WriteSizes(stream, dataStart, dataBytes, format.BlockAlign);
                    return (format, dataBytes);
                }
                if (id == "fmt ") format = WaveFormat.FromFormatChunk(reader, (int)size);
                // Chunks are padded to an even length.
                else stream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or ArgumentException) { }
        return null;
    }

    private static void WriteSizes(FileStream stream, long dataStart, long dataBytes, int blockAlign)
    {
        var riffSize = dataStart + dataBytes - 8;
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        stream.Position = Ds64Offset;
        var hasDs64Room = new string(new BinaryReader(stream, Encoding.ASCII, leaveOpen: true).ReadChars(4)) is "JUNK" or "ds64";
        var large = riffSize > uint.MaxValue && hasDs64Room;
        stream.Position = 0;
        writer.Write(Encoding.ASCII.GetBytes(large ? "RF64" : "RIFF"));
        writer.Write(large ? uint.MaxValue : (uint)Math.Min(riffSize, uint.MaxValue));
        if (hasDs64Room)
        {
            stream.Position = Ds64Offset;
            writer.Write(Encoding.ASCII.GetBytes(large ? "ds64" : "JUNK"));
            writer.Write(Ds64Size);
            writer.Write(large ? riffSize : 0L);
            writer.Write(large ? dataBytes : 0L);
            writer.Write(large ? dataBytes / blockAlign : 0L);
            writer.Write(0);
        }
        stream.Position = dataStart - 4;
        writer.Write(large ? uint.MaxValue : (uint)Math.Min(dataBytes, uint.MaxValue));
        writer.Flush();
        stream.Position = stream.Length;
    }
}
