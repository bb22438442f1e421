/*
 * Checks a remote text file for a newer app version and downloads the matching disk image.
 * FetchAsync reads the version file: its first line holds the version, optionally after
 * "Version=", and bracketed headers then open blocks of release notes keyed by lowercased header.
 * IsNewer compares the parsed version with CurrentVersion. DownloadDmgAsync streams the image for
 * the running architecture into Downloads, or the temp folder if Downloads is absent, reporting
 * fractional progress. The start-up check is handed to the main window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Velretix.Core;

namespace Velretix.App;

/// <summary>
/// Parsed contents of the version file; ReleaseNotes keys are section names, matched
/// case-insensitively.
/// </summary>
public class AppUpdateInfo
{
    public Version Version;
    public Dictionary<string, string> ReleaseNotes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public static class UpdateService
{
    /// <summary>The version that IsNewer compares with, shown in About.</summary>
    public const string CurrentVersion = "25.4.39";

    /// <summary>The update host; VELRETIX_UPDATE_BASE points it elsewhere (the stand-in in stubs/).</summary>
    public static string BaseUrl => Environment.GetEnvironmentVariable("VELRETIX_UPDATE_BASE") ?? "https://downloads.example";

    public static string VersionUrl => BaseUrl + "/update/versionReleaseMac.txt";

    public static string DownloadUrl =>
        RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? BaseUrl + "/update/ralleRioEditor-x64.dmg"
            : BaseUrl + "/update/ralleRioEditor.dmg";

    /// <summary>The quiet check at start, at most once a day; only a newer version opens a dialog.</summary>
    public static void CheckForUpdatesIfSupported()
    {
        // Does nothing unless a classic desktop lifetime exists and its main window is a
        // MainWindow.
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is MainWindow w)
            w.CheckForUpdatesAtStart();
    }

    public static async Task<AppUpdateInfo> FetchAsync(int timeoutSeconds = 15)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        var bytes = await http.GetByteArrayAsync(VersionUrl);
        // Strips a leading byte-order mark, zero-width and no-break spaces, and turns dashes,
        // bullets and asterisks into hyphens so list markers read alike.
        var raw = Encoding.UTF8.GetString(bytes)
                          .TrimStart('\uFEFF', '\u200B', '\u00A0')
                          .Replace("–", "-").Replace("—", "-")
                          .Replace("•", "-").Replace("*", "-");
        var lines = raw.Replace("\r\n", "\n").Split('\n');
        var first = lines[0].Trim();
        // Accepts "Version = 25.5.0" as well as a bare "25.5.0"; Version.Parse throws on anything
        // else, so a malformed first line fails the whole fetch.
        if (first.StartsWith("Version", StringComparison.OrdinalIgnoreCase))
            first = first.Substring(first.IndexOf('=') + 1).Trim();
        var info = new AppUpdateInfo { Version = Version.Parse(first) };

        string section = null;
        var current = new StringBuilder();
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Example: "[EN]" closes the previous section and opens key "en"; lines before the
            // first header are dropped.
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                if (section != null) info.ReleaseNotes[section] = current.ToString().Trim();
                current.Clear();
                section = line.Trim('[', ']').ToLowerInvariant();
            }
            else if (section != null) current.AppendLine(lines[i]);
        }
        // Flushes the last section, which no later header closes.
        if (section != null) info.ReleaseNotes[section] = current.ToString().Trim();
        return info;
    }

    public static bool IsNewer(AppUpdateInfo info)
    {
        // Components compare numerically: 25.5.0 is newer than 25.4.39, while an equal version
        // returns false.
        return info?.Version != null && info.Version > Version.Parse(CurrentVersion);
    }

    public static async Task<string> DownloadDmgAsync(IProgress<double> progress)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        using var resp = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Becomes -1 when the server sends no length, and progress is then never reported.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (!Directory.Exists(dest)) dest = Path.GetTempPath();
        // Overwrites any earlier download with the same name.
        var path = Path.Combine(dest, "ralleRioEditor.dmg");
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(path);
        var buf = new byte[81920];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            done += n;
            // Example: 40,960 of 163,840 bytes reports 0.25.
            if (total > 0) progress?.Report(done / (double)total);
        }
        return path;
    }
}
