using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Velretix.Core;

namespace Velretix.App;

/// <summary>
/// Main application window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Undo step: set list plus manual dimensions.</summary>
    private class Snapshot
    {
        /// <summary>
        /// There are no initializers, so all three arrays stay null until assigned.
        /// </summary>
        public SetsOfData[] Sets;
        public StDimension[] MDims;
        public StAngleDimension[] MAngles;
    }

    /// <summary>
    /// Serializable form of a scan set as stored in a project file.
    /// </summary>
    private class SetRecord
    {
        /// <summary>
        /// null! only silences the nullable warning; the field is null until it is assigned.
        /// </summary>
        public ScannerReading[] Readings = null!;     // raw readings
        public float MoveX, MoveY, Theta;      // per-set move / rotation parameters
        public string? name;
        public string? timeRead;
        public bool visible;
        public int colorPoints, colorLines;       // per-set palette indices
        public STNotes[]? notes;             // per-set notes
    }

    private class ProjectFile
    {
        /// <summary>
        /// Every new ProjectFile starts at version 2 unless a stored value replaces it.
        /// </summary>
        public int Version = 2;
        public string? SourceFile;
        public bool Vertical;
        public SetRecord[]? Sets;
        public StDimension[]? ManualDims;       // user-placed dimensions
        public StAngleDimension[]? ManualAngleDims;
        public float Zoom, Ax, Ay;
        public Dictionary<string, string>? EmbeddedImages;
    }

    /// <summary>Persistent UI options: display toggles, limits, units, language,
    /// recent files.</summary>
    private class UiSettings
    {
        public bool ShowRaw;
        /// <summary>
        /// Only the corrected, points and traced views start on; the other display toggles start
        /// off.
        /// </summary>
        public bool ShowCorrected = true;
        public bool ShowPoints = true, ShowTraced = true;
        public bool ShowSignal;
        public bool ShowScannerPos;
        public bool ShowNotes, ShowMedia;
        /// <summary>
        /// Defaults are signal limit 500, long-shot limit 30000 and trace distance 27; both Ignore
        /// flags below start off.
        /// </summary>
        public double SignalLimit = 500, LongShotLimit = 30000,
            TraceMaxDist = 27;
        public bool IgnoreLowSignal, IgnoreLongShot;
        public string Units = "mm";
        public string Language = "en";     // interface language
        public int ScrollMode;
        public List<string> RecentFiles = new();
        public double ZoomSensitivity = 1.3;
        public string LastUpdateCheck = "";
    }
}
