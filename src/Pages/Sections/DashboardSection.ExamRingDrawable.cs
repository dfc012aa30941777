/*
 * Draws a circular progress ring by stroking a full track circle, then a progress arc whose length
 * is Percent out of 100, starting at 90 degrees.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class DashboardSection : ContentView
{
    private sealed class ExamRingDrawable : IDrawable
    {
        public double Percent { get; set; }

        public Color TrackColor { get; set; } = Colors.LightGray;

        public Color ProgressColor { get; set; } = Colors.Goldenrod;

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            float stroke = 7f;
            // The circle uses the smaller side, inset by 7 at each end and centred, so a 100x80
            // area gives a 66-unit circle.
            float side = Math.Min(dirtyRect.Width, dirtyRect.Height) - (stroke * 2);
            if (side <= 0)
                return;

            RectF circle = new(
                dirtyRect.X + ((dirtyRect.Width - side) / 2f),
                dirtyRect.Y + ((dirtyRect.Height - side) / 2f),
                side,
                side);

            canvas.StrokeSize = 12f;
            canvas.StrokeLineCap = LineCap.Round;
            canvas.StrokeColor = TrackColor;
            canvas.DrawEllipse(circle);

            // Percent runs 0 to 100, so 150 clamps to 1 and -5 to 0, which leaves only the track.
            double clamped = Math.Clamp(Percent / 100d, 0d, 1d);
            if (clamped <= 0)
                return;

            canvas.StrokeColor = ProgressColor;

            // Values of 99.9 percent or more draw a full circle instead of an arc.
            if (clamped >= 0.999)
            {
                canvas.DrawEllipse(circle);
                return;
            }

            float sweep = (float)(360d * clamped);
            // At 25 percent the sweep is 90, so the arc runs from 90 to 0 degrees.
            canvas.DrawArc(circle, 90f, 90f - sweep, clockwise: true, closed: false);
        }
    }
}
