/*
 * Drives a headless MainWindow through mouse, key and menu input to check editing on the canvas.
 * The tests cover selecting and deleting points, hiding, colouring and deleting scans, cropping,
 * turning a scan onto a picked line and moving it, and placing dimensions. Each test opens the
 * example room through WindowTests.Open, and most of them follow the edits through Undo and Redo.
 * World coordinates in mm are turned into window points, so the clicks land on known walls of the
 * 6000 by 4000 room.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Velretix.App;
using Velretix.Core;
using Xunit;
using static Velretix.Tests.WindowTests;

namespace Velretix.Tests;

public class EditingTests
{
    // A world point as a window point, for the headless mouse.
    static Point At(MainWindow w, float x, float y) => Canvas(w).TranslatePoint(Canvas(w).WorldToScreen(x, y), w)!.Value;

    /// <summary>
    /// The move through the midpoint gives the canvas a movement with the button held down between
    /// the press and the release.
    /// </summary>
    static void Drag(MainWindow w, MouseButton b, Point from, Point to)
    {
        w.MouseMove(from);
        w.MouseDown(from, b);
        w.MouseMove(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
        w.MouseMove(to);
        w.MouseUp(to, b);
    }

    /// <summary>
    /// Raising Click directly runs the item's handler without opening its menu.
    /// </summary>
    static void Pick(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Counts the corrected points of all scans, skipping index 0.
    /// </summary>
    static int Points(MainWindow w) => Canvas(w).Sets.Skip(1).Sum(s => s.pc!.Length);

    [AvaloniaFact]
    public void RightDragSelectsPointsDeleteRemovesThemAndUndoRedoStep()
    {
        var w = Open();
        int before = Points(w);
        // The east wall (x = 6000) between y = 1000 and 3000.
        Drag(w, MouseButton.Right, At(w, 6040, 1000), At(w, 5800, 3000));
        int selected = Canvas(w).CountSelected();
        // The range is loose, since the count depends on the point spacing along 2000 mm of wall.
        Assert.InRange(selected, 10, 100);
        Assert.Equal($"{selected} points selected", Ctl<TextBlock>(w, "TxtStatus").Text);

        // Delete reaches the canvas with the focus elsewhere.
        Ctl<CheckBox>(w, "ChkRaw").Focus();
        w.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);

        Assert.Equal(before - selected, Points(w));
        // Selecting is no undo step: after one Undo the menu item is off again, so the delete was
        // the only step.
        Assert.True(Ctl<MenuItem>(w, "MnuUndo").IsEnabled);
        w.Undo();
        Assert.Equal(before, Points(w));
        Assert.False(Ctl<MenuItem>(w, "MnuUndo").IsEnabled);
        w.Redo();
        Assert.Equal(before - selected, Points(w));
        Assert.False(Ctl<MenuItem>(w, "MnuRedo").IsEnabled);

        // A right click picks no point of a hidden scan.
        Canvas(w).Sets[1].visible = false;
        var hidden = Canvas(w).Sets[1].pc![0];
        // A drag that starts and ends on the same point acts as a click.
        Drag(w, MouseButton.Right, At(w, hidden.X, hidden.Y), At(w, hidden.X, hidden.Y));
        Assert.DoesNotContain(Canvas(w).Sets[1].pc!, p => p.selected);
    }

    [AvaloniaFact]
    public void DeleteWithAScanSelectedRemovesTheScanAndTheContextMenuActsOnIt()
    {
        var w = Open();
        w.SelectScan(2, KeyModifiers.None);
        // Items[3] of the scan context menu is the colour submenu, and Items[0] hides the scan.
        var colours = (MenuItem)w.setMenu.Items[3]!;
        Pick(colours.Items.OfType<MenuItem>().Single(i => (string)i.Header! == "Green"));
        // Green is ARGB 0xFF008000.
        Assert.Equal(unchecked((int)0xFF008000), Canvas(w).Sets[2].colorLines);
        Pick((MenuItem)w.setMenu.Items[0]!);
        Assert.False(Canvas(w).Sets[2].visible);

        w.SelectScan(1, KeyModifiers.None);
        Canvas(w).ProcessKey(Key.Delete);

        // The remaining scan moves to index 1 and keeps its name, Scan 2.
        Assert.Equal(2, Canvas(w).Sets.Length);
        Assert.Single(Ctl<StackPanel>(w, "ScanList").Children);
        Assert.Equal("Scan 2", Canvas(w).Sets[1].name);
        // The three undos reverse the delete, the hide and the colour in turn; colorLines 0 is the
        // scan's colour before any pick.
        w.Undo(); w.Undo(); w.Undo();
        Assert.Equal((3, true, 0), (Canvas(w).Sets.Length, Canvas(w).Sets[2].visible, Canvas(w).Sets[2].colorLines));
    }

    [AvaloniaFact]
    public void CropRemovesThePointsOutsideTheBoxUntilEscape()
    {
        var w = Open();
        // Items[3] of the Tools menu starts cropping.
        Pick((MenuItem)w.toolsMenu.Items[3]!);
        int before = Points(w);
        // A click with a little jitter is no box.
        Drag(w, MouseButton.Left, At(w, 3000, 2000), At(w, 3000, 2000) + new Point(2, 2));
        Assert.Equal(before, Points(w));
        // The box runs from beyond the east wall and below y 0 to the middle of the room, so only
        // points with x ≥ 3000 and y ≤ 2000 stay.
        Drag(w, MouseButton.Left, At(w, 6040, -40), At(w, 3000, 2000));

        Assert.All(Canvas(w).Sets.Skip(1).SelectMany(s => s.pc!), p => Assert.True(p.X >= 3000 && p.Y <= 2000));
        Assert.True(Canvas(w).HasCrop);
        Canvas(w).ProcessKey(Key.Escape);
        Assert.False(Canvas(w).HasCrop);
    }

    [AvaloniaFact]
    public void SelectLinePutsItOnTheXAxisAndMovePerpMovesTheScan()
    {
        var w = Open();
        var c = Canvas(w);
        // Turning scan 1 by 10 degrees and applying takes its east wall off the vertical.
        c.Sets[1].th += 10;
        Click(w, "BtnApply");
        // The east wall is the line with the largest x1 + x2.
        var east = c.Sets[1].LinesC!.OrderBy(l => -(l.x1 + l.x2)).First();

        // Items[0] of the Tools menu picks a line.
        Pick((MenuItem)w.toolsMenu.Items[0]!);
        var mid = At(w, (east.x1 + east.x2) / 2, (east.y1 + east.y2) / 2);
        w.MouseMove(mid);
        // Hovering highlights the line, and inset names the scan it belongs to.
        Assert.Equal(1, c.HighlightLine.inset);
        w.MouseDown(mid, MouseButton.Left);
        w.MouseUp(mid, MouseButton.Left);
        Assert.True(Ctl<StackPanel>(w, "MovePerpPanel").IsVisible);
        Assert.Equal(1, c.SelectedSetIndex);

        Click(w, "BtnLineX");
        // The wall now lies at 90 + 10 = 100 degrees, so 80 more puts it along X: th goes from 37
        // to 47 to 127.
        Assert.Equal(37f + 10 + 80, c.Sets[1].th, 1);
        Assert.Contains(c.Sets[1].LinesC!, l => Math.Abs(l.y2 - l.y1) < 1 && Math.Abs(l.x2 - l.x1) > 2000);

        var (x, y) = (c.Sets[1].mvx, c.Sets[1].mvy);
        Ctl<NumericUpDown>(w, "NumPerp").Value = 50; // cm, across a line along X
        // 50 cm is 500 mm, all of it across the line, so mvy moves and mvx stays.
        Assert.Equal(500, Math.Abs(c.Sets[1].mvy - y), 1);
        Assert.Equal(x, c.Sets[1].mvx, 1);
        // Ctrl+Z in the number box is the window's Undo, and it drops the picked line.
        Ctl<NumericUpDown>(w, "NumPerp").Focus();
        w.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Equal(y, c.Sets[1].mvy);
        Assert.False(Ctl<StackPanel>(w, "MovePerpPanel").IsVisible);
        Assert.False(Ctl<Button>(w, "BtnLineX").IsEnabled);
    }

    [AvaloniaFact]
    public void DimensionsAddWithTheirClicksFollowTheUnitAndARightClickCancels()
    {
        var w = Open();
        var c = Canvas(w);
        w.StartTool(MainWindow.Tool.LinearDim);
        // While a dimension tool runs, hovering over images is off.
        Assert.False(c.ImageHoverAllowed());
        c.ToolLeftClick(0, 0);
        Assert.Single(c.RedMarkers);
        // The right click returns true and ends the tool without a dimension, so the next left
        // click returns false.
        Assert.True(c.ToolRightClick(10, 10));
        Assert.Null(c.RedMarkers);
        Assert.Empty(c.ManualDims);
        Assert.False(c.ToolLeftClick(0, 0));

        w.StartTool(MainWindow.Tool.LinearDim);
        c.ToolLeftClick(0, 0);
        c.ToolLeftClick(0, 2500);
        w.StartTool(MainWindow.Tool.AngleDim);
        c.ToolLeftClick(0, 0);
        c.ToolLeftClick(1000, 0);
        c.ToolLeftClick(0, 1000);

        // The unit is cm here, so 2500 mm reads 250.0.
        Assert.Equal("250.0", Assert.Single(c.ManualDims).text);
        Assert.True(Assert.Single(c.ManualAngleDims).isManual);
        Assert.True(c.ShowManualDims);
        Click(w, "MnuUnitM");
        // Manual dimensions are rewritten when the unit changes, unlike one built directly with
        // BuildDimensionFromPoints.
        Assert.Equal("2.500", c.ManualDims[0].text);
        // The last step, the angle dimension, is undone first.
        w.Undo();
        Assert.Empty(c.ManualAngleDims);
    }
}
