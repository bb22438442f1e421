/*
 * Checks what lasts beyond one session: a saved project reloaded in another window, settings saved
 * and read back, switching the interface language, and the update check. The windows come from
 * WindowTests through its static helpers, and files go to fresh temporary folders. The update test
 * serves the version file from a local HttpListener and points UpdateService at it through an
 * environment variable. It then stops the listener to check the failure message.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Velretix.App;
using Xunit;
using static Velretix.Tests.WindowTests;

namespace Velretix.Tests;

public class ProjectTests
{
    [AvaloniaFact]
    public void AProjectKeepsTheEditsDimensionsViewAndPhotos()
    {
        // The session and its photo share a folder, so the project can find photo1.jpg and copy it
        // to p_media.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.Copy(CoreTests.RoomFile, Path.Combine(dir, "room.txt"));
        File.WriteAllBytes(Path.Combine(dir, "photo1.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, 48, 0, 64, 1, 1, 0x11, 0, 0xFF, 0xD9 });
        var w = Open(Path.Combine(dir, "room.txt"));
        var c = Canvas(w);
        w.SelectScan(1, KeyModifiers.None);
        // Turns scan 1 by +90 degrees, so 37 becomes 127.
        Click(w, "BtnRotP90");
        w.StartTool(MainWindow.Tool.LinearDim);
        c.ToolLeftClick(0, 0);
        c.ToolLeftClick(0, 2500);
        var project = Path.Combine(dir, "p.json");
        w.SaveProject(project);
        // The zoom and points are taken after saving, to compare with what the other window loads.
        var (zoom, points) = (c.Zoom, c.Sets[1].pc!.Select(p => (p.X, p.Y)).ToArray());

        var other = Open();
        // The loading window shows m, so the dimension saved as 250.0 in cm must come back as
        // 2.500.
        Click(other, "MnuUnitM");
        Assert.True(other.LoadProject(project));

        var o = Canvas(other);
        Assert.Equal(3, o.Sets.Length);
        Assert.Equal(127f, o.Sets[1].th);
        Assert.Equal(points, o.Sets[1].pc!.Select(p => (p.X, p.Y)));
        Assert.Equal("2.500", Assert.Single(o.ManualDims).text);
        Assert.Equal(zoom, o.Zoom);
        Assert.True(File.Exists(Path.Combine(dir, "p_media", "photo1.jpg")));
        // Scan 2 has three notes; the third has an empty first text line and carries hand strokes,
        // which are compared next.
        Assert.Equal(new[] { "Door", "Photo", "" }, o.Sets[2].notes!.Select(n => n.t[0]));
        Assert.Equal(c.Sets[2].notes![2].hand, o.Sets[2].notes![2].hand);

        // A file holding only a Version of 2 is refused with a status message.
        File.WriteAllText(project, "{ \"Version\": 2 }");
        Assert.False(other.LoadProject(project));
        Assert.Contains("not a project", Ctl<TextBlock>(other, "TxtStatus").Text);
        // o is still the other window's canvas, so its Sets show the state from before the failed
        // load.
        Assert.Equal(3, o.Sets.Length);
    }

    [AvaloniaFact]
    public void SettingsRoundTripAndLanguageAndScrollAreMarked()
    {
        var w = new MainWindow();
        w.Show();
        // Two of these values are changed after saving, so loading has something to restore.
        Ctl<CheckBox>(w, "ChkSignal").IsChecked = true;
        Ctl<NumericUpDown>(w, "NumTraceDist").Value = 40;
        Click(w, "MnuUnitInch");
        Click(w, "MnuScrollPad");
        Click(w, "MnuLangEl");
        Click(w, "MnuSaveSettings");
        Ctl<CheckBox>(w, "ChkSignal").IsChecked = false;
        Click(w, "MnuUnitMm");

        try
        {
            Click(w, "MnuLoadSettings");
            Assert.True(Ctl<CheckBox>(w, "ChkSignal").IsChecked);
            // The label is in Greek and reads inch, so both the language and the unit come back
            // from the file.
            Assert.Equal("Μονάδες : inch", Ctl<TextBlock>(w, "LblUnits").Text);

            // A new window reads the saved settings when it is built, before any Show.
            var again = new MainWindow();
            Assert.Equal(40m, Ctl<NumericUpDown>(again, "NumTraceDist").Value);
            Assert.Equal(2, Canvas(again).ScrollMode);
            Assert.True(Ctl<MenuItem>(again, "MnuScrollPad").IsChecked);
            Assert.True(Ctl<MenuItem>(again, "MnuLangEl").IsChecked);
        }
        finally { File.Delete(Path.Combine(MainWindow.SettingsFolder, "settings.json")); }
    }

    [AvaloniaFact]
    public void LanguageSwitchesMenusSidebarStartPageAndMessages()
    {
        var w = Open();
        var english = Ctl<SelectableTextBlock>(w, "TxtStartHelp").Text;
        Click(w, "MnuLangEl");
        Assert.Equal("_Αρχείο", Ctl<MenuItem>(w, "MnuFileRoot").Header);
        Assert.Equal("Ακατέργαστες τιμές", Ctl<CheckBox>(w, "ChkRaw").Content);
        Assert.Equal("Ορατότητα", Ctl<Expander>(w, "ExpVisibility").Header);
        Assert.Equal("Απόκρυψη", ((MenuItem)w.setMenu.Items[0]!).Header);
        Assert.NotEqual(english, Ctl<SelectableTextBlock>(w, "TxtStartHelp").Text);
        // The scan name stays the same in every language; each row holds the check box and then
        // the name.
        Assert.Equal("Scan 1", ((TextBlock)((DockPanel)Ctl<StackPanel>(w, "ScanList").Children[0]).Children[1]).Text);
        // SelectionChanged(3) writes the status line in the current language.
        Canvas(w).SelectionChanged(3);
        Assert.Equal("3 σημεία επιλεγμένα", Ctl<TextBlock>(w, "TxtStatus").Text);

        Click(w, "MnuLangDe");
        Assert.Equal("_Datei", Ctl<MenuItem>(w, "MnuFileRoot").Header);
        // Switching language keeps the unit, the room file's cm.
        Assert.Equal("Einheiten : cm", Ctl<TextBlock>(w, "LblUnits").Text);
        Click(w, "MnuLangEn");
        Assert.Equal("_File", Ctl<MenuItem>(w, "MnuFileRoot").Header);
        Assert.Equal(english, Ctl<SelectableTextBlock>(w, "TxtStartHelp").Text);
        // The layout's Greek texts and tool tips have their English too.
        Assert.Equal("Apply / Recompute", Ctl<Button>(w, "BtnApply").Content);
        Assert.StartsWith("As if Ctrl", (string)ToolTip.GetTip(Ctl<Control>(w, "BtnSelMulti"))!);
    }

    [AvaloniaFact]
    public async Task UpdateCheckReadsTheVersionFileAndSaysWhenItFails()
    {
        var listener = new HttpListener();
        // A random port between 20000 and 40000 on the loopback address.
        int port = Random.Shared.Next(20000, 40000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves a single request with the version file and then closes the response.
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "versionReleaseMac.txt"));
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        // UpdateService takes its base address from this variable, and the finally clears it for
        // other tests.
        Environment.SetEnvironmentVariable("VELRETIX_UPDATE_BASE", $"http://127.0.0.1:{port}");
        try
        {
            var info = await UpdateService.FetchAsync();
            Assert.Equal(new Version(25, 5, 2), info.Version);
            // 25.5.2 is newer than CurrentVersion, while an equal version is not.
            Assert.True(UpdateService.IsNewer(info));
            Assert.StartsWith("- Faster", info.ReleaseNotes["en"]);
            Assert.Contains("Ταχύτερη", info.ReleaseNotes["el"]);
            Assert.False(UpdateService.IsNewer(new AppUpdateInfo { Version = new Version(UpdateService.CurrentVersion) }));

            // With the listener stopped, the window's check reaches no server and must report the
            // failure.
            listener.Stop();
            var w = new MainWindow();
            w.Show();
            await w.CheckUpdates(false);
            Assert.Equal("The update check failed.", Ctl<TextBlock>(w, "TxtStatus").Text);
        }
        finally { Environment.SetEnvironmentVariable("VELRETIX_UPDATE_BASE", null); }
    }
}
