using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Velretix.Core;

namespace Velretix.App;

/// <summary>
/// Editing on the canvas: delete, the scan context menu, the tools popup and its tools, undo and
/// redo. Every edit pushes a Snapshot first and recomputes what it touched.
/// </summary>
public partial class MainWindow
{
    internal enum Tool { None, SelectLine, LinearDim, AngleDim, Crop }

    internal Tool tool;
    readonly List<(float x, float y)> toolClicks = new();
    readonly Stack<Snapshot> undo = new(), redo = new();
    internal readonly ContextMenu setMenu = new(), toolsMenu = new();
    MyLine picked = ScanCanvas.InvalidLine();
    float pickedX, pickedY;          // where the picked line's scan stood when the line was picked
    bool movingScan;                 // NumPerp/NumPar are being reset, not moved by the user

    static readonly (string name, uint argb)[] Colours =
    {
        ("Default", 0), ("Red", 0xFFFF0000), ("Green", 0xFF008000), ("Blue", 0xFF0000FF), ("Black", 0xFF000000), ("Orange", 0xFFFF8C00),
    };

    void InitEditing()
    {
        canvas.ManualDims = Array.Empty<StDimension>();
        canvas.ManualAngleDims = Array.Empty<StAngleDimension>();
        canvas.DeleteRequested = DeleteSelected;
        canvas.EscapePressed = EndTool;
        canvas.ImageHoverAllowed = () => tool == Tool.None;
        canvas.ToolLeftClick = ToolClick;
        canvas.ToolRightClick = (_, _) => { if (tool == Tool.None) return false; EndTool(); return true; };
        canvas.HoverWorld = (x, y) => { if (tool == Tool.SelectLine) { canvas.HighlightLine = NearestLine((float)x, (float)y); canvas.InvalidateVisual(); } };
        canvas.PointerReleased += (_, e) => { if (tool == Tool.Crop && canvas.HasCrop && e.InitialPressMouseButton == MouseButton.Left) ApplyCrop(); };

        var pointsColour = new MenuItem { Header = "Points Colour" };
        var linesColour = new MenuItem { Header = "Lines Colour" };
        foreach (var (name, argb) in Colours)
        {
            pointsColour.Items.Add(Item(name, () => EditSelectedScans(i => sets[i].colorPoints = unchecked((int)argb))));
            linesColour.Items.Add(Item(name, () => EditSelectedScans(i => sets[i].colorLines = unchecked((int)argb))));
        }
        foreach (var item in new[] { Item("Hide", () => EditSelectedScans(i => sets[i].visible = false)), Item("Delete", () => DeleteScans(SelectedScans().ToList())), pointsColour, linesColour })
            setMenu.Items.Add(item);
        foreach (var item in new[] { Item("Select Line", () => StartTool(Tool.SelectLine)), Item("Linear Dimension", () => StartTool(Tool.LinearDim)),
                                     Item("Angle Dimension", () => StartTool(Tool.AngleDim)), Item("Crop", () => StartTool(Tool.Crop)) })
            toolsMenu.Items.Add(item);
        canvas.ShowSetContextMenu = _ => setMenu.Open(canvas);
        canvas.ShowToolsPopup = _ => toolsMenu.Open(canvas);

        Ctl<Button>("BtnLineX").Click += (_, _) => LineToAxis(0);
        Ctl<Button>("BtnLineY").Click += (_, _) => LineToAxis(90);
        Ctl<NumericUpDown>("NumPerp").ValueChanged += (_, _) => MovePicked();
        Ctl<NumericUpDown>("NumPar").ValueChanged += (_, _) => MovePicked();
        Ctl<NumericUpDown>("NumIncrement").ValueChanged += (_, e) =>
            Ctl<NumericUpDown>("NumPerp").Increment = Ctl<NumericUpDown>("NumPar").Increment = e.NewValue ?? 1;
        Ctl<MenuItem>("MnuUndo").Click += (_, _) => Undo();
        Ctl<MenuItem>("MnuRedo").Click += (_, _) => Redo();
        // Before any control: a number box's own text undo must not take Ctrl+Z.
        AddHandler(KeyDownEvent, UndoKeys, RoutingStrategies.Tunnel);
    }

