/*
 * Shows the current photo's rendered preview and turns mouse input into view changes and edits.
 * RequestRender works out which part of the frame is visible at the current zoom and sends a
 * request with a snapshot of the settings to the view model's preview service. OnFrame later
 * copies the returned BGRA pixels into a reused bitmap on the dispatcher, dropping frames for
 * another photo or with an older id. OnRender draws that bitmap at the screen rectangle of the
 * view it was made for, or an embedded preview until the first frame arrives, then adds the crop
 * mask, the straighten line and the retouch spots. The mouse handlers share the _drag state: a
 * button-down picks the drag kind and captures the mouse, moves update the view centre, the crop
 * or a spot, and the button-up commits through view model calls.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydeVel.App.Localization;
using SydeVel.App.Services;
using SydeVel.Core.Lens;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;
using SydeVel.App.ViewModels;

namespace SydeVel.App.Controls;

/// <summary>
/// Own preview: RAW cut-out → lens correction → exposure/colour → tone → effects → display curve (256 LUT) → downscale
/// → histogram. The view is a rectangle in normalised RAW coordinates. Changes are recomputed through asynchronous
/// (coalesced) requests, and the control redraws when a finished frame arrives (the UI never waits).
/// The area outside the crop is masked semi-transparently.
/// </summary>
public sealed class PreviewControl : FrameworkElement
{
    /// <summary>
    /// Set by Attach. While it is null, OnRender draws only the background and the empty message,
    /// and mouse handlers return early.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// Manual view centre in frame units. It is used only while _fit is false, and View clamps it
    /// before use.
    /// </summary>
    private double _cx, _cy;
    /// <summary>
    /// Reused bitmap for the latest frame. It is recreated only when a frame arrives with a
    /// different pixel size.
    /// </summary>
    private WriteableBitmap? _bmp;
    /// <summary>
    /// View rectangle, photo path and before/after flag of the frame now held in _bmp. OnRender
    /// places the bitmap from this view rather than the current one, so an older frame stays
    /// aligned with the image while a newer one is pending.
    /// </summary>
    private PreviewView? _frameView;
    private string? _framePath;
    private bool _frameBefore;
    /// <summary>
    /// Id of the newest frame shown so far. OnFrame drops any frame with a lower id.
    /// </summary>
    private long _frameId;
    /// <summary>
    /// Path and image of the interim preview drawn before the first rendered frame of a photo
    /// arrives.
    /// </summary>
    private string? _instantPath;
    private BitmapSource? _instant;
    /// <summary>
    /// True while the view follows fit-to-window. View then ignores _zoom and the centre fields.
    /// </summary>
    private bool _fit = true;
    /// <summary>
    /// Kinds of drag: panning, moving the crop, pulling one of the eight crop handles, drawing a
    /// straighten line, moving a spot's target or source, or placing a new spot.
    /// </summary>
    private enum Drag { None, Pan, CropMove, CropL, CropR, CropT, CropB, CropTL, CropTR, CropBL, CropBR, Straighten, SpotTarget, SpotSource, SpotNew }
    private Drag _drag = Drag.None;
    /// <summary>
    /// Button that started the current drag, so the left-up and middle-up handlers each end only
    /// their own drag.
    /// </summary>
    private System.Windows.Input.MouseButton _dragButton;
    /// <summary>
    /// Cached mapping between sensor and frame coordinates, with the key it was built for and the
    /// raw size used to scale normalised spot positions.
    /// </summary>
    private GeometryModel? _geo;
    private string? _geoKey;
    private int _rawW, _rawH;
    /// <summary>
    /// Spot being dragged, with its target and source at the start of the drag and the sensor point
    /// under the mouse at that moment. Moves are applied as offsets from these start values, not
    /// step by step.
    /// </summary>
    private int _spotIndex = -1;
    private (double x, double y, double sx, double sy) _spotOrig;
    private (double x, double y) _spotStartS;
    /// <summary>
    /// Becomes true once a spot drag passes the 3 px threshold; only then is the edit reported on
    /// release.
    /// </summary>
    private bool _spotMoved;
    /// <summary>
    /// Last mouse position and whether the pointer is over the control, used to draw the spot brush
    /// circle.
    /// </summary>
    private System.Windows.Point _mouse;
    private bool _mouseIn;
    /// <summary>
    /// Screen point where the drag started, with the view centre and crop at that moment. Pan and
    /// crop moves are computed from these start values.
    /// </summary>
    private System.Windows.Point _dragStart;
    private double _dragCx, _dragCy;
    private CropRect _dragCrop;
    /// <summary>
    /// Manual zoom in physical pixels per frame unit; ZoomTo keeps it within 0.02 to 16.
    /// </summary>
    private double _zoom = 1.0;
    /// <summary>
    /// Current end of the straighten line in screen (DIP) coordinates.
    /// </summary>
    private System.Windows.Point _lineEnd;

    private static readonly Brush Background = new SolidColorBrush(Color.FromRgb(27, 27, 29));
    private static readonly Brush Shade = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
    private static readonly Pen CropPen = new(Brushes.White, 1.2);
    private static readonly Pen GridPen = new(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), 0.8);
    private static readonly Pen LinePen = new(new SolidColorBrush(Color.FromRgb(255, 200, 40)), 1.5) { DashStyle = DashStyles.Dash };
    private static readonly Pen SpotPen = new(Brushes.White, 1.5);
    private static readonly Pen SpotShadow = new(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), 3.2);
    private static readonly Pen AutoSpotPen = new(new SolidColorBrush(Color.FromRgb(90, 215, 255)), 1.5);
    private static readonly Pen LensSpotPen = new(new SolidColorBrush(Color.FromRgb(255, 150, 90)), 1.5) { DashStyle = new DashStyle([4, 2], 0) };
    private static readonly Pen SelectedSpotPen = new(new SolidColorBrush(Color.FromRgb(255, 200, 40)), 2.0);
    private static readonly Pen SourcePen = new(Brushes.White, 1.3) { DashStyle = DashStyles.Dash };
    private static readonly Pen BrushPen = new(new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)), 1.0);

    /// <summary>
    /// Makes the control focusable by default, so a click can give it keyboard focus. Freezing
    /// makes the shared brushes and pens read-only, which lets every instance share them.
    /// </summary>
    static PreviewControl()
    {
        FocusableProperty.OverrideMetadata(typeof(PreviewControl), new FrameworkPropertyMetadata(true));
        Background.Freeze();
        Shade.Freeze();
        CropPen.Freeze();
        GridPen.Freeze();
        LinePen.Freeze();
        SpotPen.Freeze();
        SpotShadow.Freeze();
        AutoSpotPen.Freeze();
        LensSpotPen.Freeze();
        SelectedSpotPen.Freeze();
        SourcePen.Freeze();
        BrushPen.Freeze();
    }

    public PreviewControl()
    {
        // Clipping keeps a zoomed image and the overlays inside the control. A size change alters
        // the visible region, so a new render is requested.
        ClipToBounds = true;
        SizeChanged += (_, _) => RequestRender();
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);
    }

    public void Attach(MainViewModel vm)
    {
        _vm = vm;
        vm.RenderRequested += RequestRender;
        // The zoom command is either "fit" or a number parsed with the invariant culture, such as
        // "1" for 100% or "0.5" for 50%. Text that is neither is ignored.
        vm.ZoomRequested += cmd =>
        {
            if (cmd == "fit") ZoomFit();
            else if (double.TryParse(cmd, System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out var z)) ZoomTo(z, null);
        };
        // FrameReady may be raised off the UI thread, so OnFrame is queued on the dispatcher at
        // Render priority before it touches the bitmap.
        vm.Preview.FrameReady += f => Dispatcher.BeginInvoke(() => OnFrame(f), System.Windows.Threading.DispatcherPriority.Render);
        // A photo change resets the view, a tool switch changes the cursor, and a change to the
        // selected spot or brush size only needs a redraw.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Current)) OnPhotoChanged();
            if (e.PropertyName is nameof(MainViewModel.WbPicker) or nameof(MainViewModel.StraightenTool) or nameof(MainViewModel.CropMode) or nameof(MainViewModel.SpotTool)) UpdateCursor();
            if (e.PropertyName is nameof(MainViewModel.SelectedSpotIndex) or nameof(MainViewModel.SpotSize)) InvalidateVisual();
        };
    }

    /// <summary>
    /// Device scale factor. ViewW and ViewH give the control's size in physical pixels; for
    /// example, 800 DIPs at scale 1.5 gives 1200.
    /// </summary>
    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;
    private double ViewW => ActualWidth * Dpi;
    private double ViewH => ActualHeight * Dpi;

    // ---------- Coordinates (while cropping, the rotation-only frame = axis-aligned black border) ----------

    /// <summary>Frame size in the current tab.</summary>
    private (double w, double h)? Frame =>
        _vm?.FrameSize() is (var w, var h) ? (w, h) : null;

    /// <summary>Current view rectangle (normalised coordinates).</summary>
    private (double x, double y, double w, double h)? Region
    {
        get
        {
            // Returns null when there is no photo or its frame size is not known yet. Callers
            // treat that as nothing to draw or map.
            if (_vm?.Current == null || Frame is not (var fw, var fh)) return null;
            // In crop mode the whole frame is the region, so the area outside the crop can be
            // shown and masked. Otherwise the region is the crop scaled to frame units, with at
            // least 1 unit per side. For example, crop X 0.1 and Width 0.5 on a 6000-wide frame
            // give x 600 and width 3000.
            if (_vm.CropMode) return (0, 0, fw, fh);
            var c = _vm.Settings.Geometry.Crop;
            return (c.X * fw, c.Y * fh, Math.Max(c.Width * fw, 1), Math.Max(c.Height * fh, 1));
        }
    }

    /// <summary>Effective zoom (physical px per normalised unit) and centre.</summary>
    private (double z, double cx, double cy) View()
    {
        // With no region, this returns zoom 1 centred on the origin.
        if (Region is not (var rx, var ry, var rw, var rh)) return (1, 0, 0);
        double vw = ViewW, vh = ViewH;
        // Fit scales the region by the smaller of the two ratios, with an 8% margin in crop mode
        // and 1.5% otherwise. For example, a 6000×4000 region in a 1200×900 view gives min(0.2,
        // 0.225) × 0.985 ≈ 0.197.
        if (_fit || vw <= 0 || vh <= 0)
            return (Math.Min(vw / rw, vh / rh) * (_vm!.CropMode ? 0.92 : 0.985), rx + rw / 2, ry + rh / 2);
        double z = _zoom, cx = _cx, cy = _cy;
        // hw and hh are half the view size in frame units. An axis that fits in the view is
        // centred; otherwise the centre is clamped so the view edge never passes the region edge.
        // At z 1 in a 1200-wide view over 0..6000, cx stays within 600..5400.
        double hw = vw / (2 * z), hh = vh / (2 * z);
        cx = rw * z <= vw ? rx + rw / 2 : Math.Clamp(cx, rx + hw, rx + rw - hw);
        cy = rh * z <= vh ? ry + rh / 2 : Math.Clamp(cy, ry + hh, ry + rh - hh);
        return (z, cx, cy);
    }

    /// <summary>
    /// Frame point to DIPs: the offset from the view centre is scaled by z into physical pixels,
    /// shifted to the middle of the control, then divided by the scale factor. ScreenToT below is
    /// the exact inverse.
    /// </summary>
    private System.Windows.Point TToScreen(double tx, double ty)
    {
        var v = View();
        double dpi = Dpi;
        return new(((tx - v.cx) * v.z + ViewW / 2) / dpi, ((ty - v.cy) * v.z + ViewH / 2) / dpi);
    }

    private (double x, double y) ScreenToT(System.Windows.Point p)
    {
        var v = View();
        double dpi = Dpi;
        return ((p.X * dpi - ViewW / 2) / v.z + v.cx, (p.Y * dpi - ViewH / 2) / v.z + v.cy);
    }

    // ---------- Render requests (coalesced, asynchronous) ----------

    public void RequestRender()
    {
        var item = _vm?.Current;
        // With no photo or an almost zero-sized control, there is nothing to request, so the
        // control only redraws (the empty message or the background).
        if (item == null || ActualWidth < 4 || ActualHeight < 4) { InvalidateVisual(); return; }
        // Without a frame size there is no region. EnsureFrameSizeAsync reads the raw size and
        // calls RequestRender again once it is known.
        if (Region is not (var rx, var ry, var rw, var rh)) { EnsureFrameSizeAsync(item); InvalidateVisual(); return; }
        var (z, cx, cy) = View();

        double vw = ViewW, vh = ViewH;
        // The visible part is the intersection of the region and the view rectangle. At z 1 with
        // centre 3000 in a 1200-wide view, x0 is 2400 and x1 is 3600. A request is sent only if at
        // least one unit is visible on each side.
        double x0 = Math.Max(rx, cx - vw / (2 * z));
        double y0 = Math.Max(ry, cy - vh / (2 * z));
        double x1 = Math.Min(rx + rw, cx + vw / (2 * z));
        double y1 = Math.Min(ry + rh, cy + vh / (2 * z));
        if (x1 - x0 < 1 || y1 - y0 < 1) return;

        // Output size is the visible size times zoom, so one output pixel matches one physical
        // screen pixel. Each side is capped at 8192.
        int ow = Math.Max(1, (int)Math.Round((x1 - x0) * z));
        int oh = Math.Max(1, (int)Math.Round((y1 - y0) * z));
        const int maxOut = 8192;
        if (ow > maxOut || oh > maxOut) { ow = Math.Min(ow, maxOut); oh = Math.Min(oh, maxOut); }

        // The clone gives the renderer a snapshot that later edits in the view model do not
        // change.
        var settings = _vm!.Settings.Clone();
        // Before&After: show the image with only the geometry and lens settings kept and every other edit removed
        if (_vm.BeforeAfter) settings = new EditSettings { Geometry = settings.Geometry.Clone(), Lens = settings.Lens.Clone() };

        var view = new PreviewView
        {
            X = x0, Y = y0, Width = x1 - x0, Height = y1 - y0,
            OutputWidth = ow, OutputHeight = oh,
            ClipWarning = _vm.ShowClipping, Histogram = true,
            FullFrame = _vm.CropMode, VisualizeSpots = _vm.VisualizeSpots,
        };
        // Each request gets the next id, which OnFrame uses to discard late frames. Tag carries
        // the before/after flag back so the finished frame can be labelled.
        _vm.Preview.Request(new PreviewRequest
        {
            Path = item.Path, Settings = settings, View = view,
            Id = _vm.Preview.NextId(), Tag = _vm.BeforeAfter,
        });
        UpdateZoomText();
        InvalidateVisual();
    }

    /// <summary>For an image whose size is not known yet, take the frame size first.</summary>
    private async Task EnsureFrameSizeAsync(PhotoItem item)
    {
        // Failures only set the status text. The sensor size is written only if it is still
        // unknown, and a new render is requested only if the photo is still the current one.
        try
        {
            var raw = await _vm!.Preview.GetRawAsync(item.Path).ConfigureAwait(true);
            if (item.SensorWidth == 0) { item.SensorWidth = raw.Width; item.SensorHeight = raw.Height; item.SensorFlip = raw.Flip; }
            if (ReferenceEquals(item, _vm.Current)) RequestRender();
        }
        catch (Exception ex) { _vm!.StatusText = Loc.F("Status.RenderFailed", item.FileName, ex.Message); }
    }

    /// <summary>Writes a finished frame into the bitmap and redraws.</summary>
    private void OnFrame(PreviewFrame f)
    {
        // Frames for a photo that is no longer current are ignored. Ids come from NextId, so a
        // lower id means an older request.
        if (_vm?.Current == null || f.Request.Path != _vm.Current.Path) return;
        if (f.Request.Id < _frameId) return;  // drop old frames that arrive late
        _frameId = f.Request.Id;
        var im = f.Image;
        // The bitmap uses 96 dpi and BGRA with a stride of width × 4. Its size matches the frame,
        // so the whole buffer is written in one call.
        if (_bmp == null || _bmp.PixelWidth != im.Width || _bmp.PixelHeight != im.Height)
            _bmp = new WriteableBitmap(im.Width, im.Height, 96, 96, PixelFormats.Bgra32, null);
        _bmp.WritePixels(new Int32Rect(0, 0, im.Width, im.Height), im.Bgra, im.Width * 4, 0);
        _frameView = f.Request.View;
        _framePath = f.Request.Path;
        _frameBefore = f.Request.Tag is true;
        // A frame without a histogram keeps the previous one shown.
        if (im.Histogram != null) _vm.Histogram = im.Histogram;
        // Produces text such as "42 ms · 1200×800", with the localized "before" label added for
        // before/after frames.
        _vm.RenderInfo = $"{im.Milliseconds:0} ms · {im.Width}×{im.Height}" + (_frameBefore ? " · " + Loc.T("View.Before") : "");
        // A frame can arrive before the sensor size was recorded on the item, so the size is
        // fetched then.
        if (_vm.Current.SensorWidth == 0) EnsureFrameSizeAsync(_vm.Current);
        InvalidateVisual();
    }

    private void OnPhotoChanged()
    {
        // Clearing the frame state keeps the previous photo's bitmap from being drawn over the new
        // one, and the view goes back to fit.
        _frameView = null;
        _framePath = null;
        _instant = null;
        _instantPath = null;
        _fit = true;
        var item = _vm?.Current;
        if (item != null)
        {
            // show the large preview (or else the thumbnail) at once as a stand-in
            _instant = item.LargePreview ?? item.Thumbnail;
            _instantPath = item.Path;
            if (item.LargePreview == null)
            {
                // extract the embedded preview and decode it at 2560 px
                string path = item.Path;
                // The preview is extracted and decoded off the UI thread; the continuation runs on
                // the UI context. The result is cached on the item but shown only if the same
                // photo is still open. If extraction yields nothing, nothing changes.
                Task.Run(() => RawDecoder.ExtractPreview(path) is { } p ? ImageUtil.DecodePreview(p, 2560) : null)
                    .ContinueWith(t =>
                    {
                        if (t.Result is not { } preview) return;
                        item.LargePreview = preview;
                        if (_instantPath == path) { _instant = preview; InvalidateVisual(); }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
        RequestRender();   // the view model asked before this control went back to fit
        UpdateZoomText();
        InvalidateVisual();
    }

    // ---------- Drawing ----------

    protected override void OnRender(DrawingContext dc)
    {
        // The background covers the whole control, so areas outside the image stay dark at any
        // zoom.
        dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (_vm?.Current == null)
        {
            // With no photo, a centred localized message is drawn instead of an image.
            var ft = new FormattedText(Loc.T("Preview.Empty"), System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 15, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new System.Windows.Point((ActualWidth - ft.Width) / 2, (ActualHeight - ft.Height) / 2));
            return;
        }

        // main image
        if (_bmp != null && _frameView != null && _framePath == _vm.Current.Path && Region != null)
        {
            // The bitmap is placed at the screen rectangle of the view it was rendered for. During
            // a pan or zoom the old frame is shifted or scaled until the new one arrives.
            var v = _frameView;
            var a = TToScreen(v.X, v.Y);
            var b = TToScreen(v.X + v.Width, v.Y + v.Height);
            var r = new Rect(a, b);
            // at 1:1 (pixel count matches the screen's physical px) snap the corners to pixel boundaries and draw pixel-exact with nearest
            bool exact = Math.Abs(r.Width * Dpi - _bmp.PixelWidth) < 0.5 && Math.Abs(r.Height * Dpi - _bmp.PixelHeight) < 0.5;
            if (exact)
            {
                double dpi = Dpi;
                // Rounding the origin to whole physical pixels keeps a 1:1 image sharp. For
                // example, x 100.3 DIPs at scale 1.5 gives 150.45, which rounds to 150 and maps
                // back to 100.
                r = new Rect(Math.Round(r.X * dpi) / dpi, Math.Round(r.Y * dpi) / dpi,
                    _bmp.PixelWidth / dpi, _bmp.PixelHeight / dpi);
            }
            // The scaling mode is set on the control itself, so it applies to this image draw:
            // nearest at 1:1, linear otherwise.
            RenderOptions.SetBitmapScalingMode(this, exact ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Linear);
            dc.DrawImage(_bmp, r);
        }
        else if (_instant != null && _instantPath == _vm!.Current.Path)
        {
            // large preview as a stand-in
            double iw = _instant.PixelWidth, ih = _instant.PixelHeight;
            // The interim image is fitted to the control in DIPs with the same 1.5% margin. It is
            // not aligned to frame coordinates.
            double s = Math.Min(ActualWidth / iw, ActualHeight / ih) * 0.985;
            var r = new Rect((ActualWidth - iw * s) / 2, (ActualHeight - ih * s) / 2, iw * s, ih * s);
            dc.DrawImage(_instant, r);
        }

        // crop frame + mask
        if (_vm.CropMode && Frame is (var fw, var fh)) DrawCropOverlay(dc, fw, fh);

        // The straighten line is drawn directly in screen coordinates while the drag lasts.
        if (_drag == Drag.Straighten) dc.DrawLine(LinePen, _dragStart, _lineEnd);
        if (_vm.SpotTool) DrawSpots(dc);
    }

    // ---------- Spot removal ----------

    /// <summary>Geometry for spot editing (sensor coordinates ⇔ image coordinates). Returns the cached one while the settings are the same.</summary>
    private GeometryModel? SpotGeometry()
    {
        // Returns null until the raw is decoded. The key joins the path with the JSON of the
        // geometry and lens settings, so any change in either rebuilds the model.
        var item = _vm?.Current;
        if (item == null || !_vm!.Preview.IsDecoded(item.Path)) return null;
        var s = _vm.Settings;
        string key = item.Path + "|" + System.Text.Json.JsonSerializer.Serialize(s.Geometry) + "|" + System.Text.Json.JsonSerializer.Serialize(s.Lens);
        if (key == _geoKey && _geo != null) return _geo;
        // On failure the model is cleared but the key is left as it was, so the next call tries
        // again.
        try
        {
            var raw = _vm.Preview.GetRawAsync(item.Path).Result;
            _geo = GeometryModel.Create(raw, s, LensDatabase.Default, true, true, true);
            _rawW = raw.Width;
            _rawH = raw.Height;
            _geoKey = key;
        }
        catch { _geo = null; }
        return _geo;
    }

    private System.Windows.Point SensorToScreen(GeometryModel g, double x, double y)
    {
        // Spots are stored as fractions of the raw size. They are scaled to sensor pixels, mapped
        // from sensor to frame space, then converted to screen. ScreenToSensor runs the same chain
        // in reverse.
        var (tx, ty) = g.MapSToT(x * _rawW, y * _rawH);
        return TToScreen(tx, ty);
    }

    private (double x, double y) ScreenToSensor(GeometryModel g, System.Windows.Point p)
    {
        var (tx, ty) = ScreenToT(p);
        var (sx, sy) = g.MapTToS(tx, ty);
        return (sx / _rawW, sy / _rawH);
    }

    private (System.Windows.Point target, System.Windows.Point source, double r) SpotScreen(GeometryModel g, RetouchSpot sp)
    {
        // The screen radius is the distance from the centre to the point one radius to the right
        // on the sensor, so it follows zoom and geometry. It is at least 3 DIPs, so small spots
        // stay visible and clickable.
        var t = SensorToScreen(g, sp.X, sp.Y);
        var e = SensorToScreen(g, sp.X + sp.Radius, sp.Y);
        var src = SensorToScreen(g, sp.SourceX, sp.SourceY);
        return (t, src, Math.Max((e - t).Length, 3));
    }

    private double BrushRadiusScreen(GeometryModel g, System.Windows.Point at)
    {
        var (sx, sy) = ScreenToSensor(g, at);
        // SpotSize is in thousandths of the raw width; for example, 20 gives a brush radius of
        // 0.02.
        var e = SensorToScreen(g, sx + _vm!.SpotSize / 1000.0, sy);
        return Math.Max((e - at).Length, 3);
    }

    private void DrawSpots(DrawingContext dc)
    {
        var g = SpotGeometry();
        if (g == null || _vm == null) return;
        var spots = _vm.Settings.Retouch.Spots;
        // Pen order: the selected spot first, then lens spots, then automatic spots, then plain
        // ones.
        for (int i = 0; i < spots.Count; i++)
        {
            var sp = spots[i];
            var (t, src, r) = SpotScreen(g, sp);
            bool sel = i == _vm.SelectedSpotIndex;
            if (sel)
            {
                // when selected, also show the source (white, dashed)
                var v = src - t;
                // The connecting line is drawn only when the two circles do not overlap. It is
                // trimmed to run from the edge of one circle to the edge of the other.
                if (v.Length > 2 * r)
                {
                    v.Normalize();
                    dc.DrawLine(SpotShadow, t + v * r, src - v * r);
                    dc.DrawLine(SourcePen, t + v * r, src - v * r);
                }
                dc.DrawEllipse(null, SpotShadow, src, r, r);
                dc.DrawEllipse(null, SourcePen, src, r, r);
            }
            dc.DrawEllipse(null, SpotShadow, t, r, r);
            dc.DrawEllipse(null, sel ? SelectedSpotPen : sp.Lens ? LensSpotPen : sp.Auto ? AutoSpotPen : SpotPen, t, r, r);
        }
        // While placing a spot, the target circle stays at the press point. A second, dashed
        // circle follows the mouse once it is more than 6 DIPs away, and that position becomes the
        // source on release.
        if (_drag == Drag.SpotNew)  // brush circle previewing the spot's initial size
        {
            double r = BrushRadiusScreen(g, _dragStart);
            dc.DrawEllipse(null, SpotShadow, _dragStart, r, r);
            dc.DrawEllipse(null, SelectedSpotPen, _dragStart, r, r);
            if ((_mouse - _dragStart).Length > 6)
            {
                dc.DrawEllipse(null, SpotShadow, _mouse, r, r);
                dc.DrawEllipse(null, SourcePen, _mouse, r, r);
            }
        }
        else if (_drag == Drag.None && _mouseIn)
        {
            double r = BrushRadiusScreen(g, _mouse);
            dc.DrawEllipse(null, SpotShadow, _mouse, r, r);
            dc.DrawEllipse(null, BrushPen, _mouse, r, r);
        }
    }

    /// <summary>The spot at the click position (the selected one first, then the one placed last).</summary>
    private (int index, bool source) HitSpot(GeometryModel g, System.Windows.Point p)
    {
        // A hit allows 3 DIPs beyond the radius. The selected spot is tested first, including its
        // source. Other spots are tested on their target only, from last to first, so the most
        // recently placed spot on top wins.
        var spots = _vm!.Settings.Retouch.Spots;
        int sel = _vm.SelectedSpotIndex;
        if (sel >= 0 && sel < spots.Count)
        {
            var (t, src, r) = SpotScreen(g, spots[sel]);
            if ((p - t).Length <= r + 3) return (sel, false);
            if ((p - src).Length <= r + 3) return (sel, true);
        }
        for (int i = spots.Count - 1; i >= 0; i--)
        {
            var (t, _, r) = SpotScreen(g, spots[i]);
            if ((p - t).Length <= r + 3) return (i, false);
        }
        return (-1, false);
    }

    private void DrawCropOverlay(DrawingContext dc, double fw, double fh)
    {
        var c = _vm!.Settings.Geometry.Crop;
        // The mask covers the frame minus the crop rectangle, so only the area outside the crop is
        // darkened.
        var f0 = TToScreen(0, 0);
        var f1 = TToScreen(fw, fh);
        var start = TToScreen(c.X * fw, c.Y * fh);
        var end = TToScreen((c.X + c.Width) * fw, (c.Y + c.Height) * fh);
        var inner = new Rect(start, end);
        var outer = new Rect(f0, f1);
        var mask = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(outer), new RectangleGeometry(inner));
        dc.DrawGeometry(Shade, null, mask);

        // rule-of-thirds lines
        for (int i = 1; i < 3; i++)
        {
            // Thirds lines are placed at 1/3 and 2/3 of the crop's width and height.
            double gx = inner.X + inner.Width * i / 3;
            double gy = inner.Y + inner.Height * i / 3;
            dc.DrawLine(GridPen, new(gx, inner.Top), new(gx, inner.Bottom));
            dc.DrawLine(GridPen, new(inner.Left, gy), new(inner.Right, gy));
        }
        dc.DrawRectangle(null, CropPen, inner);
        // handles (corners and edge midpoints)
        foreach (var (_, pt) in Handles(inner)) dc.DrawRectangle(Brushes.White, null, new Rect(pt.X - 3.5, pt.Y - 3.5, 7, 7));
    }

    /// <summary>
    /// Corners come before edge midpoints. The press handler takes the first handle within 10 DIPs,
    /// so a corner wins when both are close.
    /// </summary>
    private static IEnumerable<(Drag kind, System.Windows.Point pt)> Handles(Rect r) =>
    [
        (Drag.CropTL, r.TopLeft), (Drag.CropTR, r.TopRight), (Drag.CropBL, r.BottomLeft), (Drag.CropBR, r.BottomRight),
        (Drag.CropL, new(r.Left, r.Top + r.Height / 2)), (Drag.CropR, new(r.Right, r.Top + r.Height / 2)),
        (Drag.CropT, new(r.Left + r.Width / 2, r.Top)), (Drag.CropB, new(r.Left + r.Width / 2, r.Bottom)),
    ];

    // ---------- View control ----------

    public void ZoomFit()
    {
        // Fit makes View ignore the manual zoom and centre until the next ZoomTo or pan pin.
        _fit = true;
        RequestRender();
    }

    public void ZoomTo(double z, System.Windows.Point? anchor)
    {
        if (Region == null) return;
        var pt = anchor ?? new System.Windows.Point(ActualWidth / 2, ActualHeight / 2);
        // The frame point under the anchor is read before the zoom changes. The centre is then
        // solved so that point stays under the anchor. For example, an anchor 100 physical pixels
        // right of centre with t.x 3100 at z 2 gives cx = 3100 − 50 = 3050; View may still clamp
        // it.
        var t = ScreenToT(pt);  // keep the image coordinate under the anchor
        z = Math.Clamp(z, 0.02, 16);
        _fit = false;
        _zoom = z;
        double dpi = Dpi;
        _cx = t.x - (pt.X * dpi - ViewW / 2) / z;
        _cy = t.y - (pt.Y * dpi - ViewH / 2) / z;
        RequestRender();
    }

    private void UpdateZoomText()
    {
        if (_vm == null) return;
        var v = View();
        // Produces text such as "Fit · 20%", or just "100%" after a manual zoom.
        _vm.ZoomText = (_fit ? Loc.T("View.Fit") + " · " : "") + $"{v.z * 100:0}%";
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var cur = View();
        // Each wheel notch (delta 120) multiplies the zoom by 1.2, so two notches give 1.44.
        // Scrolling the other way divides by the same factor. The point under the mouse stays
        // fixed.
        double f = Math.Pow(1.2, e.Delta / 120.0);
        ZoomTo(cur.z * f, e.GetPosition(this));
        e.Handled = true;
    }

    private void UpdateCursor()
    {
        // The white balance picker, straighten tool and spot tool use a cross cursor; everything
        // else uses the arrow.
        Cursor = _vm == null ? Cursors.Arrow : _vm.WbPicker || _vm.StraightenTool || _vm.SpotTool ? Cursors.Cross : Cursors.Arrow;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Focus is taken on every press, even when there is nothing to edit.
        Focus();
        if (_vm?.Current == null || Region == null) return;
        var p = e.GetPosition(this);

        // A double click toggles zoom only when no click tool is active. If the view is fitted or
        // not at 100%, it goes to 1:1 at the click point; otherwise it returns to fit.
        if (e.ClickCount == 2 && !_vm.CropMode && !_vm.WbPicker && !_vm.SpotTool)
        {
            // double click: toggle between 1:1 (100%) and fit
            var v = View();
            if (_fit || Math.Abs(v.z - 1.0) > 0.01) ZoomTo(1.0, p); else ZoomFit();
            return;
        }
        // The white balance picker takes one frame-coordinate sample and then turns itself off.
        if (_vm.WbPicker)
        {
            var (tx, ty) = ScreenToT(p);
            _vm.PickWhiteBalance(tx, ty);
            _vm.WbPicker = false;
            return;
        }

        _dragStart = p;
        _dragButton = System.Windows.Input.MouseButton.Left;
        // Pressing on a spot selects it and drags its target or source; pressing elsewhere starts
        // placing a new spot. Without geometry the press does nothing.
        if (_vm.SpotTool)
        {
            var g = SpotGeometry();
            if (g == null) return;
            var (hit, srcHit) = HitSpot(g, p);
            _spotMoved = false;
            _spotStartS = ScreenToSensor(g, p);
            if (hit >= 0)
            {
                _vm.SelectedSpotIndex = hit;
                var sp = _vm.Settings.Retouch.Spots[hit];
                _spotIndex = hit;
                _spotOrig = (sp.X, sp.Y, sp.SourceX, sp.SourceY);
                _drag = srcHit ? Drag.SpotSource : Drag.SpotTarget;
            }
            else
            {
                _drag = Drag.SpotNew;
                _mouse = p;
            }
            CaptureMouse();
            e.Handled = true;
            InvalidateVisual();
            return;
        }
        // Without a tool or crop mode, a left drag pans.
        if (_vm.StraightenTool) { _drag = Drag.Straighten; _lineEnd = p; }
        else if (_vm.CropMode && Frame is (var fw, var fh))
        {
            var c = _vm.Settings.Geometry.Crop;
            var inner = new Rect(TToScreen(c.X * fw, c.Y * fh), TToScreen((c.X + c.Width) * fw, (c.Y + c.Height) * fh));
            _drag = Drag.None;
            // A handle within 10 DIPs is grabbed. Otherwise, a press inside the crop moves it and
            // a press outside pans.
            foreach (var (kind, pt) in Handles(inner))
                if ((pt - p).Length < 10) { _drag = kind; break; }
            if (_drag == Drag.None) _drag = inner.Contains(p) ? Drag.CropMove : Drag.Pan;
            _dragCrop = c;
        }
        else _drag = Drag.Pan;

        // The centre at press time is the base that pan moves are measured from.
        var (_, cx, cy) = View();
        _dragCx = cx; _dragCy = cy;
        if (_drag == Drag.Pan && _fit)
        {
            // pin the reference to the view at this moment (so it does not move with the next frame)
            double z = View().z;
            _zoom = z; _cx = cx; _cy = cy;
        }
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_vm == null) return;
        var p = e.GetPosition(this);
        if (_vm.SpotTool)
        {
            _mouse = p;
            _mouseIn = true;
            // Only the brush circle follows the mouse here; dragging an existing spot redraws
            // through RequestRender.
            if (_drag == Drag.None || _drag == Drag.SpotNew) InvalidateVisual();  // the brush circle follows
        }
        if (_drag == Drag.None) return;
        switch (_drag)
        {
            case Drag.SpotTarget:
            case Drag.SpotSource:
            {
                var g = SpotGeometry();
                var spots = _vm.Settings.Retouch.Spots;
                if (g == null || _spotIndex < 0 || _spotIndex >= spots.Count) return;
                // move only after 3 px or more, so a slight tremor does not move the spot
                if (!_spotMoved && (p - _dragStart).Length < 3) return;
                var (sx, sy) = ScreenToSensor(g, p);
                // The offset is measured in sensor coordinates from the press point, so rotation
                // and lens mapping are taken into account, and the result is clamped to 0..1.
                // RequestRender follows because a moved spot changes the rendered image.
                double dx = sx - _spotStartS.x, dy = sy - _spotStartS.y;
                var sp = spots[_spotIndex];
                if (_drag == Drag.SpotTarget)
                {
                    sp.X = Math.Clamp(_spotOrig.x + dx, 0, 1);
                    sp.Y = Math.Clamp(_spotOrig.y + dy, 0, 1);
                }
                else
                {
                    sp.SourceX = Math.Clamp(_spotOrig.sx + dx, 0, 1);
                    sp.SourceY = Math.Clamp(_spotOrig.sy + dy, 0, 1);
                }
                _spotMoved = true;
                RequestRender();
                return;
            }
            case Drag.Pan:
            {
                // ignored while fitted
                if (_fit) return;
                // Moving the mouse right moves the centre left by the distance over the zoom. For
                // example, 60 DIPs at scale 1 and zoom 0.5 moves it 120 frame units from the
                // press-time centre.
                double dpi = Dpi;
                _cx = _dragCx - ((p.X - _dragStart.X) * dpi) / _zoom;
                _cy = _dragCy - ((p.Y - _dragStart.Y) * dpi) / _zoom;
                RequestRender();
                return;
            }
            case Drag.Straighten:
                _lineEnd = p;
                InvalidateVisual();
                return;
            // Placing a new spot changes nothing until release; the brush circles were already
            // redrawn above.
            case Drag.SpotNew:
                return;
        }
        // Only crop moves and crop handle drags are left at this point.
        DragCrop(p);
    }

    private void DragCrop(System.Windows.Point p)
    {
        if (Frame is not (var fw, var fh)) return;
        // The screen offset is converted to crop units: DIPs × scale ÷ (zoom × frame side). For
        // example, 30 DIPs at scale 1, zoom 0.2 and a 6000-wide frame gives 30 / 1200 = 0.025.
        double scale = View().z * fw;  // screen px → ratio normalised to the frame width (computed on the horizontal)
        double dx = (p.X - _dragStart.X) * Dpi / scale;
        double dy = (p.Y - _dragStart.Y) * Dpi / (View().z * fh);
        // Edges start from the crop at press time, so each move is applied to that start value,
        // not to the previous step.
        var c = _dragCrop;
        double left = c.X, top = c.Y, right = c.X + c.Width, bottom = c.Y + c.Height;
        // Each side stays at least 2% of the frame.
        const double min = 0.02;

        switch (_drag)
        {
            case Drag.CropMove:
                // A move is clamped so the whole crop stays within the frame.
                dx = Math.Clamp(dx, -left, 1 - right); dy = Math.Clamp(dy, -top, 1 - bottom);
                left += dx; right += dx; top += dy; bottom += dy; break;
            case Drag.CropL: left = Math.Clamp(left + dx, 0, right - min); break;
            case Drag.CropR: right = Math.Clamp(right + dx, left + min, 1); break;
            case Drag.CropT: top = Math.Clamp(top + dy, 0, bottom - min); break;
            case Drag.CropB: bottom = Math.Clamp(bottom + dy, top + min, 1); break;
            case Drag.CropTL: left = Math.Clamp(left + dx, 0, right - min); top = Math.Clamp(top + dy, 0, bottom - min); break;
            case Drag.CropTR: right = Math.Clamp(right + dx, left + min, 1); top = Math.Clamp(top + dy, 0, bottom - min); break;
            case Drag.CropBL: left = Math.Clamp(left + dx, 0, right - min); bottom = Math.Clamp(bottom + dy, top + min, 1); break;
            case Drag.CropBR: right = Math.Clamp(right + dx, left + min, 1); bottom = Math.Clamp(bottom + dy, top + min, 1); break;
        }

        // fixed aspect
        var aspect = MainViewModel.AspectValue(_vm!.Settings.Geometry.CropAspect, fw / fh);
        if (aspect != null && _drag != Drag.CropMove)
        {
            // The ratio is worked out in frame units, so it means width over height in pixels.
            // Side and corner drags set the height from the width; top and bottom drags set the
            // width from the height. For example, aspect 1.5 and width 0.5 of 6000 = 3000 give
            // height 2000, which is 0.5 of a 4000 frame.
            double wPix = (right - left) * fw, hPix = (bottom - top) * fh;
            // fit the other side to the one that was changed
            if (_drag is Drag.CropL or Drag.CropR or Drag.CropTL or Drag.CropTR or Drag.CropBL or Drag.CropBR)
                hPix = wPix / aspect.Value; else wPix = hPix * aspect.Value;
            double wN = wPix / fw, hN = hPix / fh;
            // The dragged edge moves while the opposite edge stays put. A top or bottom drag keeps
            // the horizontal centre, and a left or right drag keeps the vertical centre.
            if (_drag is Drag.CropL or Drag.CropTL or Drag.CropBL) left = right - wN;
            else if (_drag is Drag.CropT or Drag.CropB) { double cx = (left + right) / 2; left = cx - wN / 2; right = cx + wN / 2; }
            else right = left + wN;
            if (_drag is Drag.CropT or Drag.CropTL or Drag.CropTR) top = bottom - hN;
            else if (_drag is Drag.CropL or Drag.CropR) { double cy = (top + bottom) / 2; top = cy - hN / 2; bottom = cy + hN / 2; }
            else bottom = top + hN;
            // If fitting the aspect pushes the crop outside the frame, the whole step is discarded
            // and the last accepted crop stays.
            if (left < 0 || top < 0 || right > 1 || bottom > 1) return;
        }

        // During the drag the overlay is only redrawn; the history entry is added by Touch on
        // release.
        _vm.Settings.Geometry.Crop = new CropRect(left, top, right - left, bottom - top);
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Once the mouse leaves, the spot brush circle is no longer drawn.
        _mouseIn = false;
        if (_vm?.SpotTool == true) InvalidateVisual();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // The middle button pans in any mode, but only when no other drag is running.
        if (e.ChangedButton != MouseButton.Middle || _vm?.Current == null || Region == null || _drag != Drag.None) return;
        Focus();
        _dragStart = e.GetPosition(this);
        _dragButton = MouseButton.Middle;
        var view = View();
        var z = view.z; var cx = view.cx; var cy = view.cy;
        // while fitted, pin the current look first, then move
        if (_fit) { _zoom = z; _cx = cx; _cy = cy; }
        _dragCx = cx; _dragCy = cy;
        _drag = Drag.Pan;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // Ends only a pan that the middle button started; a left drag in progress is left alone.
        if (e.ChangedButton == MouseButton.Middle && _dragButton == MouseButton.Middle && _drag == Drag.Pan)
        {
            _drag = Drag.None;
            ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Ends only a drag the left button started; a middle-button pan is left alone.
        if (_drag == Drag.None || _dragButton != MouseButton.Left) return;
        ReleaseMouseCapture();
        var d = _drag;
        _drag = Drag.None;
        if (_vm == null) return;

        if (d is Drag.SpotTarget or Drag.SpotSource)
        {
            // An edit is reported only if the spot actually moved past the threshold.
            if (_spotMoved) _vm.SpotEdited();
            InvalidateVisual();
            return;
        }
        if (d == Drag.SpotNew)
        {
            var g = SpotGeometry();
            var p = e.GetPosition(this);
            if (g != null)
            {
                // The press point becomes the spot's target. A short click adds it with only that
                // position.
                var (ax, ay) = ScreenToSensor(g, _dragStart);
                if ((p - _dragStart).Length > 6) // drag = the release position becomes the source
                {
                    var (bx, by) = ScreenToSensor(g, p);
                    _vm.AddSpot(ax, ay, bx, by);
                }
                else _vm.AddSpot(ax, ay);
            }
            InvalidateVisual();
            return;
        }
        if (d == Drag.Straighten)
        {
            // The line is measured in frame coordinates and applied only if it is longer than 10
            // units.
            var (ax, ay) = ScreenToT(_dragStart);
            var (bx, by) = ScreenToT(_lineEnd);
            double dx = bx - ax, dy = by - ay;
            if (Math.Sqrt(dx * dx + dy * dy) > 10)
            {
                // angle from the nearer of horizontal and vertical (±45°)
                double ang = ((Math.Atan2(dy, dx) * 180 / Math.PI % 90) + 90) % 90;
                // For example, a line at 2.86° gives 2.86; a line at 92° gives 2; a line at −3°
                // gives 87 after the remainders and becomes −3.
                if (ang > 45) ang -= 90;
                _vm.ApplyStraightenLine(ang);
            }
            // The tool turns off after every release, even when the line was too short to use.
            _vm.StraightenTool = false;
            InvalidateVisual();
            return;
        }
        // Any remaining left drag other than a pan was a crop change and is recorded under the
        // localized crop label.
        if (d != Drag.Pan) _vm.Touch(Loc.T("History.Crop"));
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        if (_vm == null) return;
        // With the spot tool, a right click removes the spot under the pointer. If there is no
        // geometry yet, the click falls through to cancelling the tools.
        if (_vm.SpotTool)  // right click = delete the spot
        {
            var g = SpotGeometry();
            if (g != null)
            {
                var (hit, _) = HitSpot(g, e.GetPosition(this));
                if (hit >= 0) { _vm.RemoveSpot(hit); e.Handled = true; }
                return;
            }
        }
        // A right click cancels the white balance picker or the straighten tool.
        if (_vm.WbPicker || _vm.StraightenTool) { _vm.WbPicker = false; _vm.StraightenTool = false; }
    }
}
