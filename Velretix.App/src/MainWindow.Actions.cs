/*
 * Main window behaviour: menu items, Visibility boxes, buttons and canvas callbacks are wired to
 * methods that take a file path, so the pickers and Recent Files both end in OpenTxt and
 * ExportDxf. A session is read through ScanPipeline into sets, which either replaces the open
 * document or is appended to it; slot 0 of sets is never treated as a scan (loops start at 1 and
 * export puts a default entry there). Any change to filters, rotation or units ends in Recompute,
 * which rebuilds every scan in a fixed order and redraws. The selection lives on the canvas, and
 * the scan list rows mirror it through MarkScanRows. Recent files and the DXF options are written
 * to files under SettingsFolder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Velretix.Core;

namespace Velretix.App;

/// <summary>
/// The window's behaviour: it joins the controls that InitializeComponent builds. The choice of a
/// file (StorageProvider) is kept apart from the work done on a path, so the menu, Recent Files
/// and the tests share the path methods.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Where the settings and dxfsettings.txt live, as Dxf2007 reads them.</summary>
    public static string SettingsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "2DScannerEditor");

    // The Visibility boxes and the canvas flag each one sets.
    static readonly (string box, Action<ScanCanvas, bool> set)[] VisibilityBoxes =
    {
        ("ChkRaw", (c, v) => c.ShowRaw = v), ("ChkCorrected", (c, v) => c.ShowCorrected = v),
        ("ChkPoints", (c, v) => c.ShowPoints = v), ("ChkSignal", (c, v) => c.ShowSignal = v),
        ("ChkTraced", (c, v) => c.ShowTraced = v), ("ChkMaxDev", (c, v) => c.ShowMaxDev = v),
        ("ChkScannerPos", (c, v) => c.ShowScannerPos = v), ("ChkNotes", (c, v) => c.ShowNotes = v),
        ("ChkMedia", (c, v) => c.ShowMedia = v), ("ChkDims", (c, v) => c.ShowAutoDims = v),
        ("ChkManualDims", (c, v) => c.ShowManualDims = v),
    };

    /// <summary>
    /// Maps the unit division (the factor applied to millimetres) to its unit name; after a read,
    /// the file's division is looked up here. Keys are floats compared exactly, and a division not
    /// in the table gives "mm".
    /// </summary>
    static readonly Dictionary<float, string> UnitNames = new()
    {
        [1f] = "mm", [0.1f] = "cm", [0.001f] = "m", [0.03937008f] = "inch",
    };

    readonly ScanCanvas canvas;
    /// <summary>
    /// Null until a session is opened; methods that use it check for null first.
    /// </summary>
    SetsOfData[] sets;
    bool vertical;
    string txtPath;
    string units = "mm";
    /// <summary>
    /// Anchor for Shift or Range selection; -1 means no anchor, and then a range click falls back
    /// to a multi or single click.
    /// </summary>
    int lastScan = -1;
    bool leftRelease;                // the last button released was the left one
    readonly List<string> recentFiles = new();

    public MainWindow()
    {
        InitializeComponent(null, this);
        canvas = Ctl<ScanCanvas>("Canvas");

        Ctl<Button>("BtnHelpClose").Click += (_, _) => Ctl<Border>("HelpOverlay").IsVisible = false;
        Ctl<MenuItem>("MnuStartHelp").Click += (_, _) => Ctl<Border>("HelpOverlay").IsVisible = true;

        // PickTxt gives null when the picker is cancelled, and then nothing is opened.
        Ctl<MenuItem>("MnuOpen").Click += async (_, _) => { if (await PickTxt("Open TXT") is { } p) OpenTxt(p); };
        Ctl<MenuItem>("MnuImport").Click += async (_, _) => { if (await PickTxt("Import TXT") is { } p) OpenTxt(p, true); };
        Ctl<MenuItem>("MnuExportDxf").Click += async (_, _) =>
        {
            var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Visible to DXF", DefaultExtension = "dxf",
                FileTypeChoices = new[] { new FilePickerFileType("DXF") { Patterns = new[] { "*.dxf" } } }
            });
            // A file without a local path is not exported.
            if (f?.TryGetLocalPath() is { } p) ExportDxf(p);
        };
        Ctl<MenuItem>("MnuExit").Click += (_, _) => Close();
        Ctl<MenuItem>("MnuDxfSettings").Click += (_, _) => ShowDxfSettings();

        // Each flag is set once from the box's initial state, so the canvas matches the boxes
        // before any box changes.
        foreach (var (box, set) in VisibilityBoxes)
        {
            var cb = Ctl<CheckBox>(box);
            set(canvas, cb.IsChecked == true);
            cb.IsCheckedChanged += (_, _) => { set(canvas, cb.IsChecked == true); canvas.InvalidateVisual(); };
        }
        // Ticking the box goes through its handler above, which sets ShowPoints and redraws.
        canvas.ForcePointsVisible = () => Ctl<CheckBox>("ChkPoints").IsChecked = true;

        // An undo step is kept only when a document is open; Recompute returns at once without
        // one.
        Ctl<Button>("BtnApply").Click += (_, _) => { if (sets != null) PushUndo(); Recompute(); };
        Ctl<Button>("BtnRotM90").Click += (_, _) => RotateSelected(-90);
        Ctl<Button>("BtnRotP90").Click += (_, _) => RotateSelected(90);
        foreach (var u in new[] { "Mm", "Cm", "M", "Inch" })
        {
            var item = Ctl<MenuItem>("MnuUnit" + u);
            // The menu header text is the unit passed on, so it must be a name that UnitNames and
            // ApplyUnits use.
            item.Click += (_, _) => SetUnits((string)item.Header);
        }

        // The canvas reports millimetres; InUnits converts them to the current unit.
        canvas.PositionChanged = (x, y) => Ctl<TextBlock>("TxtCoords").Text =
            $"X: {InUnits(x)}  Y: {InUnits(y)} {units}";
        canvas.PropertiesChanged = s => Ctl<TextBox>("TxtProps").Text = s;
        canvas.SelectionChanged = n => Status(T("{0} points selected", n));
        canvas.ImageShownChanged = p => Status(p);
        // A left click on a scan follows the rules of a click on its row; a right drag or Escape selects one scan or none.
        canvas.SetSelectedChanged = s => { if (s > 0 && leftRelease) SelectScan(s, canvas.LastClickModifiers); else SelectOnly(s); };
        // Tunnel routing runs this at the window before the release reaches the canvas, and
        // handledEventsToo keeps it running when a control handles the release, so leftRelease
        // always reflects the latest release.
        AddHandler(PointerReleasedEvent, (_, e) => leftRelease = e.InitialPressMouseButton == MouseButton.Left, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        InitEditing();
        // Applies the saved settings (or the defaults): units, recent files, language.
        InitProject();
    }

    T Ctl<T>(string name) where T : Control => this.FindControl<T>(name);

    void Status(string s) => Ctl<TextBlock>("TxtStatus").Text = s;

    /// <summary>
    /// Millimetres times the division, with a fixed number of decimals: 1250 mm with division 0.001
    /// and 2 places gives "1.25".
    /// </summary>
    string InUnits(double mm) => (mm * AppRuntimeState.gbUnitsDivision)
        .ToString("F" + AppRuntimeState.DecimalPlaces, CultureInfo.InvariantCulture);

    async System.Threading.Tasks.Task<string> PickTxt(string title)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            FileTypeFilter = new[] { new FilePickerFileType("Scanner TXT") { Patterns = new[] { "*.txt" } } }
        });
        // Only the first file picked is used; null when nothing was picked or the file has no
        // local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>The Filters panel as the pipeline takes it; TimeRead is the read time stamp.</summary>
    PipelineSettings Filters() => new()
    {
        TimeRead = DateTime.Now.ToString("yyyyMMddHHmmss"),
        IgnoreLowSignal = Ctl<CheckBox>("ChkLowSignal").IsChecked == true,
        SignalLimit = (float)(Ctl<NumericUpDown>("NumSignalLimit").Value ?? 0),
        LongShot = Ctl<CheckBox>("ChkLongShot").IsChecked == true,
        LongShotLimit = (float)(Ctl<NumericUpDown>("NumLongShotLimit").Value ?? 0),
    };

    /// <summary>
    /// 27 is used while the box is empty.
    /// </summary>
    float TraceDist => (float)(Ctl<NumericUpDown>("NumTraceDist").Value ?? 27);

    /// <summary>
    /// Reads a session file and shows its scans; with append they follow the open ones. A file
    /// that is not a session leaves the window as it was. Returns whether it was read.
    /// </summary>
    public bool OpenTxt(string path, bool append = false)
    {
        SetsOfData[] read;
        bool vert;
        try
        {
            // Blank lines are dropped before parsing; a file with only blank lines counts as not a
            // session.
            var lines = File.ReadAllLines(path).Where(l => l != "").ToArray();
            if (lines.Length == 0) throw new InvalidDataException();
            read = ScanPipeline.ReadSets(lines, Filters(), out vert);
            // Rejected when no scan after slot 0 has a reading above 0 mm; this includes a file
            // that yields no scans at all, since All is true on an empty sequence.
            if (read.Skip(1).All(s => s.R.All(r => r.mm <= 0))) throw new InvalidDataException();
        }
        catch (Exception)
        {
            // Reading may have set the unit division from the file; this puts back the window's
            // unit.
            ScanPipeline.ApplyUnits(units);
            Status(T("{0} is not a scanner session file.", Path.GetFileName(path)));
            return false;
        }
        // Taken before anything reapplies units, so it is the file's unit.
        string fileUnits = UnitNames.GetValueOrDefault(AppRuntimeState.gbUnitsDivision, "mm");
        bool add = append && sets != null;
        if (add)
        {
            // An import keeps the open document's unit, and the undo step holds the state before
            // the import.
            ScanPipeline.ApplyUnits(units);
            PushUndo();
            // Imported scans are numbered on after the open ones.
            for (int i = 1; i < read.Length; i++) read[i].name = "Scan " + (sets.Length - 1 + i);
            // The import's own slot 0 is dropped. With 3 open scans (length 4), imported scan 1
            // becomes "Scan 4".
            read = sets.Concat(read.Skip(1)).ToArray();
            // The result is vertical if either the open or the imported scans were.
            vert |= vertical;
        }
        else
        {
            // A new document: the path, media folder, thumbnails, manual dimensions and undo
            // history start over.
            txtPath = path;
            mediaDir = Path.GetDirectoryName(path);
            projectPath = null;
            canvas.Thumbs = new();
            canvas.ManualDims = Array.Empty<StDimension>();
            canvas.ManualAngleDims = Array.Empty<StAngleDimension>();
            NewDocument();
        }
        sets = read;
        vertical = vert;
        canvas.Sets = sets;
        // Old selection indices would point at the wrong scans, so the selection is cleared.
        canvas.SelectedSetIndex = -1;
        canvas.SelectedSetIndices?.Clear();
        EndTool();
        // An import recomputes here; a new document is recomputed by SetUnits.
        if (add) Recompute();
        else SetUnits(fileUnits);
        // Photos already in Thumbs are skipped, so an import adds only the new ones.
        LoadThumbs(Path.GetDirectoryName(path));
        canvas.ZoomAll();
        FillScanList();
        Ctl<MenuItem>("MnuExportDxf").IsEnabled = true;
        Ctl<Border>("HelpOverlay").IsVisible = false;
        AddRecent(path);
        Status(T("{0}: {1} scans, {2} points", Path.GetFileName(path), read.Length - 1, sets.Skip(1).Sum(s => s.pc?.Length ?? 0)));
        return true;
    }

    /// <summary>Rebuilds every scan from its readings with the filters and the trace distance.</summary>
    void Recompute()
    {
        if (sets == null) return;
        // The order matters: the data is built first, then line ends are defined, then lines are
        // traced, each with the same trace distance.
        ScanPipeline.BuildData(sets, vertical, Filters());
        ScanPipeline.DefineEndOfLine(sets, TraceDist);
        ScanPipeline.TraceLinesLS(sets, TraceDist);
        canvas.InvalidateVisual();
    }

    // Note photos beside the TXT: a small thumbnail while zoomed out and a large one close up.
    void LoadThumbs(string dir)
    {
        canvas.Thumbs ??= new();
        foreach (var n in sets.Skip(1).Where(s => s.notes != null).SelectMany(s => s.notes))
        {
            // Note file names are taken relative to the TXT folder.
            var abs = Path.Combine(dir ?? "", n.file);
            // Empty names, photos already loaded and missing files are skipped.
            if (n.file == "" || canvas.Thumbs.ContainsKey(n.file) || !File.Exists(abs)) continue;
            try
            {
                canvas.Thumbs[n.file] = (abs, ImageUtil.LoadOrientedScaled(abs, 48), ImageUtil.LoadOrientedScaled(abs, 160));
            }
            catch (Exception) { /* not an image: the note keeps its marker */ }
        }
    }

    /// <summary>
    /// Joins the multi-selection with the single selected index and keeps only real scan slots, so
    /// -1 and 0 drop out; duplicates are removed.
    /// </summary>
    IEnumerable<int> SelectedScans() => (canvas.SelectedSetIndices ?? new HashSet<int>())
        .Append(canvas.SelectedSetIndex).Where(i => i > 0 && i < sets.Length).Distinct();

    /// <summary>Turns the selected scans about their scanner positions and recomputes them.</summary>
    void RotateSelected(float degrees)
    {
        // With nothing selected no undo step is kept.
        if (sets == null || !SelectedScans().Any()) return;
        PushUndo();
        foreach (var i in SelectedScans()) sets[i].th += degrees;
        Recompute();
    }

    void SetUnits(string u)
    {
        units = u;
        // The division changes here, before the manual dimensions are relabelled and the scans are
        // recomputed in it.
        ScanPipeline.ApplyUnits(u);
        Ctl<TextBlock>("LblUnits").Text = T("Units") + " : " + u;
        Mark(Ctl<MenuItem>("MnuUnits"), u);
        RelabelManualDims();
        Recompute();
    }

    // A radio mark on the chosen item of a submenu.
    static void Mark(MenuItem parent, string header)
    {
        foreach (var mi in parent.Items.OfType<MenuItem>())
        {
            mi.ToggleType = MenuItemToggleType.Radio;
            // Every item becomes a radio item; only the one whose header equals the unit is
            // checked.
            mi.IsChecked = (string)mi.Header == header;
        }
    }

    void FillScanList()
    {
        var list = Ctl<StackPanel>("ScanList");
        list.Children.Clear();
        for (int i = 1; i < sets.Length; i++)
        {
            // The for variable is shared by all iterations, so each handler needs its own copy of
            // the index.
            int idx = i;
            var chk = new CheckBox { IsChecked = sets[i].visible, MinWidth = 0 };
            // Showing or hiding a scan from its row keeps no undo step.
            chk.IsCheckedChanged += (_, _) => { sets[idx].visible = chk.IsChecked == true; canvas.InvalidateVisual(); };
            var row = new DockPanel
            {
                Background = Brushes.Transparent,
                Children = { chk, new TextBlock { Text = sets[i].name, VerticalAlignment = VerticalAlignment.Center } }
            };
            row.PointerPressed += (_, e) => SelectScan(idx, e.KeyModifiers);
            list.Children.Add(row);
        }
        MarkScanRows();
    }

    /// <summary>
    /// A click on a scan row: selects that scan; Ctrl (or + Multi) adds or removes it, Shift (or
    /// Range) selects every scan from the last one clicked.
    /// </summary>
    public void SelectScan(int index, KeyModifiers mods)
    {
        var sel = canvas.SelectedSetIndices ??= new HashSet<int>();
        bool multi = mods.HasFlag(KeyModifiers.Control) || mods.HasFlag(KeyModifiers.Meta) || Ctl<ToggleButton>("BtnSelMulti").IsChecked == true;
        bool range = mods.HasFlag(KeyModifiers.Shift) || Ctl<ToggleButton>("BtnSelRange").IsChecked == true;
        // Range wins over Multi and adds every scan between the anchor and the click to the
        // current selection: anchor 2, click 5 adds 2, 3, 4 and 5.
        if (range && lastScan > 0)
            for (int i = Math.Min(lastScan, index); i <= Math.Max(lastScan, index); i++) sel.Add(i);
        else if (multi) { if (!sel.Add(index)) sel.Remove(index); }
        else { sel.Clear(); sel.Add(index); }
        // When a multi click removes the scan, no scan is left as the single selection.
        canvas.SelectedSetIndex = sel.Contains(index) ? index : -1;
        lastScan = index;
        MarkScanRows();
        canvas.InvalidateVisual();
    }

    void SelectOnly(int s)
    {
        (canvas.SelectedSetIndices ??= new HashSet<int>()).Clear();
        // A scan moves the anchor; selecting none keeps the old anchor.
        if (s > 0) { canvas.SelectedSetIndices.Add(s); lastScan = s; }
        MarkScanRows();
    }

    void MarkScanRows()
    {
        var rows = Ctl<StackPanel>("ScanList").Children;
        var selected = SelectedScans().ToHashSet();
        // Row i shows scan i + 1, because the list starts at slot 1.
        for (int i = 0; i < rows.Count; i++)
            ((Panel)rows[i]).Background = selected.Contains(i + 1) ? Brushes.LightSkyBlue : Brushes.Transparent;
    }

    void AddRecent(string path)
    {
        // The path moves to the front and duplicates are removed; an eleventh entry falls off the
        // end, so at most 10 are kept and saved.
        recentFiles.Remove(path);
        recentFiles.Insert(0, path);
        if (recentFiles.Count > 10) recentFiles.RemoveAt(10);
        FillRecentMenu();
        UpdateSettings(s => s.RecentFiles = recentFiles.ToList());
    }

    void FillRecentMenu()
    {
        var menu = Ctl<MenuItem>("MnuRecent");
        menu.Items.Clear();
        foreach (var path in recentFiles)
        {
            var item = new MenuItem { Header = path };
            item.Click += (_, _) => OpenRecent(path);
            menu.Items.Add(item);
        }
        menu.IsEnabled = recentFiles.Count > 0;
    }

    /// <summary>Opens a recent file; one that no longer exists leaves the list.</summary>
    public void OpenRecent(string path)
    {
        // An existing file is opened, and it stays in the list even if it is not a session.
        if (File.Exists(path)) { OpenTxt(path); return; }
        recentFiles.Remove(path);
        FillRecentMenu();
        UpdateSettings(s => s.RecentFiles = recentFiles.ToList());
        Status(T("{0} no longer exists and was removed from Recent Files.", path));
    }

    /// <summary>Writes the visible scans to a DXF file with the current DXF settings.</summary>
    public void ExportDxf(string path)
    {
        // Without an open document or visible bounds nothing is written.
        if (sets == null || !canvas.ComputeBounds(out var xmin, out var xmax, out var ymin, out var ymax))
        {
            Status(T("Nothing visible to export."));
            return;
        }
        // A default entry in slot 0 keeps the same layout as sets, with scans from slot 1.
        var visible = new[] { default(SetsOfData) }.Concat(sets.Skip(1).Where(s => s.visible)).ToArray();
        bool Box(string n) => Ctl<CheckBox>(n).IsChecked == true;
        var ui = new DxfExportSettings
        {
            ShowRaw = Box("ChkRaw"), ShowCorrected = Box("ChkCorrected"), ShowSignal = Box("ChkSignal"), ShowTraced = Box("ChkTraced"),
            ShowScannerPos = Box("ChkScannerPos"), ShowNotes = Box("ChkNotes"), ShowMedia = Box("ChkMedia"),
            AppUnitsDivision = AppRuntimeState.gbUnitsDivision, AppDecimalPlaces = (byte)AppRuntimeState.DecimalPlaces,
            AppUnits = units, MediaBasePath = mediaDir ?? "",
        };
        // An existing file at the path is overwritten.
        File.WriteAllText(path, Dxf2007.GenerateDXF2007(xmin, xmax, ymin, ymax, visible, ui));
        // The count leaves out the slot 0 entry.
        Status(T("{0} scans exported to {1}", visible.Length - 1, path));
    }

    static readonly string[] DxfUnits = { "App", "mm", "cm", "m", "inch" };
    /// <summary>
    /// Item order matches the export mode code minus one: index 0 is mode 1.
    /// </summary>
    static readonly string[] PointModes = { "1 points", "2 polylines", "3 both" };

    /// <summary>Writes the five lines that Dxf2007.LoadDXFSettingsFromFile reads.</summary>
    public static void SaveDxfSettings(DXFExportOptions o)
    {
        Directory.CreateDirectory(SettingsFolder);
        // The line order is the order in which the settings are read back and must not change.
        File.WriteAllLines(Path.Combine(SettingsFolder, "dxfsettings.txt"), new[]
        {
            o.UseByBlockTraced.ToString(), o.UseByBlockPoints.ToString(), o.SkipSignalExport.ToString(),
            o.DefaultUnit, o.ExportPointsAs.ToString(),
        });
    }

    async void ShowDxfSettings()
    {
        var o = Dxf2007.LoadDXFSettingsFromFile();
        var traced = new CheckBox { Content = T("Traced lines ByBlock"), IsChecked = o.UseByBlockTraced };
        var points = new CheckBox { Content = T("Points ByBlock"), IsChecked = o.UseByBlockPoints };
        var signal = new CheckBox { Content = T("Skip signal"), IsChecked = o.SkipSignalExport };
        // A saved unit not in the list shows as "mm".
        var unit = new ComboBox { ItemsSource = DxfUnits, SelectedItem = DxfUnits.Contains(o.DefaultUnit) ? o.DefaultUnit : "mm", Width = 160 };
        var mode = new ComboBox { ItemsSource = PointModes, SelectedIndex = o.ExportPointsAs - 1, Width = 160 };
        // The settings are written only when the dialog returns true.
        if (await Dialog(T("DXF Settings"), traced, points, signal, new TextBlock { Text = T("Unit") }, unit, new TextBlock { Text = T("Points as") }, mode))
            SaveDxfSettings(new DXFExportOptions
            {
                UseByBlockTraced = traced.IsChecked == true, UseByBlockPoints = points.IsChecked == true,
                SkipSignalExport = signal.IsChecked == true, DefaultUnit = (string)unit.SelectedItem,
                ExportPointsAs = mode.SelectedIndex + 1,
            });
    }
}
