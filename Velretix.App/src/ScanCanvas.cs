/*
 * Draws scan point sets on an Avalonia control and turns mouse, wheel, trackpad and key input into
 * pan, zoom, selection and tool callbacks. World coordinates reach the screen through Zoom, Ax and
 * Ay, with x mirrored (Tx) and y scaled directly (Ty), and WorldX and WorldY invert that mapping
 * for every input handler. Render reads the public Sets array and display flags and records where
 * note thumbnails landed; the pointer-move handler hit-tests those rectangles to open an enlarged
 * image. Press, move and release share the pressed-button flags and start positions, so a release
 * acts on the gesture its press began. Every loop over Sets starts at index 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Velretix.Core;
using Geometry = Velretix.Core.Geometry;

namespace Velretix.App
{
    /// <summary>
    /// View state and callbacks are public fields that the host assigns directly. The control
    /// redraws itself only from its input handlers, ZoomAll and ProcessKey, so a change made to
    /// these fields from outside needs a separate redraw request.
    /// </summary>
    public class ScanCanvas : Control
    {
        /// <summary>
        /// Entry 0 is never read, so the set numbers shown by DrawOrigin and passed to callbacks
        /// start at 1.
        /// </summary>
        public SetsOfData[] Sets;
        /// <summary>
        /// Zoom is screen pixels per world unit, and Ax and Ay are pixel offsets. Tx adds Ax before
        /// subtracting from the width, so raising Ax moves the drawing left while raising Ay moves
        /// it down.
        /// </summary>
        public float Zoom = 1f, Ax, Ay;
        /// <summary>
        /// Factor applied per wheel notch: one notch up multiplies Zoom by 1.3 and one notch down
        /// divides by it.
        /// </summary>
        public float zoomr = 1.3f;
        public bool ShowRaw, ShowCorrected = true, ShowSignal, ShowScannerPos, ShowPoints = true, ShowTraced = true;

        /// <summary>
        /// -1 means no set. Left-click changes it through GetSelectedSet, and a right-drag that
        /// marks any point resets it.
        /// </summary>
        public int SelectedSetIndex = -1;            // set highlighted as a whole
        public HashSet<int> SelectedSetIndices;      // sets painted with the selection colour
        public bool ShowAutoDims, ShowManualDims, ShowNotes, ShowMaxDev;
        public StDimension[] ManualDims;
        public StAngleDimension[] ManualAngleDims;
        public bool CropMode, HasCrop;
        /// <summary>
        /// Once a crop drag has moved, these are ordered so that CropX1 &lt;= CropX2 and CropY1
        /// &lt;= CropY2. Render still takes Min and Abs, so any order draws correctly.
        /// </summary>
        public float CropX1, CropX2, CropY1, CropY2;            // world coordinates of the crop box
        /// <summary>
        /// An inset of -1 hides the line; InvalidLine builds that state.
        /// </summary>
        public MyLine HighlightLine = InvalidLine();            // highlighted line
        public MyLine HighlightLine2 = InvalidLine();           // second highlighted line
        public (float x, float y, float r)[] RedMarkers;        // red markers (x, y, radius)
        public bool HighlightAlwaysYellow;                      // all highlights drawn yellow

        /// <summary>
        /// Screen rectangles of the thumbnails drawn by the last Render, each paired with its
        /// absolute image path. The hover hit-test reads only these, so it sees only images that
        /// were on screen at that render.
        /// </summary>
        private readonly List<(string file, Rect r)> thumbRects = new();
        /// <summary>
        /// Full-size images by path, filled by LoadFullImage and emptied all at once when it grows
        /// past 12 entries.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _fullImageCache = new();

        // Note images and hover enlarge
        public bool ShowMedia = true;
        /// <summary>
        /// Keyed by the note's file field. The small bitmap is used when zoomed out and the large
        /// one when zoomed in, falling back to small when large is null.
        /// </summary>
        public Dictionary<string, (string abs, Bitmap small, Bitmap large)> Thumbs;    // names -> thumbnails
        /// <summary>
        /// When null, hover enlarge is always on.
        /// </summary>
        public Func<bool> ImageHoverAllowed;                                           // whether hover enlarge is allowed
        public string ShownImagePath;
        public Action<string> ImageShownChanged;                                       // "" when enlarge is cleared
        /// <summary>
        /// While non-null, this bitmap covers the whole canvas. Only the hover code in
        /// OnPointerMoved sets and clears it.
        /// </summary>
        private Bitmap _shownImageBmp;
        public KeyModifiers LastClickModifiers;                                        // for shift-click deselect

        const int LH = 15;

        public Action<double, double> PositionChanged;
        public Action<int> SelectionChanged;
        public Action<int> SetSelectedChanged;
        public Action<string> PropertiesChanged;
        public Action ForcePointsVisible;
        public Action<Avalonia.Point> ShowToolsPopup;
        public Action<Avalonia.Point> ShowSetContextMenu;
        // Left click intercepted by a measurement tool (world coords). Return true if consumed.
        public Func<float, float, bool> ToolLeftClick;
        // Right click intercepted by a tool (world coords). Return true if consumed.
        public Func<float, float, bool> ToolRightClick;
        public Action DeleteRequested, EscapePressed;
        public Action<double, double> HoverWorld;
        /// <summary>
        /// 2 makes the wheel always pan, 0 pans only for trackpad-like deltas, and any other value
        /// always zooms.
        /// </summary>
        public int ScrollMode;

        /// <summary>
        /// True between a press on this control and its release; a release without it only resets
        /// the button flags.
        /// </summary>
        bool MyMouseDown;
        bool leftpressed, rightpressed, middlepressed;
        /// <summary>
        /// Screen positions where the left, right and middle drags began. LocalMousePosition is the
        /// latest pointer position, which also places the tools popup when T is pressed.
        /// </summary>
        Point leftclick, RightClick, MiddleClickPosition, LocalMousePosition;
        /// <summary>
        /// Ax and Ay at the start of a middle or Alt drag. Panning adds the total drag offset to
        /// these rather than adding up steps.
        /// </summary>
        float initialax, initialay;
        /// <summary>
        /// Index of the hovered point and its set, -1 when none. The point index refers to pr when
        /// only raw points are shown and to pc otherwise.
        /// </summary>
        int highlightedPoint = -1, highlightedset = -1;
        /// <summary>
        /// Times of the last middle press and release; a press less than 250 ms after a release
        /// counts as a double click.
        /// </summary>
        long millisMiddlePressed, millismiddleReleased;
        bool pendingMiddleClick;                 // a single middle click opens the tools popup after 250 ms
        readonly DispatcherTimer middleClickTimer;

        public ScanCanvas()
        {
            // ClipToBounds keeps thumbnails, labels and dimension text that reach past the edges
            // inside the control. Focusable lets OnKeyDown receive keys after the Focus call on
            // press.
            ClipToBounds = true;
            Focusable = true;
            // Pinch-to-zoom on the trackpad
            AddHandler(Gestures.PointerTouchPadGestureMagnifyEvent, OnMagnify, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            // The timer delays the single-middle-click popup so that a second press within 250 ms
            // can cancel it and zoom to fit instead. A press sets pendingMiddleClick, a release
            // within 5 px starts the timer, and the tick shows the popup at the press position
            // unless something cancelled it.
            middleClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            middleClickTimer.Tick += (_, __) => { middleClickTimer.Stop(); if (pendingMiddleClick) { pendingMiddleClick = false; ShowToolsPopup?.Invoke(MiddleClickPosition); } };
        }

        /// <summary>
        /// Monotonic milliseconds, so the double-click timing does not change when the wall clock
        /// changes.
        /// </summary>
        static long Millis() => Environment.TickCount64;

        /// <summary>
        /// Example with width 800, Zoom 2 and Ax 100: world x 50 maps to 800 - (100 + 100) = 600,
        /// so larger world x lies further left. Ty keeps world y increasing downward on screen.
        /// </summary>
        double Tx(float x) => Bounds.Width - (Zoom * x + Ax);
        double Ty(float y) => Zoom * y + Ay;
        /// <summary>
        /// Inverse of Tx and Ty; with the same numbers, screen x 600 gives (-600 + 800 - 100) / 2 =
        /// 50.
        /// </summary>
        public double WorldX(double sx) => (-sx + Bounds.Width - Ax) / Zoom;
        public double WorldY(double sy) => (sy - Ay) / Zoom;
        public Point WorldToScreen(float x, float y) => new(Tx(x), Ty(y));

        /// <summary>
        /// Fits all visible corrected points into the canvas, taking the smaller of the two axis
        /// zooms so that both extents fit.
        /// </summary>
        public void ZoomAll()
        {
            if (!ComputeBounds(out var xmin, out var xmax, out var ymin, out var ymax)) return;
            var w = Bounds.Width; var h = Bounds.Height;
            // A canvas under 40 px in either direction is treated as 800 by 600 for the fit.
            if (w < 40 || h < 40) { w = 800; h = 600; }
            // A zero extent divides to infinity: a flat line takes the other axis's zoom, and a
            // single point keeps the zoom and is only centred. The margin is 10 px on each side.
            var zoom = Zoom;
            Zoom = (float)((w - 20) / (xmax - xmin));
            var zy = (float)((h - 20) / (ymax - ymin));
            if (zy < Zoom) Zoom = zy;
            if (float.IsInfinity(Zoom)) Zoom = zoom;
            // Centres the box: Ax puts the midpoint at w/2 through Tx. Example: x 0..100 and y
            // 0..50 on a 420 by 320 canvas give Zoom min(4, 6) = 4, Ax = 210 - 200 = 10 and Ay =
            // 160 - 100 = 60, so x spans screen 10..410 and y spans 60..260.
            Ax = (float)(w / 2 - (xmin + xmax) * Zoom / 2);
            Ay = (float)(h / 2 - (ymin + ymax) * Zoom / 2);
            InvalidateVisual();
        }

        /// <summary>
        /// Reads only the corrected points (pc) of visible sets. When it returns false, the outputs
        /// keep their float.MaxValue and float.MinValue starting values and have no meaning.
        /// </summary>
        public bool ComputeBounds(out float xmin, out float xmax, out float ymin, out float ymax)
        {
            xmin = float.MaxValue; xmax = float.MinValue; ymin = float.MaxValue; ymax = float.MinValue;
            if (Sets == null) return false;
            bool any = false;
            for (int i = 1; i < Sets.Length; i++)
            {
                var S = Sets[i];
                if (!S.visible || S.pc == null) continue;
                foreach (var p in S.pc)
                {
                    if (p.X < xmin) xmin = p.X; if (p.X > xmax) xmax = p.X;
                    if (p.Y < ymin) ymin = p.Y; if (p.Y > ymax) ymax = p.Y;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Clears the selected flag on both raw and corrected points. It returns only how many
        /// corrected points were selected, which matches CountSelected.
        /// </summary>
        public int ClearSelection()
        {
            int n = 0;
            if (Sets == null) return 0;
            for (int j = 1; j < Sets.Length; j++)
            {
                var c = Sets[j].pc; var r = Sets[j].pr;
                if (c != null) for (int i = 0; i < c.Length; i++) if (c[i].selected) { c[i].selected = false; n++; }
                if (r != null) for (int i = 0; i < r.Length; i++) if (r[i].selected) r[i].selected = false;
            }
            return n;
        }

        /// <summary>
        /// Picks the visible set nearest a world point, measuring to each set's scanner origin
        /// (mvx, mvy) and to its corrected points. Points are first filtered to a 600-unit square
        /// around the click, but origins are always measured, so a visible set can win through its
        /// origin even with no points. Returns -1 only when Sets is null or nothing is closer than
        /// 1e8.
        /// </summary>
        int GetSelectedSet(float x, float y)
        {
            if (Sets == null) return -1;
            float xt = x + 600, xt1 = x - 600, yt = y + 600, yt1 = y - 600;
            float min = 1e8f; int sel = -1;
            for (int j = 1; j < Sets.Length; j++)
            {
                var S = Sets[j];
                if (!S.visible) continue;
                var d = (float)Geometry.Distance(S.mvx, S.mvy, x, y);
                if (d < min) { min = d; sel = j; }
                if (S.pc == null) continue;
                for (int i = 0; i < S.pc.Length; i++)
                {
                    var p = S.pc[i];
                    if (p.X < xt && p.X > xt1 && p.Y < yt && p.Y > yt1)
                    {
                        d = (float)Geometry.Distance(p.X, p.Y, x, y);
                        if (d < min) { min = d; sel = j; }
                    }
                }
            }
            return sel;
        }

        /// <summary>
        /// Draws in layers, later ones on top: per-set signal circles, points, traced lines and
        /// origins; then dimensions, deviation labels, highlight lines, notes, thumbnails, the
        /// hovered point, red markers, drag and crop boxes, and finally the enlarged image.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            context.FillRectangle(Brushes.White, new Rect(Bounds.Size));
            // Rebuilt on each render so that the hover hit-test matches what is currently drawn.
            thumbRects.Clear();
            if (Sets != null)
            {
                for (int n1 = 1; n1 < Sets.Length; n1++)
                {
                    var S = Sets[n1];
                    if (!S.visible) continue;
                    // A selected set paints all its points in the set-selection colour, but
                    // DrawPoints still shows individually selected points in orange.
                    bool selected = n1 == SelectedSetIndex || (SelectedSetIndices != null && SelectedSetIndices.Contains(n1));
                    // A colour value of 0 selects the default brush or pen. Other values are read
                    // as 32-bit ARGB by Color.FromUInt32.
                    IBrush pb = S.colorPoints == 0 ? BrushPointsC : new SolidColorBrush(Avalonia.Media.Color.FromUInt32((uint)S.colorPoints));
                    Pen lp = S.colorLines != 0 ? new Pen(new SolidColorBrush(Avalonia.Media.Color.FromUInt32((uint)S.colorLines)), 1) : PenLinesC;

                    // Signal circles are drawn first so that points and lines appear over them.
                    if (ShowSignal && ShowCorrected && S.pc != null) DrawSignal(context, S.pc);
                    if (ShowSignal && ShowRaw && S.pr != null) DrawSignal(context, S.pr);
                    if (ShowRaw && ShowPoints && S.pr != null) DrawPoints(context, S.pr, selected ? BrushSetSelected : BrushPointsR);
                    if (ShowCorrected && ShowPoints && S.pc != null) DrawPoints(context, S.pc, selected ? BrushSetSelected : pb);
                    if (ShowRaw && ShowTraced && S.trpr != null) DrawPolyline(context, S.trpr, PenLinesR);
                    if (ShowCorrected && ShowTraced && S.trpc != null) DrawPolyline(context, S.trpc, lp);
                    if (ShowScannerPos) DrawOrigin(context, S, n1);
                }

                if (ShowAutoDims)
                {
                    for (int n1 = 1; n1 < Sets.Length; n1++)
                    {
                        var S = Sets[n1];
                        if (!S.visible) continue;
                        if (ShowCorrected)
                        {
                            // Automatic angle dimensions are passed the set's line list because
                            // they refer to lines by index. Without that list they are skipped.
                            if (S.DimC != null) foreach (var d in S.DimC) DrawLinearDimension(context, d);
                            if (S.angC != null && S.LinesC != null) foreach (var a in S.angC) DrawAngleDimensionCtl(context, a, S.LinesC);
                        }
                        if (ShowRaw)
                        {
                            if (S.DimR != null) foreach (var d in S.DimR) DrawLinearDimension(context, d);
                            if (S.angR != null && S.LinesR != null) foreach (var a in S.angR) DrawAngleDimensionCtl(context, a, S.LinesR);
                        }
                    }
                }
                if (ShowManualDims)
                {
                    if (ManualDims != null) foreach (var d in ManualDims) DrawLinearDimension(context, d);
                    // Passing null lines makes each manual angle use its own centre and end
                    // points.
                    if (ManualAngleDims != null) foreach (var a in ManualAngleDims) DrawAngleDimensionCtl(context, a, null);
                }

                if (ShowMaxDev)
                {
                    for (int n1 = 1; n1 < Sets.Length; n1++)
                    {
                        var S = Sets[n1];
                        if (!S.visible || S.LinesC == null) continue;
                        // Only deviations above 2 get a label.
                        for (int i = 0; i < S.LinesC.Length; i++)
                        {
                            var m = S.LinesC[i];
                            // The label is rounded to one decimal, so 3.14 shows as 3.1, and its
                            // top-left corner sits on the deviation point.
                            if (m.maxDeviation > 2)
                            {
                                var t = new FormattedText(Math.Round(m.maxDeviation, 1).ToString("0.0", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                    Typeface.Default, 12, Brushes.Black);
                                context.DrawText(t, new Point(Tx(m.maxdevPoint.X), Ty(m.maxdevPoint.Y)));
                            }
                        }
                    }
                }

                if (HighlightLine.inset != -1)
                {
                    // Red, unless all highlights are forced yellow or the line belongs to the
                    // selected set.
                    var pen = HighlightAlwaysYellow || HighlightLine.inset == SelectedSetIndex ? PenLineSelYellow : PenLineSelRed;
                    context.DrawLine(pen, new Point(Tx(HighlightLine.x1), Ty(HighlightLine.y1)), new Point(Tx(HighlightLine.x2), Ty(HighlightLine.y2)));
                }
                if (HighlightLine2.inset != -1)
                    context.DrawLine(PenLineSelYellow, new Point(Tx(HighlightLine2.x1), Ty(HighlightLine2.y1)), new Point(Tx(HighlightLine2.x2), Ty(HighlightLine2.y2)));

                if (ShowNotes)
                {
                    for (int n1 = 1; n1 < Sets.Length; n1++)
                    {
                        var S = Sets[n1];
                        if (!S.visible || S.notes == null) continue;
                        for (int n2 = 0; n2 < S.notes.Length; n2++)
                        {
                            if (!string.IsNullOrEmpty(S.notes[n2].hand)) DrawHandNote(context, S, S.notes[n2]);
                            else DrawNote(context, S.notes, n2);
                        }
                    }
                }

                // Images attached to notes: small thumbnail while zoomed out, large once
                // the visible width is small enough.
                if (ShowMedia && Thumbs != null)
                {
                    // Large thumbnails are used once the visible world width is at most 2500. A
                    // 1000 px canvas at Zoom 0.5 shows 2000 units, so large is used; at Zoom 0.25
                    // it shows 4000 units and small is used. A Zoom of 0 or below keeps small.
                    bool bigSize = Zoom > 0 && Bounds.Width / Zoom <= 2500;
                    for (int n1 = 1; n1 < Sets.Length; n1++)
                    {
                        var S = Sets[n1];
                        if (!S.visible || S.notes == null) continue;
                        foreach (var n in S.notes)
                        {
                            if (string.IsNullOrEmpty(n.file) || !Thumbs.TryGetValue(n.file, out var e)) continue;
                            var bmp = bigSize && e.large != null ? e.large : e.small;
                            if (bmp == null) continue;
                            double x = Tx(n.px), y = Ty(n.py);
                            // Thumbnails are drawn at their bitmap pixel size whatever the zoom,
                            // with the bottom edge 5 px above the note anchor.
                            var r = new Rect(x, y - bmp.PixelSize.Height - 5, bmp.PixelSize.Width, bmp.PixelSize.Height);
                            // Off-screen thumbnails are skipped and never added to thumbRects, so
                            // they cannot be hovered.
                            if (r.Right < 0 || r.Bottom < 0 || r.X > Bounds.Width || r.Y > Bounds.Height) continue;
                            context.DrawImage(bmp, r);
                            thumbRects.Add((e.abs, r));
                        }
                    }
                }
                // highlightedPoint > 0 hides a hovered point at index 0. Hover search over
                // corrected points also starts at index 1; raw points are hovered only when
                // corrected ones are hidden.
                if (highlightedPoint > 0 && highlightedset > 0 && highlightedset < Sets.Length)
                {
                    var s = Sets[highlightedset];
                    // Uses the same array as the hover search in OnPointerMoved, so the index is
                    // read from the array it was found in.
                    var arr = ShowRaw && !ShowCorrected ? s.pr : s.pc;
                    if (s.visible && arr != null && highlightedPoint < arr.Length)
                    {
                        var p = arr[highlightedPoint];
                        context.DrawEllipse(null, PenHighlight, new Point(Tx(p.X), Ty(p.Y)), 5, 5);
                    }
                }
            }

            if (RedMarkers != null)
                foreach (var m in RedMarkers)
                    context.DrawEllipse(Brushes.Red, null, new Point(Tx(m.x), Ty(m.y)), m.r, m.r);

            // While a crop drag is in progress the live screen rectangle is shown; otherwise any
            // stored crop box is drawn from its world corners.
            if (CropMode && leftpressed)
                context.DrawRectangle(null, PenCrop, RectFrom(leftclick, LocalMousePosition));
            else if (HasCrop)
            {
                // show the applied crop box
                double cx1 = Tx(CropX1), cy1 = Ty(CropY1), cx2 = Tx(CropX2), cy2 = Ty(CropY2);
                context.DrawRectangle(null, PenCrop, new Rect(Math.Min(cx1, cx2), Math.Min(cy1, cy2), Math.Abs(cx2 - cx1), Math.Abs(cy2 - cy1)));
            }
            // The plain left-drag box previews the zoom window, and the right-drag box previews
            // the selection area.
            if (leftpressed && !CropMode)
                context.DrawRectangle(null, PenRect, RectFrom(leftclick, LocalMousePosition));
            if (rightpressed)
                context.DrawRectangle(null, PenRect, RectFrom(RightClick, LocalMousePosition));

            // Enlarged image preview: fit-to-canvas, centred, with the file name in the corner.
            // Drawn last so it sits above the drawing.
            if (_shownImageBmp != null)
            {
                // Covers the whole drawing with white so that only the image and its name remain
                // visible.
                context.FillRectangle(Brushes.White, new Rect(Bounds.Size));
                // Scale that fits both axes. Example: a 1920 by 1080 image on an 800 by 600 canvas
                // gives min(0.417, 0.556) = 0.417, so it is drawn 800 by 450, starting 75 px from
                // the top.
                double fit = Math.Min(Bounds.Width / _shownImageBmp.PixelSize.Width, Bounds.Height / _shownImageBmp.PixelSize.Height);
                double w = _shownImageBmp.PixelSize.Width * fit, h = _shownImageBmp.PixelSize.Height * fit;
                context.DrawImage(_shownImageBmp, new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h));
                var name = new FormattedText(System.IO.Path.GetFileName(ShownImagePath ?? ""), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold), 15, Brushes.Black);
                context.FillRectangle(Brushes.White, new Rect(5, 5, name.Width + 10, name.Height + 2), 0);
                context.DrawText(name, new Point(7, 6));
            }
        }

        /// <summary>
        /// Draws a note's text lines downward from its anchor, then a marker. A first line starting
        /// with STICKER gets a green dot, with a yellow centre when a file is attached. Otherwise a
        /// marker appears only when Pos is not 100000 or oppoint is set: blue for oppoint; with a
        /// file, blue plus a 6 px yellow dot when text exists; or a lone yellow dot sized by
        /// NoteYellowDiameter.
        /// </summary>
        void DrawNote(DrawingContext ctx, STNotes[] notes, int i)
        {
            var n = notes[i];
            double sx = Tx(n.px), sy = Ty(n.py);
            // Notes are skipped only when the anchor is more than 200 px outside the canvas, which
            // leaves room for text running in from an anchor just off screen.
            if (sx < -200 || sy < -200 || sx > Bounds.Width + 200 || sy > Bounds.Height + 200) return;
            double y = sy;
            string head;
            bool hasFile;
            if (n.t != null)
                foreach (var line in n.t)
                {
                    var t = new FormattedText(line ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 12, Brushes.Black);
                    ctx.DrawText(t, new Point(sx, y));
                    // Each line starts 5 px below the bottom of the previous one.
                    y += t.Height + 5;
                }
            // A null first line or empty text gives an empty head, which cannot start with
            // STICKER.
            head = n.t is { Length: > 0 } ? n.t[0] ?? "" : "";
            hasFile = !string.IsNullOrEmpty(n.file);
            if (head.StartsWith("STICKER"))
            {
                ctx.DrawEllipse(Brushes.Green, null, new Point(sx, sy), 6, 6);
                if (hasFile) ctx.DrawEllipse(Brushes.Yellow, null, new Point(sx, sy), 3, 3);
            }
            else if (n.Pos != 100000 || n.oppoint)
            {
                bool blue = false;
                if (n.oppoint) { ctx.DrawEllipse(Brushes.Blue, null, new Point(sx, sy), 6, 6); blue = true; }
                if (hasFile)
                {
                    if (!blue && head != "") { ctx.DrawEllipse(Brushes.Blue, null, new Point(sx, sy), 6, 6); blue = true; }
                    int dia = blue ? 6 : NoteYellowDiameter(notes, i);
                    ctx.DrawEllipse(Brushes.Yellow, null, new Point(sx, sy), dia / 2.0, dia / 2.0);
                }
            }
        }

        // Hand-drawn notes: strokes drawn in black with the set's own rotation and origin.
        void DrawHandNote(DrawingContext ctx, SetsOfData S, STNotes n)
        {
            // Geometry.HandWorldStrokes is given the hand string and the set's mvx, mvy and th,
            // and returns point arrays. Each array is drawn as consecutive segments, so a
            // one-point stroke draws nothing.
            foreach (var stroke in Geometry.HandWorldStrokes(n.hand, S.mvx, S.mvy, S.th))
                for (int i = 1; i < stroke.Length; i++)
                    ctx.DrawLine(PenHand, new Point(Tx(stroke[i - 1].X), Ty(stroke[i - 1].Y)), new Point(Tx(stroke[i].X), Ty(stroke[i].Y)));
        }

        // Cached full-size image; a missing file is cached as null.
        Bitmap LoadFullImage(string path)
        {
            try
            {
                // A cached null is returned as well, so a missing file is not checked again until
                // the cache is cleared.
                if (_fullImageCache.TryGetValue(path, out var hit)) return hit;
                if (!System.IO.File.Exists(path)) { _fullImageCache[path] = null; return null; }
                var bmp = ImageUtil.LoadOrientedScaled(path, 1920);
                // Past 12 entries the whole cache is dropped before adding, so it holds at most 13
                // and later lookups reload from disk. An exception returns null without caching,
                // so that file is tried again on the next hover.
                if (_fullImageCache.Count > 12) _fullImageCache.Clear();
                _fullImageCache[path] = bmp;
                return bmp;
            }
            catch { return null; }
        }

        // The yellow marker is 6 px when another note lies within 0.2 of this one, otherwise 12 px.
        static int NoteYellowDiameter(STNotes[] notes, int idx)
        {
            // The neighbourhood is a square, not a circle. Notes at (1.0, 1.0) and (1.15, 1.1)
            // count as close, but (1.15, 1.3) does not because y differs by 0.3.
            if (notes != null)
                for (int i = 0; i < notes.Length; i++)
                    if (i != idx && Math.Abs(notes[i].px - notes[idx].px) <= 0.2f && Math.Abs(notes[i].py - notes[idx].py) <= 0.2f) return 6;
            return 12;
        }

        /// <summary>
        /// Builds a rectangle of non-negative size from two corners, whichever way the drag went.
        /// </summary>
        static Rect RectFrom(Point a, Point b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));

        void DrawPoints(DrawingContext ctx, MyPoint[] pts, IBrush brush)
        {
            foreach (var p in pts)
            {
                double sx = Tx(p.X), sy = Ty(p.Y);
                // Points more than 10 px outside the canvas are culled. Selected points get a
                // larger orange dot that overrides the brush passed in.
                if (sx < -10 || sy < -10 || sx > Bounds.Width + 10 || sy > Bounds.Height + 10) continue;
                var r = p.selected ? 3.5 : 2.5;
                ctx.DrawEllipse(p.selected ? BrushSelected : brush, null, new Point(sx, sy), r, r);
            }
        }

        void DrawSignal(DrawingContext ctx, MyPoint[] pts)
        {
            foreach (var p in pts)
            {
                // The radius scales with zoom: Signal 50 at Zoom 0.2 gives 1 px. Circles under 0.5
                // px are skipped, as are circles wholly outside the canvas.
                double sx = Tx(p.X), sy = Ty(p.Y), r = p.Signal * 0.1 * Zoom;
                if (r < 0.5 || sx < -r || sy < -r || sx > Bounds.Width + r || sy > Bounds.Height + r) continue;
                ctx.DrawEllipse(null, PenSignal, new Point(sx, sy), r, r);
            }
        }

        void DrawPolyline(DrawingContext ctx, MyPoint[] pts, Pen pen)
        {
            // A point flagged endofline suppresses the segment leading into it, so it starts a new
            // run. An array of fewer than two points draws nothing.
            for (int i = 1; i < pts.Length; i++)
                if (!pts[i].endofline)
                    ctx.DrawLine(pen, new Point(Tx(pts[i - 1].X), Ty(pts[i - 1].Y)), new Point(Tx(pts[i].X), Ty(pts[i].Y)));
        }

        void DrawOrigin(DrawingContext ctx, SetsOfData S, int index)
        {
            double sx = Tx(S.mvx), sy = Ty(S.mvy);
            // A 17.5 px ring at the scanner origin, labelled with the set index and centred using
            // the measured text size.
            ctx.DrawEllipse(null, PenOrigin, new Point(sx, sy), 17.5, 17.5);
            var t = new FormattedText(index.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 14, Brushes.Black);
            ctx.DrawText(t, new Point(sx - t.Width / 2, sy - t.Height / 2));
        }

        void DrawLinearDimension(DrawingContext ctx, StDimension dime)
        {
            // Dimensions with a null arrow array or fewer than nine entries are not drawn.
            if (dime.arrow == null || dime.arrow.Length < 9) return;
            double p1x = Tx(dime.p1.X), p1y = Ty(dime.p1.Y), p2x = Tx(dime.p2.X), p2y = Ty(dime.p2.Y);
            // Extension lines run between the l1 and l2 offsets from each measured point, scaled
            // to 15 px so their length stays constant on screen. x is negated because Tx mirrors
            // the x axis, while y is not mirrored.
            ctx.DrawLine(PenDim, new Point(p1x - dime.l1.X * 15, p1y + dime.l1.Y * 15), new Point(p1x - dime.l2.X * 15, p1y + dime.l2.Y * 15));
            ctx.DrawLine(PenDim, new Point(p2x - dime.l1.X * 15, p2y + dime.l1.Y * 15), new Point(p2x - dime.l2.X * 15, p2y + dime.l2.Y * 15));

            // Inner arrow ends, offset from the measured points with x mirrored on screen.
            double o1x = p1x - dime.arrow[4].X * 15, o1y = p1y + dime.arrow[4].Y * 15;
            double o2x = p2x - dime.arrow[5].X * 15, o2y = p2y + dime.arrow[5].Y * 15;

            const double r = 3;
            ctx.DrawEllipse(null, PenDim, new Point(o1x, o1y), r, r);
            ctx.DrawEllipse(null, PenDim, new Point(o2x, o2y), r, r);
            ctx.DrawLine(PenDim, new Point(o1x, o1y), new Point(o2x, o2y));

            // The label is centred on the dimension line and rotated to follow it.
            DrawDimText(ctx, dime.text, (o1x + o2x) / 2, (o1y + o2y) / 2, Math.Atan2(o2y - o1y, o2x - o1x));
        }

        // Text is drawn along the dimension line and kept upright.
        void DrawDimText(DrawingContext ctx, string text, double cx, double cy, double screenAngleRad)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Folding the angle into -90..90 keeps the text upright: a line at 150 degrees gives
            // -30, and one at -120 gives 60.
            var deg = screenAngleRad * 180 / Math.PI;
            if (deg > 90) deg -= 180;
            else if (deg < -90) deg += 180;
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 13, Brushes.Black);
            // Applied in order: shift the text so its bottom centre sits 2 px above the origin,
            // rotate about that origin, then move it to the line midpoint.
            var m = Matrix.CreateTranslation(-ft.Width / 2, -ft.Height - 2) * Matrix.CreateRotation(deg * Math.PI / 180) * Matrix.CreateTranslation(cx, cy);
            using (ctx.PushTransform(m))
                ctx.DrawText(ft, new Point(0, 0));
        }

        /// <summary>
        /// Draws an angle arc around (xc, yc). Manual angles, and calls without a line list, take
        /// both directions from the centre to p1 and p2. Otherwise the first direction runs from
        /// line1's second end to its first end, and the second from line1's second end to line2's
        /// second end, so both are measured from line1's second end.
        /// </summary>
        void DrawAngleDimensionCtl(DrawingContext ctx, StAngleDimension dima, MyLine[] ll)
        {
            double a, b;
            if (dima.isManual || ll == null)
            {
                a = Math.Atan2(dima.p1.Y - dima.yc, dima.p1.X - dima.xc);
                b = Math.Atan2(dima.p2.Y - dima.yc, dima.p2.X - dima.xc);
            }
            else
            {
                // Line indices past the end of the list draw nothing, and so does a first line
                // whose x1 is exactly 0.
                if (dima.line1 >= ll.Length || dima.line2 >= ll.Length) return;
                var l1 = ll[dima.line1]; var l2 = ll[dima.line2];
                if (l1.x1 == 0) return;
                a = Math.Atan2(l1.y1 - l1.y2, l1.x1 - l1.x2);
                b = Math.Atan2(l2.y2 - l1.y2, l2.x2 - l1.x2);
            }
            double ang = b - a;
            // ang is first made the counter-clockwise sweep from a to b in 0..2pi, then the
            // shorter arc is taken by swapping the ends. Example: a = 170 and b = 10 degrees give
            // -160, then 200, which is over 180, so a becomes 10, b becomes 170 and ang becomes
            // 160.
            if (ang < 0) ang += 2 * Math.PI;
            if (ang > Math.PI) { (a, b) = (b, a); ang = 2 * Math.PI - ang; }

            double xc = Tx(dima.xc), yc = Ty(dima.yc);
            // An arcRadius in world units scales with zoom; without one the radius is a fixed 37.5
            // px.
            double radius = dima.arcRadius > 0 ? dima.arcRadius * Zoom : 37.5;
            const double r = 3;
            // Small circles mark the arc ends. As in Tx, the cosine term is subtracted to mirror
            // x, while the sine term is added because y is not mirrored.
            ctx.DrawEllipse(null, PenDim, new Point(xc - radius * Math.Cos(a), yc + radius * Math.Sin(a)), r, r);
            ctx.DrawEllipse(null, PenDim, new Point(xc - radius * Math.Cos(b), yc + radius * Math.Sin(b)), r, r);

            // Roughly one segment per 3 degrees, with at least 8: 160 degrees gives 53 segments
            // and 20 degrees gives 8.
            int steps = Math.Max(8, (int)(ang * 180 / Math.PI / 3));
            Point prev = default;
            for (int i = 0; i <= steps; i++)
            {
                double t = a + ang * i / steps;
                var pnt = new Point(xc - radius * Math.Cos(t), yc + radius * Math.Sin(t));
                if (i > 0) ctx.DrawLine(PenDim, prev, pnt);
                prev = pnt;
            }

            // Without a text override, the sweep is shown in degrees to one decimal, placed 15 px
            // outside the arc at its middle angle.
            var text = !string.IsNullOrEmpty(dima.text) ? dima.text : Math.Round(ang * 180 / Math.PI, 1).ToString("0.0", CultureInfo.InvariantCulture);
            double mid = a + ang / 2;
            var tp = new Point(xc - (radius + 15) * Math.Cos(mid), yc + (radius + 15) * Math.Sin(mid));
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 13, Brushes.Black);
            ctx.DrawText(ft, new Point(tp.X - ft.Width / 2, tp.Y - ft.Height / 2));
        }

        /// <summary>
        /// Decides at press time what kind of gesture starts. A left double click zooms to fit. Alt
        /// plus left starts a pan that works like the middle button. A middle press either
        /// completes a double middle click (zoom to fit) or starts a pan with a pending tools
        /// popup. Left and right presses record where their drag box begins. The pointer is
        /// captured so that the release arrives here even outside the control.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var pp = e.GetCurrentPoint(this);
            LocalMousePosition = pp.Position;
            MyMouseDown = true;
            // Takes focus so that Delete, T, Escape and Enter reach OnKeyDown.
            Focus();

            if (pp.Properties.IsLeftButtonPressed && e.ClickCount == 2)
            {
                // Clearing the flags makes the release do no zoom-window or set-selection work
                // after the fit.
                MyMouseDown = false; leftpressed = false; ZoomAll(); e.Handled = true; return;
            }
            if (pp.Properties.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                // Returns before leftpressed is set, so no drag box is drawn; the release sees
                // middlepressed and only ends the pan.
                MiddleClickPosition = LocalMousePosition; middlepressed = true; initialax = Ax; initialay = Ay;
                e.Pointer.Capture(this); return;
            }
            if (pp.Properties.IsMiddleButtonPressed)
            {
                millisMiddlePressed = Millis();
                // A second press within 250 ms of the previous middle release cancels the queued
                // popup and fits instead. middlepressed stays false, so no pan follows.
                if (millisMiddlePressed - millismiddleReleased < 250) { pendingMiddleClick = false; middleClickTimer.Stop(); ZoomAll(); }
                else { pendingMiddleClick = true; MiddleClickPosition = LocalMousePosition; middlepressed = true; initialax = Ax; initialay = Ay; }
            }
            // These checks are independent of the middle branch, so a button chord can start a pan
            // and a drag box together.
            if (pp.Properties.IsLeftButtonPressed) { leftclick = LocalMousePosition; leftpressed = true; }
            if (pp.Properties.IsRightButtonPressed) { RightClick = LocalMousePosition; rightpressed = true; }
            e.Pointer.Capture(this);
        }

        /// <summary>
        /// Reports the world position on every move, then handles one mode: a middle or Alt+left
        /// drag pans, a left or right drag updates its box, Alt with no button pans, and plain
        /// hover checks thumbnails before hovering points.
        /// </summary>
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            LocalMousePosition = e.GetPosition(this);
            double wx = WorldX(LocalMousePosition.X), wy = WorldY(LocalMousePosition.Y);
            PositionChanged?.Invoke(wx, wy);

            if (middlepressed)
            {
                // Pans by the total offset from the press. Moving the mouse 30 px right lowers Ax
                // by 30, which through the mirrored Tx moves the drawing 30 px right.
                double x = LocalMousePosition.X - MiddleClickPosition.X, y = LocalMousePosition.Y - MiddleClickPosition.Y;
                Ax = initialax - (float)x; Ay = initialay + (float)y;
                InvalidateVisual();
            }
            else if (leftpressed || rightpressed)
            {
                if (CropMode && leftpressed)
                {
                    // Converts the screen drag to a world box. Min and max are taken again because
                    // the x mirroring reverses the order between screen and world x.
                    double x1 = WorldX(Math.Min(leftclick.X, LocalMousePosition.X)), x2 = WorldX(Math.Max(leftclick.X, LocalMousePosition.X));
                    double y1 = WorldY(Math.Min(leftclick.Y, LocalMousePosition.Y)), y2 = WorldY(Math.Max(leftclick.Y, LocalMousePosition.Y));
                    CropX1 = (float)Math.Min(x1, x2); CropX2 = (float)Math.Max(x1, x2);
                    CropY1 = (float)Math.Min(y1, y2); CropY2 = (float)Math.Max(y1, y2);
                    // a move that the release counts as a click draws no box
                    HasCrop = Math.Abs(leftclick.X - LocalMousePosition.X) > 7 || Math.Abs(leftclick.Y - LocalMousePosition.Y) > 7;
                }
                InvalidateVisual();
            }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                // With no press position, this pan uses the step since the previous move event;
                // there is no step until one move has been seen.
                if (_havePrevMove)
                {
                    Ax -= (float)(LocalMousePosition.X - _prevMovePos.X);
                    Ay += (float)(LocalMousePosition.Y - _prevMovePos.Y);
                    InvalidateVisual();
                }
            }
            else
            {
                // Images enlarge on hover, no drag required
                if (ShowMedia && (ImageHoverAllowed == null || ImageHoverAllowed()))
                {
                    string hit = null;
                    // Hit-tests against the rectangles recorded by the last Render.
                    foreach (var (file, r) in thumbRects) if (r.Contains(LocalMousePosition)) { hit = file; break; }
                    if (hit != null)
                    {
                        // The full image is reloaded only for a new path or after a failed load.
                        // ImageShownChanged receives empty text when loading returned null.
                        if (hit != ShownImagePath || _shownImageBmp == null)
                        {
                            ShownImagePath = hit;
                            _shownImageBmp = LoadFullImage(hit);
                            ImageShownChanged?.Invoke(_shownImageBmp != null ? hit : "");
                            InvalidateVisual();
                        }
                        _prevMovePos = LocalMousePosition; _havePrevMove = true;
                        // Returning here skips point hover while the mouse is over a thumbnail.
                        return;
                    }
                    // Leaving all thumbnails drops the preview and reports an empty path.
                    if (_shownImageBmp != null) { _shownImageBmp = null; ShownImagePath = null; ImageShownChanged?.Invoke(""); InvalidateVisual(); }
                }
                HoverWorld?.Invoke(wx, wy);
                if (Sets != null)
                {
                    float min = 1e7f; int hp = -1, hs = -1;
                    bool raw = ShowRaw && !ShowCorrected;
                    for (int i = 1; i < Sets.Length; i++)
                    {
                        var S = Sets[i];
                        if (!S.visible) continue;
                        var arr = raw ? S.pr : S.pc;
                        if (arr == null) continue;
                        // Corrected points are searched from index 1 and raw points from 0.
                        // Distances are in world units, so the 70 px limit below is converted by
                        // dividing by Zoom.
                        for (int n2 = raw ? 0 : 1; n2 < arr.Length; n2++)
                        {
                            var d = (float)Geometry.Distance((float)wx, (float)wy, arr[n2].X, arr[n2].Y);
                            if (min > d) { min = d; hp = n2; hs = i; }
                        }
                    }
                    // Example: at Zoom 2 a point counts as hovered within 35 world units, which is
                    // 70 px on screen.
                    if (min < 70f / Zoom)
                    {
                        bool changed = hp != highlightedPoint || hs != highlightedset;
                        highlightedPoint = hp; highlightedset = hs;
                        if (changed)
                        {
                            var pp = (raw ? Sets[hs].pr : Sets[hs].pc)[hp];
                            // The properties text lists set, index, coordinates and signal. It is
                            // sent, and the view redrawn, only when the hovered point changes.
                            PropertiesChanged?.Invoke($"Scan={hs}:No={hp}\nX={pp.X}\nY={pp.Y}\nSignal={pp.Signal}");
                            InvalidateVisual();
                        }
                    }
                    else if (highlightedPoint != -1)
                    {
                        // Clears only when something was hovered, so moving through empty space
                        // does not keep firing PropertiesChanged.
                        highlightedPoint = highlightedset = -1;
                        PropertiesChanged?.Invoke("");
                        InvalidateVisual();
                    }
                }
            }
            // Stored on every move so that the next Alt hover pan measures a single-step offset.
            _prevMovePos = LocalMousePosition; _havePrevMove = true;
        }

        /// <summary>
        /// Completes the gesture the press began. A middle release may queue the tools popup. A
        /// left release zooms to the dragged box, or treats a click as tool input or set selection.
        /// A right release feeds a tool, box-selects, selects the nearest point or opens the set
        /// menu.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            e.Pointer.Capture(null);
            // A release with no matching press on this control, or with no data, only clears the
            // drag state and redraws.
            if (!MyMouseDown || Sets == null) { MyMouseDown = leftpressed = rightpressed = middlepressed = false; InvalidateVisual(); return; }

            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            LastClickModifiers = e.KeyModifiers;
            if (e.InitialPressMouseButton == MouseButton.Middle)
            {
                middlepressed = false; millismiddleReleased = Millis();
                // The popup is queued only for a click that moved less than 5 px on both axes; a
                // middle drag pans without it.
                if (pendingMiddleClick && Math.Abs(MiddleClickPosition.X - LocalMousePosition.X) < 5 && Math.Abs(MiddleClickPosition.Y - LocalMousePosition.Y) < 5)
                    middleClickTimer.Start();
            }
            // Ends an Alt+left pan; no zoom or selection follows.
            if (e.InitialPressMouseButton == MouseButton.Left && middlepressed)
            {
                middlepressed = false;
            }
            else if (e.InitialPressMouseButton == MouseButton.Left)
            {
                leftpressed = false;
                // in crop mode a drag only sets the crop box
                if (!CropMode || (Math.Abs(leftclick.X - LocalMousePosition.X) <= 7 && Math.Abs(leftclick.Y - LocalMousePosition.Y) <= 7))
                {
                    // A zoom needs a drag of over 7 px on both axes; a box thinner than that in
                    // either direction is handled as a click. In crop mode only clicks reach this
                    // point, so they always take the click path.
                    if (Math.Abs(leftclick.X - LocalMousePosition.X) > 7 && Math.Abs(leftclick.Y - LocalMousePosition.Y) > 7)
                    {
                        var r = RectFrom(leftclick, LocalMousePosition);
                        double wcx = WorldX(r.X + r.Width / 2), wcy = WorldY(r.Y + r.Height / 2);
                        // The zoom grows by how many times the box fits the canvas on each axis,
                        // taking the smaller: a 200 by 100 box on an 800 by 600 canvas at Zoom 1
                        // gives 4 and 6, so 4. Ax and Ay then put the box centre at the canvas
                        // centre.
                        float zx = (float)(Bounds.Width / r.Width * Zoom), zy = (float)(Bounds.Height / r.Height * Zoom);
                        Zoom = Math.Min(zx, zy);
                        Ax = (float)(Bounds.Width / 2 - wcx * Zoom);
                        Ay = (float)(Bounds.Height / 2 - wcy * Zoom);
                    }
                    else
                    {
                        float wcx = (float)WorldX(LocalMousePosition.X), wcy = (float)WorldY(LocalMousePosition.Y);
                        // when a tool is pending, left-click is its input, not a set selection
                        if (ToolLeftClick == null || !ToolLeftClick(wcx, wcy))
                        {
                            // The selection changes only when a set is found; a miss keeps the
                            // previous one.
                            int sel = GetSelectedSet(wcx, wcy);
                            if (sel != -1) { SelectedSetIndex = sel; SetSelectedChanged?.Invoke(sel); }
                        }
                    }
                }
            }
            if (e.InitialPressMouseButton == MouseButton.Right)
            {
                rightpressed = false;

                // when a tool is pending, right-click is the tool's input, not a selection gesture
                if (ToolRightClick != null && ToolRightClick((float)WorldX(LocalMousePosition.X), (float)WorldY(LocalMousePosition.Y)))
                {
                    // A consumed right click skips box selection, point selection and the context
                    // menu.
                    MyMouseDown = false; InvalidateVisual();
                    return;
                }

                // Unlike the left-drag zoom, movement over 7 px on either axis makes a box
                // selection.
                bool dragged = Math.Abs(RightClick.X - LocalMousePosition.X) > 7 || Math.Abs(RightClick.Y - LocalMousePosition.Y) > 7;
                if (dragged)
                {
                    // select (or with shift deselect) all points inside the dragged box
                    double wX1 = WorldX(LocalMousePosition.X), wY1 = WorldY(LocalMousePosition.Y);
                    double wX2 = WorldX(RightClick.X), wY2 = WorldY(RightClick.Y);
                    // Sorted because the mirrored x axis and the drag direction can give either
                    // order.
                    if (wX1 > wX2) (wX1, wX2) = (wX2, wX1);
                    if (wY1 > wY2) (wY1, wY2) = (wY2, wY1);
                    ForcePointsVisible?.Invoke();
                    for (int i = 1; i < Sets.Length; i++)
                    {
                        var S = Sets[i];
                        if (S.pr == null) continue;
                        for (int j = 0; j < S.pr.Length; j++)
                        {
                            // Raw and corrected arrays are paired by index, so a point inside the
                            // box in either array marks entry j in both. Bounds are exclusive, so
                            // a point exactly on an edge is not taken.
                            bool inRaw = S.pr[j].X > wX1 && S.pr[j].X < wX2 && S.pr[j].Y > wY1 && S.pr[j].Y < wY2;
                            bool inCorr = S.pc != null && j < S.pc.Length && S.pc[j].X > wX1 && S.pc[j].X < wX2 && S.pc[j].Y > wY1 && S.pc[j].Y < wY2;
                            // Visibility is checked per point, so hidden sets are left unchanged.
                            if ((inRaw || inCorr) && S.visible)
                            {
                                // Any match clears the whole-set selection. SetSelectedChanged
                                // below fires even when nothing matched.
                                SelectedSetIndex = -1;
                                bool sel = !shift;       // shift deselects
                                S.pr[j].selected = sel;
                                if (S.pc != null && j < S.pc.Length) S.pc[j].selected = sel;
                            }
                        }
                    }
                    SetSelectedChanged?.Invoke(SelectedSetIndex);
                    SelectionChanged?.Invoke(CountSelected());
                }
                else if (SelectedSetIndex == -1)
                {
                    // Selects the nearest single point within 30 world units, whatever the zoom.
                    // Raw points are searched first and keep a tie because the comparison is
                    // strict.
                    float wxr = (float)WorldX(LocalMousePosition.X), wyr = (float)WorldY(LocalMousePosition.Y);
                    float min = 1000000; int n1 = -1, set = -1; bool inRaw = false;
                    if (ShowRaw) FindClosestSq(wxr, wyr, true, ref min, ref n1, ref set, ref inRaw);
                    if (ShowCorrected) FindClosestSq(wxr, wyr, false, ref min, ref n1, ref set, ref inRaw);
                    if (n1 >= 0 && min < 30 * 30)
                    {
                        var arr = inRaw ? Sets[set].pr : Sets[set].pc;
                        // Only the array the point was found in changes, unlike box selection,
                        // which sets both entries of a pair.
                        arr[n1].selected = !shift;
                        SelectionChanged?.Invoke(CountSelected());
                    }
                }
                else
                {
                    // with a set selected, right-click opens the set context menu instead of selecting points
                    MyMouseDown = false;
                    middlepressed = leftpressed = rightpressed = false;
                    ShowSetContextMenu?.Invoke(LocalMousePosition);
                }
            }
            MyMouseDown = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Squared distances avoid a square root. min is shared across calls, so the second call
        /// replaces the result only with a strictly closer point; the caller compares against 30 *
        /// 30 to match.
        /// </summary>
        void FindClosestSq(float x, float y, bool raw, ref float min, ref int n1, ref int set, ref bool inRaw)
        {
            for (int i = 1; i < Sets.Length; i++)
            {
                var S = Sets[i];
                if (!S.visible) continue;
                var arr = raw ? S.pr : S.pc;
                if (arr == null) continue;
                for (int n2 = 0; n2 < arr.Length; n2++)
                {
                    var d = (x - arr[n2].X) * (x - arr[n2].X) + (y - arr[n2].Y) * (y - arr[n2].Y);
                    if (min > d) { min = d; n1 = n2; set = i; inRaw = raw; }
                }
            }
        }

        /// <summary>
        /// Counts corrected points only; raw selection flags are not included.
        /// </summary>
        public int CountSelected()
        {
            int n = 0;
            if (Sets == null) return 0;
            for (int i = 1; i < Sets.Length; i++)
            {
                if (Sets[i].pc == null) continue;
                for (int n2 = 0; n2 < Sets[i].pc.Length; n2++) if (Sets[i].pc[n2].selected) n++;
            }
            return n;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (ProcessKey(e.Key)) e.Handled = true;
        }

        /// <summary>
        /// Public so that keys can be forwarded to the canvas; returns true when the key was used.
        /// </summary>
        public bool ProcessKey(Key key)
        {
            if (key == Key.Delete || key == Key.Back)
            {
                DeleteRequested?.Invoke();
                return true;
            }
            else if (key == Key.T)
            {
                ShowToolsPopup?.Invoke(LocalMousePosition);
                return true;
            }
            else if (key == Key.Escape || key == Key.Enter)
            {
                // Escape and Enter clear both point and set selection and report -1 and 0 before
                // EscapePressed is called.
                ClearSelection();
                SelectedSetIndex = -1;
                SetSelectedChanged?.Invoke(-1);
                SelectionChanged?.Invoke(0);
                EscapePressed?.Invoke();
                InvalidateVisual();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing without data; otherwise pans, or zooms around the mouse.
        /// </summary>
        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (Sets == null) return;
            LocalMousePosition = e.GetPosition(this);

            // ScrollMode 2 always pans, ScrollMode 0 pans for trackpad-like deltas;
            // otherwise the wheel zooms around the mouse.
            if (ScrollMode == 2 || (ScrollMode == 0 && LooksLikeTrackpad(e.Delta)))
            {
                // Pans 40 px per delta unit; Ax is subtracted because x is mirrored.
                Ax -= (float)(e.Delta.X * 40);
                Ay += (float)(e.Delta.Y * 40);
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            float wx = (float)WorldX(LocalMousePosition.X), wy = (float)WorldY(LocalMousePosition.Y);
            // A purely horizontal wheel delta while zooming is selected does nothing.
            if (e.Delta.Y < 0) Zoom /= zoomr;
            else if (e.Delta.Y > 0) Zoom *= zoomr;
            else return;
            // Keeps the world point under the mouse fixed. Putting this Ax into Tx gives W -
            // (Zoom*wx - X + W - wx*Zoom) = X.
            Ax = (float)(-LocalMousePosition.X + Bounds.Width - wx * Zoom);
            Ay = (float)(LocalMousePosition.Y - wy * Zoom);
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Marks a line as absent with inset = -1, which Render checks before drawing.
        /// </summary>
        public static MyLine InvalidLine() => new MyLine { inset = -1 };

        /// <summary>
        /// Last pointer position seen by OnPointerMoved, used by the Alt hover pan; the flag stays
        /// false until the first move.
        /// </summary>
        Point _prevMovePos; bool _havePrevMove;

        // A trackpad two-finger scroll gives fractional or diagonal deltas, while a mouse wheel
        // gives whole clicks on one axis only.
        static bool LooksLikeTrackpad(Avalonia.Vector d)
            => d.X != 0 || Math.Abs(d.Y - Math.Round(d.Y)) > 0.001;

        // Pinch on the trackpad zooms around the mouse.
        void OnMagnify(object sender, PointerDeltaEventArgs e)
        {
            if (Sets == null) return;
            LocalMousePosition = e.GetPosition(this);
            // Uses the X component of the delta, falling back to Y when X is 0.
            double f = e.Delta.X != 0 ? e.Delta.X : e.Delta.Y;
            if (f == 0) return;
            float wx = (float)WorldX(LocalMousePosition.X), wy = (float)WorldY(LocalMousePosition.Y);
            float factor = (float)(1.0 + f);
            // The factor 1 + f is clamped to 0.2..5: f = 0.1 zooms in by 10 percent, while f =
            // -0.9 would give 0.1 and is raised to 0.2.
            if (factor < 0.2f) factor = 0.2f;
            if (factor > 5f) factor = 5f;
            Zoom *= factor;
            // Uses the same fixed-point rule as the wheel zoom, so the spot under the mouse stays
            // in place.
            Ax = (float)(-LocalMousePosition.X + Bounds.Width - wx * Zoom);
            Ay = (float)(LocalMousePosition.Y - wy * Zoom);
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Brushes and pens are shared; only per-set custom colours create new ones in Render.
        /// </summary>
        static readonly IBrush BrushPointsC = new SolidColorBrush(Avalonia.Media.Colors.Blue);
        static readonly IBrush BrushPointsR = new SolidColorBrush(Avalonia.Media.Color.FromRgb(130, 130, 130));
        static readonly IBrush BrushSelected = new SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 140, 0));
        static readonly IBrush BrushSetSelected = new SolidColorBrush(Avalonia.Media.Colors.Red);
        static readonly Pen PenLinesC = new(new SolidColorBrush(Avalonia.Media.Colors.Red));
        static readonly Pen PenLinesR = new(new SolidColorBrush(Avalonia.Media.Color.FromRgb(170, 110, 170)));
        static readonly Pen PenSignal = new(new SolidColorBrush(Avalonia.Media.Color.FromRgb(200, 170, 0)));
        static readonly Pen PenOrigin = new(new SolidColorBrush(Avalonia.Media.Colors.Green), 1.5);
        static readonly Pen PenRect = new(Brushes.Black);
        static readonly Pen PenCrop = new(new SolidColorBrush(Avalonia.Media.Colors.Red), 2);
        static readonly Pen PenHand = new(Brushes.Black, 2);
        static readonly Pen PenLineSelRed = new(new SolidColorBrush(Avalonia.Media.Colors.Red), 2.5);
        static readonly Pen PenLineSelYellow = new(new SolidColorBrush(Avalonia.Media.Color.FromRgb(220, 190, 0)), 2.5);
        static readonly Pen PenHighlight = new(new SolidColorBrush(Avalonia.Media.Color.FromRgb(0, 160, 0)), 1.5);
        static readonly Pen PenDim = new(Brushes.Black);
    }
}
