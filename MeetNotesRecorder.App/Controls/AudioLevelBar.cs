/*
 * Draws a horizontal meter of 32 rounded segments, with the number of lit segments set by the
 * current level, and a thin marker at the peak position. SetLevel stores the new AudioLevel and
 * forces a redraw.
 */
using System.Windows;
using System.Windows.Media;
using MeetNotesRecorder.Core.Services;

namespace MeetNotesRecorder.App.Controls;

public sealed class AudioLevelBar : FrameworkElement
{
    private static readonly Brush Empty = new SolidColorBrush(Color.FromRgb(227, 225, 236));
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(46, 176, 98));
    private static readonly Brush Yellow = new SolidColorBrush(Color.FromRgb(244, 180, 0));
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(229, 83, 61));
    private static readonly Brush Marker = new SolidColorBrush(Color.FromRgb(26, 36, 68));
    private AudioLevel _value;
    public void SetLevel(AudioLevel value) { _value = value; InvalidateVisual(); }

    protected override void OnRender(DrawingContext dc)
    {
        // The 62 covers the 31 two-pixel gaps between 32 segments, so the last segment ends
        // exactly at ActualWidth. On a very narrow control the segment width is clamped to zero.
        var barWidth = Math.Max(0, (ActualWidth - 62) / 32);
        for (var i = 0; i < 32; i++)
        {
            // A Level of 0.8 lights Ceiling(25.6) = 26 segments: indices 0–23 are green and 24–25
            // are yellow. Only indices 29–31 ever turn red.
            var brush = i < Math.Ceiling(_value.Level * 32) ? i >= 29 ? Red : i >= 24 ? Yellow : Green : Empty;
            dc.DrawRoundedRectangle(brush, null, new Rect(i * (barWidth + 2), 0, barWidth, ActualHeight), 1.5, 1.5);
        }

        if (_value.Peak > 0)
        {
            // Clamping keeps the two-pixel marker inside the control's bounds.
            var x = Math.Clamp(_value.Peak * ActualWidth, 1, Math.Max(1, ActualWidth - 1));
            dc.DrawRectangle(Marker, null, new Rect(x - 1, 0, 2, ActualHeight));
        }
    }
}
