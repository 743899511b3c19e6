/*
 * Draws a Geometry laid out on a 24×24 grid as a round-capped outline with no fill. The outline is
 * scaled to the element's actual size and stroked with an inherited foreground brush. Changing
 * Data, Foreground or StrokeThickness triggers a re-render.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MeetNotesRecorder.App.Controls;

/// <summary>Renders an outline glyph and follows its parent's text Foreground.</summary>
public sealed class Icon : FrameworkElement
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Icon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Reusing TextElement.Foreground with the Inherits flag lets the brush flow down from an
    /// enclosing control or text element. Black applies only when nothing above sets a foreground.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Icon),
            new FrameworkPropertyMetadata(Brushes.Black,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Icon),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public Geometry? Data { get => (Geometry?)GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    public Icon()
    {
        // The default 16×16 size means the render scales the 24-unit grid by 2/3.
        Width = 16; Height = 16;
        // ScaleTransform to a non-uniform size blurs under pixel snapping.
        SnapsToDevicePixels = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn without geometry, or before layout has given the element a positive
        // size.
        if (Data is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        var pen = new Pen(Foreground, StrokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        // The pen is scaled together with the geometry. A StrokeThickness of 2 at 16×16 therefore
        // renders about 1.33 pixels wide.
        dc.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        dc.DrawGeometry(null, pen, Data);
        dc.Pop();
    }
}
