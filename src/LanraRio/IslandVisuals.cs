/*
 * Draws two custom WPF elements straight into their OnRender drawing context. One is a ring with a
 * grey track and an accent arc covering the fraction Remaining. The other is a row of bars that
 * take the accent colour up to the fraction Progress. Both properties are plain CLR properties, so
 * setting one does not itself re-render the element.
 */
using System.IO.MemoryMappedFiles;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaPen = System.Windows.Media.Pen;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Grid = System.Windows.Controls.Grid;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace LanraRio;

internal sealed class TimerRing : FrameworkElement
{
    public double Remaining { get; set; } = 1;
    public MediaBrush Accent { get; set; } = MediaBrushes.DodgerBlue;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The radius is half the smaller side minus 3, which keeps the 3-pixel stroke inside the
        // bounds; it is floored at 0 for tiny elements.
        var r = Math.Max(0, Math.Min(ActualWidth, ActualHeight) / 2 - 3);
        dc.DrawEllipse(null, new MediaPen(new SolidColorBrush(MediaColor.FromRgb(38, 44, 53)), 3), center, r, r);
        var value = Math.Clamp(Remaining, 0, 1); if (value <= 0 || r == 0) return;
        // An arc whose end point equals its start draws nothing, so a nearly full value draws a
        // whole circle instead.
        if (value >= .999) { dc.DrawEllipse(null, new MediaPen(Accent, 3), center, r, r); return; }
        // The angle runs clockwise from 12 o'clock; for example, 0.25 gives π/2, so the arc ends
        // at (center.X + r, center.Y).
        var a = value * Math.PI * 2; var geometry = new StreamGeometry();
        // Past one half the large-arc flag is set, so the arc takes the long way round.
        using (var c = geometry.Open()) { c.BeginFigure(new Point(center.X, center.Y - r), false, false); c.ArcTo(new Point(center.X + r * Math.Sin(a), center.Y - r * Math.Cos(a)), new Size(r, r), 0, value > .5, SweepDirection.Clockwise, true, false); }
        dc.DrawGeometry(null, new MediaPen(Accent, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geometry);
    }
}

internal sealed class PlaybackWaveform : FrameworkElement
{
    public double Progress { get; set; }
    public MediaBrush Accent { get; set; } = MediaBrushes.White;
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // There is one 2-pixel bar per 5 pixels of width, with at least one bar; a width of 100
        // gives 20 bars.
        var bars = Math.Max(1, (int)(ActualWidth / 5));
        var baseBrush = new SolidColorBrush(MediaColor.FromRgb(67, 73, 81));
        for (var i = 0; i < bars; i++)
        {
            // Heights follow a fixed sin/cos pattern of the index, from 25% to 90% of the height,
            // so the shape is the same on every render.
            var h = ActualHeight * (.25 + .65 * Math.Abs(Math.Sin(i * 1.7) * Math.Cos(i * .43)));
            // Bar i is accented when i < bars × Progress; with 20 bars at 0.5, bars 0 to 9 are
            // accented.
            dc.DrawRoundedRectangle(i < bars * Math.Clamp(Progress, 0, 1) ? Accent : baseBrush, null, new Rect(i * 5, (ActualHeight - h) / 2, 2, h), 1, 1);
        }
    }
}
