/*
 * Saves and loads projects as indented JSON, keeps the window's options in a settings file, opens
 * help links, checks for updates and switches the window's texts between languages. InitProject
 * wires every menu item and button, then applies the stored settings. A project holds the scans
 * after placeholder slot 0, so saving skips index 0 and loading puts an empty set back there. Note
 * photos go into the project as base64 and are written back to a media folder on load.
 * CurrentSettings and UpdateSettings both start from the stored file, so fields a call does not
 * touch survive the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Velretix.Core;

namespace Velretix.App;

/// <summary>
/// Projects, settings, help and updates.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The Core structs (ScannerReading, STNotes, MyPoint and others) keep their data in public
    /// fields, which System.Text.Json skips unless IncludeFields is set.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };
    static string SettingsFile => Path.Combine(SettingsFolder, "settings.json");

    /// <summary>
    /// Null until a project is saved or loaded; while null, plain Save asks for a path.
    /// </summary>
    string projectPath;
    string mediaDir;                 // where note photos are found: beside the TXT, or a project's own folder
    string language = "en";

    void InitProject()
    {
        Ctl<MenuItem>("MnuSaveProject").Click += async (_, _) =>
        {
            // With a known path, Save writes without asking; otherwise it behaves like Save As,
            // and a cancelled picker saves nothing.
            if (projectPath != null) SaveProject(projectPath);
            else if (await PickProject() is { } p) SaveProject(p);
        };
        Ctl<MenuItem>("MnuSaveProjectAs").Click += async (_, _) => { if (await PickProject() is { } p) SaveProject(p); };
        Ctl<MenuItem>("MnuLoadProject").Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load Project",
                FileTypeFilter = new[] { new FilePickerFileType("Project") { Patterns = new[] { "*.json" } } }
            });
            // TryGetLocalPath gives null for items that are not local files, and those are
            // ignored.
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } p) LoadProject(p);
        };
        Ctl<MenuItem>("MnuSaveSettings").Click += (_, _) => { WriteSettings(CurrentSettings()); Status(T("Settings saved to {0}", SettingsFile)); };
        Ctl<MenuItem>("MnuLoadSettings").Click += (_, _) => ApplySettings(ReadSettings());
        Ctl<MenuItem>("MnuOpenSettingsFolder").Click += async (_, _) =>
        {
            Directory.CreateDirectory(SettingsFolder);
            // When no application opens the folder, its path is shown in the status bar instead.
            if (!await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(SettingsFolder))) Status(SettingsFolder);
        };
        Ctl<MenuItem>("MnuMouseSens").Click += (_, _) => ShowMouseSensitivity();
        for (int i = 0; i < ScrollItems.Length; i++)
        {
            // The for variable is shared by all iterations, so each handler captures its own copy
            // of the index.
            int mode = i;
            Ctl<MenuItem>(ScrollItems[i]).Click += (_, _) => SetScrollMode(mode);
        }
        Ctl<MenuItem>("MnuHelpContents").Click += (_, _) => Open(UpdateService.BaseUrl + "/help/");
        Ctl<Button>("BtnHelpWeb").Click += (_, _) => Open(UpdateService.BaseUrl + "/help/");
        Ctl<Button>("BtnHelpYT").Click += (_, _) => Open(UpdateService.BaseUrl + "/youtube/");
        Ctl<MenuItem>("MnuAbout").Click += (_, _) => Message(T("About"), $"2dScanner\nVersion {UpdateService.CurrentVersion}");
        Ctl<MenuItem>("MnuCheckUpdates").Click += async (_, _) => await CheckUpdates(false);
        foreach (var l in Languages)
        {
            string code = l;
            // The item name comes from the code with its first letter upper-cased, e.g. "fr" gives
            // "MnuLangFr".
            Ctl<MenuItem>("MnuLang" + char.ToUpper(code[0]) + code[1]).Click += (_, _) => SetLanguage(code);
        }
        // A missing or unreadable settings file gives a fresh UiSettings, so the controls start
        // from its defaults.
        ApplySettings(ReadSettings());
    }

    /// <summary>
    /// Fire-and-forget from click handlers; when the URL cannot be launched it is shown in the
    /// status bar.
    /// </summary>
    async void Open(string url)
    {
        if (!await Launcher.LaunchUriAsync(new Uri(url))) Status(url);
    }

    async Task<string> PickProject()
    {
        var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Project As", DefaultExtension = "json",
            FileTypeChoices = new[] { new FilePickerFileType("Project") { Patterns = new[] { "*.json" } } }
        });
        // Null when the picker is cancelled or the chosen item has no local path; callers then
        // save nothing.
        return f?.TryGetLocalPath();
    }

    /// <summary>Writes the scans, manual dimensions, view and note photos as a project file.</summary>
    public void SaveProject(string path)
    {
        // sets stays null until scans are loaded.
        if (sets == null) { Status(T("Nothing to save.")); return; }
        var images = new Dictionary<string, string>();
        // Skip(1) leaves out placeholder slot 0, the slot that LoadProject recreates with
        // default(SetsOfData).
        foreach (var n in sets.Skip(1).Where(s => s.notes != null).SelectMany(s => s.notes))
        {
            // each photo from where its thumbnail was loaded (an imported file's own folder)
            var abs = canvas.Thumbs?.GetValueOrDefault(n.file).abs ?? Path.Combine(mediaDir ?? "", n.file);
            // Photos are keyed by note file name, so one photo shared by several notes is stored
            // once; empty names and files not on disk are left out.
            if (n.file != "" && !images.ContainsKey(n.file) && File.Exists(abs)) images[n.file] = Convert.ToBase64String(File.ReadAllBytes(abs));
        }
        var project = new ProjectFile
        {
            SourceFile = txtPath, Vertical = vertical,
            Sets = sets.Skip(1).Select(s => new SetRecord
            {
                Readings = s.R, MoveX = s.mvx, MoveY = s.mvy, Theta = s.th, name = s.name, timeRead = s.timeRead,
                visible = s.visible, colorPoints = s.colorPoints, colorLines = s.colorLines, notes = s.notes,
            }).ToArray(),
            ManualDims = canvas.ManualDims, ManualAngleDims = canvas.ManualAngleDims,
            Zoom = canvas.Zoom, Ax = canvas.Ax, Ay = canvas.Ay, EmbeddedImages = images,
        };
        // An existing file is overwritten, and this path becomes the target of later plain Saves.
        File.WriteAllText(path, JsonSerializer.Serialize(project, Json));
        projectPath = path;
        Status(T("Project saved to {0}", path));
    }

    /// <summary>Reads a project back; a file that is not a project leaves the window as it was.</summary>
    public bool LoadProject(string path)
    {
        ProjectFile p;
        try
        {
            p = JsonSerializer.Deserialize<ProjectFile>(File.ReadAllText(path), Json);
            // A JSON file of another shape can deserialize without Sets or readings; throwing here
            // sends it to the same not-a-project path as a parse error.
            if (p?.Sets == null || p.Sets.Any(r => r?.Readings == null)) throw new InvalidDataException();
        }
        catch (Exception)
        {
            Status(T("{0} is not a project file.", Path.GetFileName(path)));
            return false;
        }
        // Example: /a/job.json with embedded photos uses /a/job_media; without photos they are
        // looked for beside the source TXT, or beside the project when it has no source.
        mediaDir = p.EmbeddedImages?.Count > 0 ? Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_media") : Path.GetDirectoryName(p.SourceFile ?? path);
        foreach (var (name, data) in p.EmbeddedImages ?? new())
        {
            Directory.CreateDirectory(mediaDir!);
            // GetFileName drops any folder part of the stored key, so every photo is written
            // inside mediaDir; a file already there is overwritten.
            File.WriteAllBytes(Path.Combine(mediaDir!, Path.GetFileName(name)), Convert.FromBase64String(data));
        }
        txtPath = p.SourceFile;
        projectPath = path;
        vertical = p.Vertical;
        // The window and the canvas share one array, with an empty slot 0 in front to match the
        // Skip(1) in SaveProject.
        sets = canvas.Sets = new[] { default(SetsOfData) }.Concat(p.Sets.Select(r => new SetsOfData
        {
            R = r.Readings, mvx = r.MoveX, mvy = r.MoveY, th = r.Theta, name = r.name, timeRead = r.timeRead,
            visible = r.visible, colorPoints = r.colorPoints, colorLines = r.colorLines, notes = r.notes,
        })).ToArray();
        canvas.ManualDims = p.ManualDims ?? Array.Empty<StDimension>();
        canvas.ManualAngleDims = p.ManualAngleDims ?? Array.Empty<StAngleDimension>();
        RelabelManualDims();
        canvas.SelectedSetIndex = -1;
        canvas.SelectedSetIndices?.Clear();
        // A fresh thumbnail map is filled from mediaDir by LoadThumbs, so a later SaveProject
        // reads each photo from where it was written.
        canvas.Thumbs = new();
        EndTool();
        NewDocument();
        Recompute();
        LoadThumbs(mediaDir);
        canvas.Zoom = p.Zoom; canvas.Ax = p.Ax; canvas.Ay = p.Ay;
        FillScanList();
        Ctl<MenuItem>("MnuExportDxf").IsEnabled = true;
        Ctl<Border>("HelpOverlay").IsVisible = false;
        // The count excludes placeholder slot 0.
        Status(T("Project {0}: {1} scans", Path.GetFileName(path), sets.Length - 1));
        return true;
    }

    static UiSettings ReadSettings()
    {
        // A missing file, bad JSON or JSON null all give default settings.
        try { return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(SettingsFile), Json) ?? new(); }
        catch (Exception) { return new(); }
    }

    static void WriteSettings(UiSettings s)
    {
        Directory.CreateDirectory(SettingsFolder);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(s, Json));
    }

    UiSettings CurrentSettings()
    {
        bool Box(string n) => Ctl<CheckBox>(n).IsChecked == true;
        // Starting from the stored file keeps fields that have no control here, such as
        // LastUpdateCheck.
        var s = ReadSettings();
        s.ShowRaw = Box("ChkRaw"); s.ShowCorrected = Box("ChkCorrected"); s.ShowPoints = Box("ChkPoints"); s.ShowSignal = Box("ChkSignal");
        s.ShowTraced = Box("ChkTraced"); s.ShowScannerPos = Box("ChkScannerPos"); s.ShowNotes = Box("ChkNotes"); s.ShowMedia = Box("ChkMedia");
        s.IgnoreLowSignal = Box("ChkLowSignal"); s.IgnoreLongShot = Box("ChkLongShot");
        // An empty number box is saved as 0.
        s.SignalLimit = (double)(Ctl<NumericUpDown>("NumSignalLimit").Value ?? 0);
        s.LongShotLimit = (double)(Ctl<NumericUpDown>("NumLongShotLimit").Value ?? 0);
        s.TraceMaxDist = TraceDist;
        s.Units = units; s.Language = language; s.ScrollMode = canvas.ScrollMode;
        s.ZoomSensitivity = canvas.zoomr; s.RecentFiles = recentFiles.ToList();
        return s;
    }

    void ApplySettings(UiSettings s)
    {
        void Box(string n, bool v) => Ctl<CheckBox>(n).IsChecked = v;
        Box("ChkRaw", s.ShowRaw); Box("ChkCorrected", s.ShowCorrected); Box("ChkPoints", s.ShowPoints); Box("ChkSignal", s.ShowSignal);
        Box("ChkTraced", s.ShowTraced); Box("ChkScannerPos", s.ShowScannerPos); Box("ChkNotes", s.ShowNotes); Box("ChkMedia", s.ShowMedia);
        Box("ChkLowSignal", s.IgnoreLowSignal); Box("ChkLongShot", s.IgnoreLongShot);
        Ctl<NumericUpDown>("NumSignalLimit").Value = (decimal)s.SignalLimit;
        Ctl<NumericUpDown>("NumLongShotLimit").Value = (decimal)s.LongShotLimit;
        Ctl<NumericUpDown>("NumTraceDist").Value = (decimal)s.TraceMaxDist;
        canvas.zoomr = (float)s.ZoomSensitivity;
        // The canvas receives the stored mode unclamped; only the menu mark is clamped.
        SetScrollMode(s.ScrollMode);
        recentFiles.Clear();
        recentFiles.AddRange(s.RecentFiles ?? new());
        FillRecentMenu();
        SetLanguage(s.Language);
        SetUnits(s.Units);
    }

    // Recent files and the last update check are written as they change.
    static void UpdateSettings(Action<UiSettings> change)
    {
        // Read, change and write in one step, so only the changed field differs from the file.
        var s = ReadSettings();
        change(s);
        // An I/O failure on write is ignored and the change is not kept on disk.
        try { WriteSettings(s); } catch (IOException) { }
    }

    // The Scroll / Trackpad items for ScanCanvas.ScrollMode 0, 1, 2.
    static readonly string[] ScrollItems = { "MnuScrollAuto", "MnuScrollMouse", "MnuScrollPad" };

    void SetScrollMode(int mode)
    {
        canvas.ScrollMode = mode;
        // The clamp keeps the mark inside ScrollItems: a negative mode marks Auto and anything
        // above 2 marks Trackpad.
        Mark(Ctl<MenuItem>("MnuScrollMode"), (string)Ctl<MenuItem>(ScrollItems[Math.Clamp(mode, 0, 2)]).Header);
    }

    async void ShowMouseSensitivity()
    {
        var num = new NumericUpDown { Value = (decimal)canvas.zoomr, Minimum = 1.05m, Maximum = 3m, Increment = 0.05m, FormatString = "F2", Width = 160 };
        // Cancel leaves zoomr unchanged; an emptied box on OK gives 1.3.
        if (await Dialog(T("Mouse Sensitivity"), new TextBlock { Text = T("Zoom step") }, num))
            canvas.zoomr = (float)(num.Value ?? 1.3m);
    }

    // A small modal dialog with OK and Cancel; true when OK was pressed.
    async Task<bool> Dialog(string title, params Control[] content)
    {
        // Only the OK click sets ok, so Cancel, Escape or closing the window returns false.
        bool ok = false;
        var okButton = new Button { Content = T("OK"), IsDefault = true };
        var cancel = new Button { Content = T("Cancel"), IsCancel = true };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8 };
        panel.Children.AddRange(content);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { okButton, cancel } });
        var dlg = new Window { Title = title, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false, Content = panel };
        okButton.Click += (_, _) => { ok = true; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();
        // Modal to the main window; the method resumes only after the dialog closes.
        await dlg.ShowDialog(this);
        return ok;
    }

    void Message(string title, string text)
    {
        // The message is also put on the status bar, folded onto one line.
        Status(text.Replace('\n', ' '));
        var close = new Button { Content = T("OK"), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        var dlg = new Window
        {
            Title = title, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            Content = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12, MaxWidth = 480, Children = { new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, close } }
        };
        close.Click += (_, _) => dlg.Close();
        // Not awaited, so Message returns while the dialog is still open.
        dlg.ShowDialog(this);
    }

    internal void CheckForUpdatesAtStart()
    {
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // At most one automatic check a day.
        if (ReadSettings().LastUpdateCheck == today) return;
        // The date is stored before the check runs, so a failed check still counts for that day.
        UpdateSettings(s => s.LastUpdateCheck = today);
        // Quiet: only a newer version produces a dialog.
        _ = CheckUpdates(true);
    }

    /// <summary>
    /// Fetches the version file; a newer version opens the update dialog. Unless quiet, an
    /// up-to-date or failed check says so.
    /// </summary>
    internal async Task CheckUpdates(bool quiet)
    {
        AppUpdateInfo info;
        try { info = await UpdateService.FetchAsync(); }
        catch (Exception)
        {
            if (!quiet) Message(T("Check for Updates"), T("The update check failed."));
            return;
        }
        if (!UpdateService.IsNewer(info))
        {
            if (!quiet) Message(T("Check for Updates"), T("2dScanner {0} is up to date.", UpdateService.CurrentVersion));
            return;
        }
        // Release notes fall back from the current language to English, then to an empty text.
        var notes = info.ReleaseNotes.GetValueOrDefault(language) ?? info.ReleaseNotes.GetValueOrDefault("en") ?? "";
        Status(T("Version {0} is available.", info.Version));
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, IsVisible = false };
        var result = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var download = new Button { Content = T("Download") };
        download.Click += async (_, _) =>
        {
            // Disabling the button prevents a second download; it stays disabled after a failure
            // too.
            download.IsEnabled = false;
            bar.IsVisible = true;
            // Progress<double> reports on the UI thread that created it, and values in 0..1 match
            // the bar's range.
            try { result.Text = T("Downloaded to {0}", await UpdateService.DownloadDmgAsync(new Progress<double>(v => bar.Value = v))); }
            catch (Exception) { result.Text = T("The download failed."); }
            Status(result.Text);
        };
        // The dialog's result is ignored; the download runs only from its own button.
        await Dialog(T("Check for Updates"), new TextBlock { Text = T("Version {0} is available.", info.Version) },
            new TextBlock { Text = notes, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 420 }, download, bar, result);
    }

    static readonly string[] Languages = { "en", "fr", "it", "de", "el", "es" };

    // The texts of every language, by their English text (Assets/lang.json).
    static readonly Dictionary<string, Dictionary<string, string>> Texts = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
        AssetLoader.Open(new Uri("avares://Velretix.App/Assets/lang.json")));
    /// <summary>
    /// Maps a control, or a (control, TipProperty) pair for its tool tip, to its English text, so
    /// later switches translate from English rather than from an already translated text.
    /// </summary>
    readonly Dictionary<object, string> englishText = new();

    /// <summary>A text in the current language, formatted with args; English where it has none.</summary>
    string T(string key, params object[] args)
    {
        // Example: a key in lang.json with no "de" entry shows its "en" entry, and a key absent
        // from lang.json is shown as it is.
        var text = Texts.TryGetValue(key, out var t) ? t.GetValueOrDefault(language) ?? t.GetValueOrDefault("en") ?? key : key;
        // Formatting happens only when arguments are given, so a text with literal braces and no
        // args is returned untouched.
        return args.Length > 0 ? string.Format(text, args) : text;
    }

    /// <summary>Switches every text of the window, its menus and the canvas menus to a language.</summary>
    void SetLanguage(string code)
    {
        // An unknown or null code falls back to English.
        language = Languages.Contains(code) ? code : "en";
        // The two canvas menus are not among the window's logical descendants, so they are walked
        // separately.
        foreach (var c in this.GetLogicalDescendants().Concat(setMenu.GetLogicalDescendants()).Concat(toolsMenu.GetLogicalDescendants()))
        {
            // Only texts that the data file knows are turned; scan names, paths and values stay.
            // A control's tool tip keeps its English under (control, tip).
            string English(string now, object key = null) => englishText.TryGetValue(key ??= c, out var en) ? en : Texts.ContainsKey(now ?? "") ? englishText[key] = now : null;
            // The first matching case wins; headered controls are tested before ContentControl so
            // a header, not content, is translated.
            switch (c)
            {
                case HeaderedSelectingItemsControl h when English(h.Header as string) is { } en: h.Header = T(en); break;
                case HeaderedContentControl h when English(h.Header as string) is { } en: h.Header = T(en); break;
                case ContentControl cc when English(cc.Content as string) is { } en: cc.Content = T(en); break;
                case TextBlock tb when English(tb.Text) is { } en: tb.Text = T(en); break;
            }
            // A tool tip that is not a string is left alone.
            if (c is Control ctl && ToolTip.GetTip(ctl) is string tip && English(tip, (c, ToolTip.TipProperty)) is { } enTip) ToolTip.SetTip(ctl, T(enTip));
        }
        // "StartHelp" is a key of lang.json, not English text, so it is set directly instead of
        // through the control walk.
        Ctl<SelectableTextBlock>("TxtStartHelp").Text = T("StartHelp");
        // The units label is rebuilt rather than translated because it carries the current unit.
        Ctl<TextBlock>("LblUnits").Text = T("Units") + " : " + units;
        // Built the same way as the language menu names in InitProject.
        var item = Ctl<MenuItem>("MnuLang" + char.ToUpper(language[0]) + language[1]);
        Mark(Ctl<MenuItem>("MnuLanguage"), (string)item.Header);
    }
}