    static MenuItem Item(string header, Action act)
    {
        var mi = new MenuItem { Header = header };
        mi.Click += (_, _) => act();
        return mi;
    }

    void UndoKeys(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Z || !(e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))) return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) Redo(); else Undo();
        e.Handled = true;
    }

    // The canvas's keys (Delete, T, Escape, Enter) wherever the focus is, but in a text input.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Handled && FocusManager?.GetFocusedElement() is not TextBox) e.Handled = canvas.ProcessKey(e.Key);
    }

    Snapshot Snap() => new()
    {
        Sets = sets?.Select(s => s.Clone()).ToArray(),
        MDims = (StDimension[])canvas.ManualDims.Clone(),
        MAngles = (StAngleDimension[])canvas.ManualAngleDims.Clone(),
    };

    /// <summary>Keeps the state before an edit, so Undo can go back to it.</summary>
    void PushUndo()
    {
        undo.Push(Snap());
        redo.Clear();
        UndoMenus();
    }

    /// <summary>A new document: no undo steps and no picked line.</summary>
    void NewDocument()
    {
        undo.Clear();
        redo.Clear();
        UndoMenus();
        DropPicked();
    }

    // The picked line belongs to the scans as they were: an undo, a redo or a deleted scan drops it.
    void DropPicked()
    {
        picked = ScanCanvas.InvalidLine();
        Ctl<Panel>("MovePerpPanel").IsVisible = false;
        Ctl<Button>("BtnLineX").IsEnabled = Ctl<Button>("BtnLineY").IsEnabled = false;
    }

    void UndoMenus()
    {
        Ctl<MenuItem>("MnuUndo").IsEnabled = undo.Count > 0;
        Ctl<MenuItem>("MnuRedo").IsEnabled = redo.Count > 0;
    }

    internal void Undo() => Step(undo, redo);
    internal void Redo() => Step(redo, undo);

    void Step(Stack<Snapshot> from, Stack<Snapshot> to)
    {
        if (from.Count == 0) return;
        to.Push(Snap());
        var s = from.Pop();
        sets = canvas.Sets = s.Sets;
        canvas.ManualDims = s.MDims;
        canvas.ManualAngleDims = s.MAngles;
        ScansReplaced();
        UndoMenus();
    }

    // The scans were replaced: no selection, tool or picked line is left from the old ones.
    void ScansReplaced()
    {
        canvas.SelectedSetIndex = -1;
        canvas.SelectedSetIndices?.Clear();
        EndTool();
        DropPicked();
        Recompute();
        FillScanList();
    }

    void EditSelectedScans(Action<int> edit)
    {
        var selected = SelectedScans().ToList();
        if (selected.Count == 0) return;
        PushUndo();
        selected.ForEach(edit);
        FillScanList();
        canvas.InvalidateVisual();
    }

    /// <summary>
    /// Delete: the selected points leave their scans' readings; with no point selected, the
    /// selected scans are removed.
    /// </summary>
    internal void DeleteSelected()
    {
        if (sets == null) return;
        if (canvas.CountSelected() == 0) { DeleteScans(SelectedScans().ToList()); return; }
        PushUndo();
        RemoveReadings((i, p) => p.selected);
        Status(T("Selected points deleted."));
    }

    // Removes from each scan's readings those whose corrected point matches.
    void RemoveReadings(Func<int, MyPoint, bool> remove)
    {
        for (int i = 1; i < sets.Length; i++)
        {
            if (sets[i].pc == null) continue;
            var gone = sets[i].pc.Where(p => remove(i, p)).Select(p => p.indPoint).ToHashSet();
            sets[i].R = sets[i].R.Where((_, k) => !gone.Contains(k)).ToArray();
        }
        Recompute();
        canvas.SelectionChanged?.Invoke(canvas.CountSelected());
    }

    void DeleteScans(List<int> scans)
    {
        if (sets == null || scans.Count == 0) return;
        PushUndo();
        sets = canvas.Sets = sets.Where((_, i) => !scans.Contains(i)).ToArray();
        ScansReplaced();
        Status(T("{0} scans deleted.", scans.Count));
    }

    internal void StartTool(Tool t)
    {
        EndTool();
        tool = t;
        canvas.CropMode = t == Tool.Crop;
        Status(T(t switch
        {
            Tool.SelectLine => "Click a traced line.",
            Tool.LinearDim => "Click the two ends of the dimension.",
            Tool.AngleDim => "Click the corner, then a point on each arm.",
            _ => "Drag the crop box.",
        }));
    }

    /// <summary>Ends the tool under way and clears its highlight, markers and crop box.</summary>
    internal void EndTool()
    {
        tool = Tool.None;
        toolClicks.Clear();
        canvas.CropMode = canvas.HasCrop = false;
        canvas.RedMarkers = null;
        canvas.HighlightLine = ScanCanvas.InvalidLine();
        canvas.InvalidateVisual();
    }

    bool ToolClick(float x, float y)
    {
        switch (tool)
        {
            case Tool.SelectLine:
                var line = NearestLine(x, y);
                if (line.inset == -1) return true;
                PickLine(line);
                tool = Tool.None;
                return true;
            case Tool.LinearDim:
            case Tool.AngleDim:
                toolClicks.Add((x, y));
                canvas.RedMarkers = toolClicks.Select(c => (c.x, c.y, 4f)).ToArray();
                if (tool == Tool.LinearDim && toolClicks.Count == 2) AddLinearDim();
                if (tool == Tool.AngleDim && toolClicks.Count == 3) AddAngleDim();
                canvas.InvalidateVisual();
                return true;
            default:
                return false;
        }
    }

    void AddLinearDim()
    {
        PushUndo();
        var d = new StDimension();
        Geometry.BuildDimensionFromPoints(ref d, toolClicks[0].x, toolClicks[0].y, toolClicks[1].x, toolClicks[1].y);
        canvas.ManualDims = canvas.ManualDims.Append(d).ToArray();
        Ctl<CheckBox>("ChkManualDims").IsChecked = true;
        EndTool();
    }

    void AddAngleDim()
    {
        PushUndo();
        var a = new StAngleDimension
        {
            isManual = true, xc = toolClicks[0].x, yc = toolClicks[0].y,
            p1 = new MyPoint { X = toolClicks[1].x, Y = toolClicks[1].y },
            p2 = new MyPoint { X = toolClicks[2].x, Y = toolClicks[2].y },
        };
        canvas.ManualAngleDims = canvas.ManualAngleDims.Append(a).ToArray();
        Ctl<CheckBox>("ChkManualDims").IsChecked = true;
        EndTool();
    }

    // The manual dimension texts follow the unit.
    void RelabelManualDims()
    {
        for (int i = 0; i < canvas.ManualDims?.Length; i++)
        {
            ref var d = ref canvas.ManualDims[i];
            Geometry.BuildDimensionFromPoints(ref d, d.p1.X, d.p1.Y, d.p2.X, d.p2.Y);
        }
    }

    /// <summary>Crop: the points outside the box leave the visible scans; the box stays drawn.</summary>
    void ApplyCrop()
    {
        PushUndo();
        float x1 = canvas.CropX1, x2 = canvas.CropX2, y1 = canvas.CropY1, y2 = canvas.CropY2;
        RemoveReadings((i, p) => sets[i].visible && (p.X < x1 || p.X > x2 || p.Y < y1 || p.Y > y2));
        tool = Tool.None;
        canvas.CropMode = false;
        Status(T("Points outside the box removed."));
    }

    // The traced line of a visible scan nearest to (x, y), within 30 px; inset is its scan.
    MyLine NearestLine(float x, float y)
    {
        var best = ScanCanvas.InvalidLine();
        double min = 30 / canvas.Zoom;
        for (int i = 1; sets != null && i < sets.Length; i++)
        {
            if (!sets[i].visible || sets[i].LinesC == null) continue;
            foreach (var l in sets[i].LinesC.Where(l => l.last > l.first))
            {
                double dx = l.x2 - l.x1, dy = l.y2 - l.y1, len2 = dx * dx + dy * dy;
                double t = len2 > 0 ? Math.Clamp(((x - l.x1) * dx + (y - l.y1) * dy) / len2, 0, 1) : 0;
                double d = Geometry.Distance(x, y, (float)(l.x1 + t * dx), (float)(l.y1 + t * dy));
                if (d < min) { min = d; best = l; best.inset = i; }
            }
        }
        return best;
    }

    void PickLine(MyLine line)
    {
        picked = canvas.HighlightLine = line;
        pickedX = sets[line.inset].mvx;
        pickedY = sets[line.inset].mvy;
        canvas.SelectedSetIndex = line.inset;
        SelectOnly(line.inset);
        Ctl<Button>("BtnLineX").IsEnabled = Ctl<Button>("BtnLineY").IsEnabled = true;
        Ctl<Panel>("MovePerpPanel").IsVisible = true;
        movingScan = true;
        Ctl<NumericUpDown>("NumPerp").Value = Ctl<NumericUpDown>("NumPar").Value = 0;
        movingScan = false;
        canvas.InvalidateVisual();
    }

    /// <summary>Turns the picked line's scan about its scanner by the smallest angle that lays the line along axis (0 X, 90 Y).</summary>
    internal void LineToAxis(double axis)
    {
        int s = picked.inset;
        if (sets == null || s < 1 || s >= sets.Length) return;
        double ang = Math.Atan2(picked.y2 - picked.y1, picked.x2 - picked.x1) * 180 / Math.PI;
        double turn = Math.IEEERemainder(axis - ang, 180);
        PushUndo();
        sets[s].th += (float)turn;
        Recompute();
        // The picked line turned with its scan about the scanner.
        MyPoint End(float px, float py) => Geometry.RotatePoint(new MyPoint { X = px, Y = py }, new MyPoint { X = sets[s].mvx, Y = sets[s].mvy }, (float)turn);
        var p1 = End(picked.x1, picked.y1);
        var p2 = End(picked.x2, picked.y2);
        var line = Geometry.BuildLineFrom2Points(p1, p2);
        line.inset = s;
        PickLine(line);
    }

    /// <summary>Moves the picked line's scan across (NumPerp) and along (NumPar) that line from where it stood when picked.</summary>
    void MovePicked()
    {
        int s = picked.inset;
        if (movingScan || sets == null || s < 1 || s >= sets.Length) return;
        double perp = (double)(Ctl<NumericUpDown>("NumPerp").Value ?? 0) / AppRuntimeState.gbUnitsDivision;
        double par = (double)(Ctl<NumericUpDown>("NumPar").Value ?? 0) / AppRuntimeState.gbUnitsDivision;
        double len = Geometry.Distance(picked.x1, picked.y1, picked.x2, picked.y2);
        if (len == 0) return;
        double ux = (picked.x2 - picked.x1) / len, uy = (picked.y2 - picked.y1) / len;
        PushUndo();
        sets[s].mvx = (float)(pickedX + par * ux - perp * uy);
        sets[s].mvy = (float)(pickedY + par * uy + perp * ux);
        canvas.HighlightLine = picked;
        canvas.HighlightLine.x1 += sets[s].mvx - pickedX; canvas.HighlightLine.x2 += sets[s].mvx - pickedX;
        canvas.HighlightLine.y1 += sets[s].mvy - pickedY; canvas.HighlightLine.y2 += sets[s].mvy - pickedY;
        Recompute();
    }
}
