/*
 * Sets up the headless Avalonia application for every test and gives the window tests their shared
 * helpers. TestApp points the configuration folder at a temporary one before the app is built, so
 * the settings and DXF options that tests write stay inside the run. EditingTests and ProjectTests
 * use Open, Ctl, Canvas and Click through using static; Click picks the routed event from the
 * control's name. The tests here cover opening and importing session files, recent files,
 * visibility and filter options, units, the scan list with rotation, and DXF export with the saved
 * DXF settings.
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

[assembly: AvaloniaTestApplication(typeof(Velretix.Tests.TestApp))]

namespace Velretix.Tests;

public class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Settings and dxfsettings.txt go to a folder of the test run, not the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        // With UseHeadlessDrawing off, the headless platform renders through Skia.
        return AppBuilder.Configure<Velretix.App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

public class WindowTests
{
    /// <summary>
    /// A null path opens the example room, and the test fails here if the open does not succeed.
    /// </summary>
    internal static MainWindow Open(string path = null)
    {
        var w = new MainWindow();
        w.Show();
        Assert.True(w.OpenTxt(path ?? CoreTests.RoomFile));
        // The file was opened before the first layout: fit the drawing to the laid-out canvas.
        Canvas(w).ZoomAll();
        return w;
    }

    // The example session in a folder of its own, to import or delete.
    static string CopyOfRoom()
    {
        var copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, "copy.txt");
        File.Copy(CoreTests.RoomFile, copy);
        return copy;
    }

    internal static T Ctl<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;
    internal static ScanCanvas Canvas(Window w) => Ctl<ScanCanvas>(w, "Canvas");
    /// <summary>
    /// Names starting with Mnu get MenuItem's Click event and all others get Button's, so control
    /// names must keep that prefix.
    /// </summary>
    internal static void Click(Window w, string name) => Ctl<Control>(w, name).RaiseEvent(new RoutedEventArgs(name.StartsWith("Mnu") ? MenuItem.ClickEvent : Button.ClickEvent));
    static string Status(Window w) => Ctl<TextBlock>(w, "TxtStatus").Text!;

    [AvaloniaFact]
    public void OpenShowsTheScansListsThemAndAddsARecentFile()
    {
        var w = new MainWindow();
        w.Show();
        // A fresh window shows the start help until a file is opened.
        Assert.True(Ctl<Border>(w, "HelpOverlay").IsVisible);
        Assert.False(string.IsNullOrEmpty(Ctl<SelectableTextBlock>(w, "TxtStartHelp").Text));

        // Import with nothing open opens the file, its units too.
        Assert.True(w.OpenTxt(CoreTests.RoomFile, true));

        Assert.Equal(3, Canvas(w).Sets.Length);
        Assert.Equal(4, Canvas(w).Sets[1].LinesC!.Length);
        Assert.Equal(2, Ctl<StackPanel>(w, "ScanList").Children.Count);
        Assert.True(Ctl<MenuItem>(w, "MnuExportDxf").IsEnabled);
        Assert.False(Ctl<Border>(w, "HelpOverlay").IsVisible);
        // The unit comes from the file's header, which is cm for the room.
        Assert.Equal("Units : cm", Ctl<TextBlock>(w, "LblUnits").Text);
        Assert.StartsWith("room.txt: 2 scans", Status(w));
        // The opened file heads the recent list.
        Assert.Equal(CoreTests.RoomFile, Ctl<MenuItem>(w, "MnuRecent").Items.OfType<MenuItem>().First().Header);
    }

    [AvaloniaFact]
    public void AFileThatIsNotASessionLeavesTheWindowAsItWas()
    {
        var w = Open();
        var sets = Canvas(w).Sets;
        // GetTempFileName creates an empty file.
        var empty = Path.GetTempFileName();
        var prose = Path.GetTempFileName();
        File.WriteAllText(prose, "Shopping list\nmilk\n");

        // Both open and import refuse a file that is not a session.
        Assert.False(w.OpenTxt(empty));
        Assert.False(w.OpenTxt(prose, true));

        // The same array instance shows nothing was replaced, not even by an equal copy.
        Assert.Same(sets, Canvas(w).Sets);
        Assert.Contains("not a scanner session", Status(w));
        Assert.Equal("Units : cm", Ctl<TextBlock>(w, "LblUnits").Text);
    }

    [AvaloniaFact]
    public void ImportAppendsScansAndAMissingRecentFileIsDropped()
    {
        var w = Open();
        var copy = CopyOfRoom();
        Assert.True(w.OpenTxt(copy, true));

        // Imported scans are numbered on from the two already there.
        Assert.Equal(new[] { "Scan 1", "Scan 2", "Scan 3", "Scan 4" }, Canvas(w).Sets.Skip(1).Select(s => s.name));
        Assert.Equal(4, Ctl<StackPanel>(w, "ScanList").Children.Count);
        // Points name the scan they now stand in.
        Assert.All(Canvas(w).Sets[4].pc!, p => Assert.Equal(4, p.inset));

        File.Delete(copy);
        // Opening a recent file that no longer exists removes it from the list and says so.
        w.OpenRecent(copy);
        Assert.DoesNotContain(Ctl<MenuItem>(w, "MnuRecent").Items.OfType<MenuItem>(), i => (string)i.Header! == copy);
        Assert.Contains("no longer exists", Status(w));
    }

    [AvaloniaFact]
    public void VisibilityBoxesSetTheCanvasAndApplyRecomputesWithTheFilters()
    {
        var w = Open();
        // The boxes set the canvas at once, without Apply.
        Ctl<CheckBox>(w, "ChkRaw").IsChecked = true;
        Ctl<CheckBox>(w, "ChkTraced").IsChecked = false;
        Assert.True(Canvas(w).ShowRaw);
        Assert.False(Canvas(w).ShowTraced);

        Ctl<CheckBox>(w, "ChkLongShot").IsChecked = true;
        // 300 cm is 3000 mm, the bound on dist in the check below.
        Ctl<NumericUpDown>(w, "NumLongShotLimit").Value = 300; // cm
        Click(w, "BtnApply");

        Assert.All(Canvas(w).Sets.Skip(1), s => Assert.All(s.pc!, p => Assert.True(p.dist <= 3000)));
        // Scan 2 had 180 points, so some of them lay beyond 3000 mm.
        Assert.True(Canvas(w).Sets[2].pc!.Length < 180);
    }

    [AvaloniaFact]
    public void UnitsChangeTheLabelTheDimensionTextsAndTheCoordinates()
    {
        var w = Open();
        Click(w, "MnuUnitM");

        Assert.Equal("Units : m", Ctl<TextBlock>(w, "LblUnits").Text);
        // The 6000 mm wall reads 6.000 in m.
        Assert.Contains(Canvas(w).Sets[1].DimC!, d => d.text == "6.000");
        Assert.True(Ctl<MenuItem>(w, "MnuUnitM").IsChecked);
        // 1500 and 250 mm show as 1.500 and 0.250, with the unit after them.
        Canvas(w).PositionChanged(1500, 250);
        Assert.Equal("X: 1.500  Y: 0.250 m", Ctl<TextBlock>(w, "TxtCoords").Text);
    }

    [AvaloniaFact]
    public void ScanListSelectsAddsRangesAndRotationTurnsTheSelectedScans()
    {
        var w = Open();
        var copy = CopyOfRoom();
        w.OpenTxt(copy, true);
        var c = Canvas(w);

        w.SelectScan(1, KeyModifiers.None);
        // Shift adds the range from the previous pick, 1 through 3.
        w.SelectScan(3, KeyModifiers.Shift);
        Assert.Equal(new[] { 1, 2, 3 }, c.SelectedSetIndices.Order());
        // Ctrl toggles scan 2 out of the selection.
        w.SelectScan(2, KeyModifiers.Control);
        Assert.Equal(new[] { 1, 3 }, c.SelectedSetIndices.Order());
        // A plain pick leaves only that scan selected.
        w.SelectScan(2, KeyModifiers.None);
        Assert.Equal(2, c.SelectedSetIndex);
        Assert.Equal(new[] { 2 }, c.SelectedSetIndices);

        var before = c.Sets[2].pc![0];
        Click(w, "BtnRotP90");

        // 32 + 90 = 122, while scan 1 keeps 37.
        Assert.Equal(122f, c.Sets[2].th);
        var after = c.Sets[2].pc![0];
        // Turned +90 degrees about the scanner at (2000, 1500).
        Assert.Equal(2000 - (before.Y - 1500), after.X, 0.5);
        Assert.Equal(1500 + (before.X - 2000), after.Y, 0.5);
        Assert.Equal(37f, c.Sets[1].th);

        // A Ctrl click on a scan on the canvas adds it, as on its row.
        var at = c.TranslatePoint(c.WorldToScreen(c.Sets[1].mvx, c.Sets[1].mvy), w)!.Value;
        w.MouseDown(at, MouseButton.Left, RawInputModifiers.Control);
        w.MouseUp(at, MouseButton.Left, RawInputModifiers.Control);
        Assert.Equal(new[] { 1, 2 }, c.SelectedSetIndices.Order());
    }

    [AvaloniaFact]
    public void ExportWritesTheVisibleScansWithTheDxfSettings()
    {
        var w = Open();
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The app shows whole mm; the export to m keeps its own decimal places.
        Click(w, "MnuUnitMm");
        Ctl<CheckBox>(w, "ChkScannerPos").IsChecked = true;
        ((CheckBox)((DockPanel)Ctl<StackPanel>(w, "ScanList").Children[0]).Children[0]).IsChecked = false;

        // Each export uses the DXF settings saved just before it.
        MainWindow.SaveDxfSettings(new DXFExportOptions { DefaultUnit = "mm", ExportPointsAs = 2 });
        w.ExportDxf(Path.Combine(dir, "mm.dxf"));
        MainWindow.SaveDxfSettings(new DXFExportOptions { DefaultUnit = "m", ExportPointsAs = 2 });
        w.ExportDxf(Path.Combine(dir, "m.dxf"));

        var mm = File.ReadAllText(Path.Combine(dir, "mm.dxf"));
        var m = File.ReadAllText(Path.Combine(dir, "m.dxf"));
        Assert.Contains("2DS_ORIGIN", mm);
        Assert.Contains("Scan_2-", mm);
        Assert.DoesNotContain("Scan_1-", mm);
        // The scanner of the exported scan, negated on output, in mm and then in m.
        Assert.Contains("\r\n10\r\n-2000\r\n20\r\n-1500\r\n", mm);
        Assert.Contains("\r\n10\r\n-2\r\n20\r\n-1.5\r\n", m);
        Assert.Contains("exported to", Status(w));
    }
}
