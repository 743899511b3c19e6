/*
 * Pairs an offset in seconds with the audio source details that apply from that point.
 */
namespace MeetNotesRecorder.Core.Models;
public sealed record AudioSourceChange(double OffsetSeconds, AudioSourceInfo Source);
