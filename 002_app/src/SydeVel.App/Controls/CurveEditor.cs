/*
 * Draws an editable tone curve and turns mouse input into edits of the bound Points list.
 * Rendering paints a background, a quarter grid and a dashed diagonal, then samples a
 * MonotoneCurve built from Points and marks every point with a dot. A left click on a dot starts
 * dragging it, and a left click elsewhere inserts a point and drags that one. Button-up or lost
 * capture ends the drag with CurveCommitted, and a right click removes a point while more than two
 * remain. Every edit assigns a new list to Points, because setting the same instance again would
 * not register as a property change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SydeVel.Core.Processing;
using SydeVel.Core.Settings;

namespace SydeVel.App.Controls;

/// <summary>Tone curve editor: monotone spline through user points, draggable control
/// points, add/remove.</summary>
public sealed class CurveEditor : FrameworkElement
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(List<CurvePoint>), typeof(CurveEditor),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CurveBrushProperty = DependencyProperty.Register(
        nameof(CurveBrush), typeof(Brush), typeof(CurveEditor),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly RoutedEvent CurveChangedEvent = EventManager.RegisterRoutedEvent(
        "CurveChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CurveEditor));

    /// <summary>Fires when a drag finishes (mouse up) or a point is removed.</summary>
    public static readonly RoutedEvent CurveCommittedEvent = EventManager.RegisterRoutedEvent(
        "CurveCommitted", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CurveEditor));

    public List<CurvePoint>? Points { get { return (List<CurvePoint>?)GetValue(PointsProperty); } set { SetValue(PointsProperty, value); } }

    public Brush CurveBrush { get { return (Brush)GetValue(CurveBrushProperty); } set { SetValue(CurveBrushProperty, value); } }

    public uint[]? Histogram { get; set; }

    private int _dragIndex = -1;

    public CurveEditor()
    {
        Focusable = true;
        Cursor = Cursors.Cross;
    }

    private Point ToScreen(CurvePoint p)
    {
        // Maps unit coordinates to pixels with Y flipped so 1 is at the top; using size minus one
        // puts X = 1 on the last pixel, e.g. width 201 and X = 0.5 gives 100.
        return new Point(p.X * (ActualWidth - 1), (1 - p.Y) * (ActualHeight - 1));
    }

    private CurvePoint FromScreen(Point s)
    {
        // Inverse of ToScreen, clamped so a click or drag outside the control still yields
        // coordinates in [0, 1].
        return new CurvePoint(
            Math.Clamp(s.X / (ActualWidth - 1), 0, 1),
            Math.Clamp(1 - s.Y / (ActualHeight - 1), 0, 1));
    }

    private static readonly Brush Bg = Frozen(new SolidColorBrush(Color.FromRgb(30, 30, 34)));
    private static readonly Pen Grid = new Pen(Frozen(new SolidColorBrush(Color.FromArgb(45, 255, 255, 255))), 1);
    private static readonly Pen Diag = new Pen(Frozen(new SolidColorBrush(Color.FromArgb(60, 255, 255, 255))), 1) { DashStyle = DashStyles.Dash };

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Bg, null, new Rect(0, 0, w, h));

        // Three lines each way split the area into quarters.
        for (int i = 1; i < 4; i++)
        {
            dc.DrawLine(Grid, new Point(w * i / 4, 0), new Point(w * i / 4, h));
            dc.DrawLine(Grid, new Point(0, h * i / 4), new Point(w, h * i / 4));
        }
        dc.DrawLine(Diag, new Point(0, h), new Point(w, 0));

        var pts = Points;
        // With fewer than two points neither the curve nor the dots are drawn.
        if (pts == null || pts.Count < 2) { return; }

        var curve = new MonotoneCurve(pts);
        // Sampling x = i / 128 for i from 0 to 128 gives 129 vertices across the width.
        const int N = 128;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(0, (1 - curve.Evaluate(0)) * (h - 1)), false, false);
            for (int i = 1; i <= N; i++)
            {
                double x = (double)i / N;
                // Clamping keeps any overshoot of the curve inside the plot area.
                ctx.LineTo(new Point(x * (w - 1), (1 - Math.Clamp(curve.Evaluate(x), 0, 1)) * (h - 1)), true, true);
            }
        }
        geo.Freeze();
        dc.DrawGeometry(null, new Pen(CurveBrush, 1.6), geo);

        foreach (var p in pts)
        {
            var s = ToScreen(p);
            dc.DrawEllipse(CurveBrush, new Pen(Brushes.Black, 1), s, 4.5, 4.5);
        }
    }

    private int HitTest(Point s)
    {
        var pts = Points;
        if (pts == null) { return -1; }
        for (int i = 0; i < pts.Count; i++)
        {
            // A point within 8 pixels counts as hit, and the first match in list order wins when
            // dots overlap.
            if ((ToScreen(pts[i]) - s).Length < 8) { return i; }
        }
        return -1;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var pts = Points;
        if (pts == null) { return; }
        var pos = e.GetPosition(this);
        int hit = HitTest(pos);
        // Empty space: the new point is appended, the copy is sorted by X, and its index after
        // sorting becomes the drag target.
        if (hit < 0)
        {
            var np = FromScreen(pos);
            var list = new List<CurvePoint>(pts) { np };
            list.Sort((a, b) => a.X.CompareTo(b.X));
            Points = list;
            hit = list.IndexOf(np);
            RaiseEvent(new RoutedEventArgs(CurveChangedEvent));
        }
        _dragIndex = hit;
        // Capture keeps move and button-up events arriving while the pointer is outside the
        // control.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragIndex < 0 || Points == null) { return; }
        var pts = new List<CurvePoint>(Points);
        var np = FromScreen(e.GetPosition(this));
        // The 0.01 gap keeps points strictly ordered by X, e.g. neighbours at 0.2 and 0.5 confine
        // the dragged X to [0.21, 0.49]. Y is unconstrained.
        double eps = 0.01;
        double minX = _dragIndex > 0 ? pts[_dragIndex - 1].X + eps : 0;
        double maxX = _dragIndex < pts.Count - 1 ? pts[_dragIndex + 1].X - eps : 1;
        // The first point may not go past 0.99 even when it has no right neighbour.
        if (_dragIndex == 0) { maxX = Math.Min(maxX, 0.99); }
        // Neighbours closer than 2·eps leave no room to move: the point keeps its X.
        pts[_dragIndex] = new CurvePoint(minX <= maxX ? Math.Clamp(np.X, minX, maxX) : pts[_dragIndex].X, np.Y);
        Points = pts;
        RaiseEvent(new RoutedEventArgs(CurveChangedEvent));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragIndex < 0) { return; }
        // The index is cleared before releasing capture, so the LostMouseCapture that follows
        // returns early and CurveCommitted is raised only once.
        _dragIndex = -1;
        ReleaseMouseCapture();
        RaiseEvent(new RoutedEventArgs(CurveCommittedEvent));
    }

    /// <summary>Capture lost mid-drag (e.g. another window activated): the drag ends here, as no button-up will come.</summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_dragIndex < 0) { return; }
        _dragIndex = -1;
        RaiseEvent(new RoutedEventArgs(CurveCommittedEvent));
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        var pts = Points;
        // At least two points always remain, and a right click that hits nothing is left
        // unhandled.
        if (pts == null || pts.Count <= 2) { return; }
        int hit = HitTest(e.GetPosition(this));
        if (hit < 0) { return; }
        var list = new List<CurvePoint>(pts);
        list.RemoveAt(hit);
        Points = list;
        RaiseEvent(new RoutedEventArgs(CurveChangedEvent));
        // Removal is a finished edit, so both the live and the committed events fire.
        RaiseEvent(new RoutedEventArgs(CurveCommittedEvent));
        e.Handled = true;
    }
}
