/*
 * Builds the main window's menu, sidebar, status bar, canvas and help overlay in code, registering
 * controls in a shared name scope that is attached to the window and completed at the end.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace Velretix.App;

public partial class MainWindow : Window
{
    static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        // Registering makes the control findable by this name once the scope is attached to the
        // window.
        scope.Register(name, element);
        return element;
    }

    static void InitializeComponent(IServiceProvider sp, MainWindow root)
    {
        var scope = new NameScope();

        root.Title = "2dScanner";
        root.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Velretix.App/Assets/app_icon.ico")));
        root.Width = 1200;
        root.Height = 800;
        root.MinWidth = 900;
        root.MinHeight = 600;

        var menu = new Menu
        {
            [DockPanel.DockProperty] = Dock.Top,
            Items =
            {
                Named(scope, "MnuFileRoot", new MenuItem
                {
                    Header = "_File",
                    Items =
                    {
                        Named(scope, "MnuOpen", new MenuItem { Header = "_Open TXT" }),
                        Named(scope, "MnuImport", new MenuItem { Header = "Import TXT" }),
                        Named(scope, "MnuRecent", new MenuItem { Header = "Recent Files" }),
                        new Separator(),
                        Named(scope, "MnuLoadProject", new MenuItem { Header = "Load Project" }),
                        Named(scope, "MnuSaveProject", new MenuItem { Header = "Save Project" }),
                        Named(scope, "MnuSaveProjectAs", new MenuItem { Header = "Save Project As..." }),
                        new Separator(),
                        Named(scope, "MnuExportDxf", new MenuItem { Header = "_Export Visible to DXF", IsEnabled = false }),
                        new Separator(),
                        Named(scope, "MnuExit", new MenuItem { Header = "E_xit" }),
                    }
                }),
                Named(scope, "MnuEditRoot", new MenuItem
                {
                    Header = "_Edit",
                    Items =
                    {
                        Named(scope, "MnuUndo", new MenuItem
                        {
                            Header = "_Undo",
                            IsEnabled = false,
                            InputGesture = KeyGesture.Parse("Cmd+Z")
                        }),
                        Named(scope, "MnuRedo", new MenuItem
                        {
                            Header = "_Redo",
                            IsEnabled = false,
                            InputGesture = KeyGesture.Parse("Cmd+Shift+Z")
                        }),
                    }
                }),
                Named(scope, "MnuSettingsRoot", new MenuItem
                {
                    Header = "Settings",
                    Items =
                    {
                        Named(scope, "MnuSaveSettings", new MenuItem { Header = "Save Settings" }),
                        Named(scope, "MnuLoadSettings", new MenuItem { Header = "Load Settings" }),
                        Named(scope, "MnuLanguage", new MenuItem
                        {
                            Header = "Language",
                            Items =
                            {
                                Named(scope, "MnuLangEn", new MenuItem { Header = "English" }),
                                Named(scope, "MnuLangFr", new MenuItem { Header = "Français" }),
                                Named(scope, "MnuLangIt", new MenuItem { Header = "Italiano" }),
                                Named(scope, "MnuLangDe", new MenuItem { Header = "Deutsch" }),
                                Named(scope, "MnuLangEl", new MenuItem { Header = "Ελληνικά" }),
                                Named(scope, "MnuLangEs", new MenuItem { Header = "Español" }),
                            }
                        }),
                        Named(scope, "MnuUnits", new MenuItem
                        {
                            Header = "Units",
                            Items =
                            {
                                Named(scope, "MnuUnitMm", new MenuItem { Header = "mm" }),
                                Named(scope, "MnuUnitCm", new MenuItem { Header = "cm" }),
                                Named(scope, "MnuUnitM", new MenuItem { Header = "m" }),
                                Named(scope, "MnuUnitInch", new MenuItem { Header = "inch" }),
                            }
                        }),
                        Named(scope, "MnuMouseSens", new MenuItem { Header = "Mouse Sensitivity" }),
                        Named(scope, "MnuScrollMode", new MenuItem
                        {
                            Header = "Scroll / Trackpad",
                            Items =
                            {
                                Named(scope, "MnuScrollAuto", new MenuItem { Header = "Auto" }),
                                Named(scope, "MnuScrollMouse", new MenuItem { Header = "Mouse — ροδέλα = zoom" }),
                                Named(scope, "MnuScrollPad", new MenuItem { Header = "Trackpad — 2 δάχτυλα = pan, τσίμπημα = zoom" }),
                            }
                        }),
                        Named(scope, "MnuDxfSettings", new MenuItem { Header = "DXF Settings" }),
                        Named(scope, "MnuOpenSettingsFolder", new MenuItem { Header = "Open Settings Folder" }),
                    }
                }),
                Named(scope, "MnuHelpRoot", new MenuItem
                {
                    Header = "Help",
                    Items =
                    {
                        Named(scope, "MnuHelpContents", new MenuItem { Header = "Help Contents" }),
                        Named(scope, "MnuStartHelp", new MenuItem { Header = "Start Page" }),
                        Named(scope, "MnuCheckUpdates", new MenuItem { Header = "Check for Updates" }),
                        new Separator(),
                        Named(scope, "MnuAbout", new MenuItem { Header = "About" }),
                    }
                }),
            }
        };

        var statusBar = new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Background = Brush.Parse("#ECECEC"),
            Padding = new Thickness(8, 3, 8, 3),
            Child = new DockPanel
            {
                Children =
                {
                    Named(scope, "TxtCoords", new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        FontFamily = new FontFamily("Menlo,Consolas,monospace"),
                        Foreground = Brush.Parse("#333333")
                    }),
                    Named(scope, "TxtStatus", new TextBlock
                    {
                        Foreground = Brush.Parse("#333333")
                    }),
                }
            }
        };

        var visibilityPanel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(4, 4, 0, 0),
            Children =
            {
                Named(scope, "ChkRaw", new CheckBox { Content = "Raw Values" }),
                Named(scope, "ChkCorrected", new CheckBox { Content = "Corrected with pitch", IsChecked = true }),
                Named(scope, "ChkPoints", new CheckBox { Content = "Points", IsChecked = true }),
                Named(scope, "ChkSignal", new CheckBox { Content = "Signal Strength" }),
                Named(scope, "ChkTraced", new CheckBox { Content = "Traced Lines", IsChecked = true }),
                Named(scope, "ChkMaxDev", new CheckBox { Content = "Max Deviation (mm)" }),
                Named(scope, "ChkScannerPos", new CheckBox { Content = "2Dscanner Position" }),
                Named(scope, "ChkNotes", new CheckBox { Content = "Notes" }),
                Named(scope, "ChkMedia", new CheckBox { Content = "Media" }),
                Named(scope, "ChkDims", new CheckBox { Content = "Automatic Dimensions" }),
                Named(scope, "ChkManualDims", new CheckBox { Content = "Manual Dimensions" }),
            }
        };

        var filtersPanel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(4, 4, 0, 0),
            Children =
            {
                Named(scope, "ChkLowSignal", new CheckBox { Content = "Ignore Low Signal" }),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Named(scope, "LblSignalLimit", new TextBlock { Text = "Limit:", VerticalAlignment = VerticalAlignment.Center }),
                        Named(scope, "NumSignalLimit", new NumericUpDown
                        {
                            Value = 500m,
                            Minimum = 0m,
                            Maximum = 4000m,
                            Increment = 50m,
                            Width = 150
                        }),
                    }
                },
                Named(scope, "ChkLongShot", new CheckBox { Content = "Ignore Long Shots" }),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Named(scope, "LblLongShotLimit", new TextBlock { Text = "Limit:", VerticalAlignment = VerticalAlignment.Center }),
                        Named(scope, "NumLongShotLimit", new NumericUpDown
                        {
                            Value = 30000m,
                            Minimum = 100m,
                            Maximum = 100000m,
                            Increment = 500m,
                            Width = 160
                        }),
                    }
                },
                Named(scope, "LblTraceDist", new TextBlock { Text = "Traced Lines Max Dist.", Margin = new Thickness(0, 6, 0, 0) }),
                Named(scope, "NumTraceDist", new NumericUpDown
                {
                    Value = 27m,
                    Minimum = 1m,
                    Maximum = 500m,
                    Increment = 1m,
                    Width = 150,
                    HorizontalAlignment = HorizontalAlignment.Left
                }),
                Named(scope, "BtnApply", new Button { Content = "Apply / Επανυπολογισμός", Margin = new Thickness(0, 6, 0, 0) }),
            }
        };

        var movePerpPanel = Named(scope, "MovePerpPanel", new StackPanel
        {
            IsVisible = false,
            Spacing = 4,
            Children =
            {
                Named(scope, "LblMovePerp", new TextBlock { Text = "Move Perpendicular", FontWeight = FontWeight.Bold }),
                Named(scope, "LblPerp", new TextBlock { Text = "Κάθετη απόσταση:" }),
                Named(scope, "NumPerp", new NumericUpDown
                {
                    Value = 0m,
                    Increment = 5m,
                    FormatString = "F1",
                    Minimum = -1000000m,
                    Maximum = 1000000m,
                    Width = 150,
                    HorizontalAlignment = HorizontalAlignment.Left
                }),
                Named(scope, "LblPar", new TextBlock { Text = "Παράλληλη απόσταση:" }),
                Named(scope, "NumPar", new NumericUpDown
                {
                    Value = 0m,
                    Increment = 5m,
                    FormatString = "F1",
                    Minimum = -1000000m,
                    Maximum = 1000000m,
                    Width = 150,
                    HorizontalAlignment = HorizontalAlignment.Left
                }),
                Named(scope, "LblIncrement", new TextBlock { Text = "Increment" }),
                Named(scope, "NumIncrement", new NumericUpDown
                {
                    Value = 5m,
                    Increment = 1m,
                    FormatString = "F2",
                    Minimum = 0.001m,
                    Maximum = 10000m,
                    Width = 150,
                    HorizontalAlignment = HorizontalAlignment.Left
                }),
            }
        });

        var leftPanel = Named(scope, "LeftPanel", new StackPanel
        {
            Margin = new Thickness(8),
            Spacing = 8,
            Children =
            {
                Named(scope, "ExpVisibility", new Expander
                {
                    Header = "Visibility",
                    IsExpanded = true,
                    Content = visibilityPanel
                }),
                Named(scope, "ExpFilters", new Expander
                {
                    Header = "Filters",
                    IsExpanded = true,
                    Content = filtersPanel
                }),
                Named(scope, "ExpRotation", new Expander
                {
                    Header = "Rotation",
                    IsExpanded = false,
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Margin = new Thickness(4, 4, 0, 0),
                        Children =
                        {
                            Named(scope, "BtnRotM90", new Button { Content = "-90°" }),
                            Named(scope, "BtnRotP90", new Button { Content = "+90°" }),
                        }
                    }
                }),
                movePerpPanel,
                Named(scope, "ExpTools", new Expander
                {
                    Header = "Tools",
                    IsExpanded = false,
                    Content = new StackPanel
                    {
                        Spacing = 4,
                        Margin = new Thickness(4, 4, 0, 0),
                        Children =
                        {
                            Named(scope, "BtnLineX", new Button { Content = "Line to X axis", IsEnabled = false }),
                            Named(scope, "BtnLineY", new Button { Content = "Line to Y axis", IsEnabled = false }),
                        }
                    }
                }),
                Named(scope, "LblScans", new TextBlock
                {
                    Text = "Scans",
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 4, 0, 0)
                }),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Named(scope, "BtnSelMulti", new ToggleButton
                        {
                            Content = "+ Multi",
                            FontSize = 11,
                            Padding = new Thickness(6, 2, 6, 2),
                            [ToolTip.TipProperty] = "Σαν πατημένο Ctrl: κάθε κλικ προσθέτει/αφαιρεί scan από την επιλογή"
                        }),
                        Named(scope, "BtnSelRange", new ToggleButton
                        {
                            Content = "⇧ Range",
                            FontSize = 11,
                            Padding = new Thickness(6, 2, 6, 2),
                            [ToolTip.TipProperty] = "Σαν πατημένο Shift: κλικ επιλέγει όλη την περιοχή από το προηγούμενο scan"
                        }),
                    }
                },
                Named(scope, "ScanList", new StackPanel { Spacing = 2 }),
            }
        });

        var sidebar = new Border
        {
            [DockPanel.DockProperty] = Dock.Left,
            Background = Brush.Parse("#F4F4F4"),
            BorderBrush = Brush.Parse("#D0D0D0"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new DockPanel
            {
                Width = 235,
                Children =
                {
                    new StackPanel
                    {
                        [DockPanel.DockProperty] = Dock.Bottom,
                        Margin = new Thickness(8, 4, 8, 8),
                        Spacing = 4,
                        Children =
                        {
                            Named(scope, "LblUnits", new TextBlock { Text = "Units : mm", FontWeight = FontWeight.Bold }),
                            Named(scope, "LblProps", new TextBlock { Text = "Properties", FontWeight = FontWeight.Bold }),
                            Named(scope, "TxtProps", new TextBox
                            {
                                IsReadOnly = true,
                                AcceptsReturn = true,
                                MinHeight = 70,
                                FontSize = 11
                            }),
                        }
                    },
                    Named(scope, "LeftScroll", new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = leftPanel
                    }),
                }
            }
        };

        var helpOverlay = Named(scope, "HelpOverlay", new Border
        {
            Background = Brush.Parse("#FAFAF7"),
            Child = new DockPanel
            {
                MaxWidth = 840,
                Margin = new Thickness(28, 20, 28, 20),
                Children =
                {
                    new StackPanel
                    {
                        [DockPanel.DockProperty] = Dock.Bottom,
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Margin = new Thickness(0, 14, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            Named(scope, "BtnHelpWeb", new Button { Content = "Help Contents" }),
                            Named(scope, "BtnHelpYT", new Button { Content = "YouTube" }),
                            Named(scope, "BtnHelpClose", new Button { Content = "Close" }),
                        }
                    },
                    new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = Named(scope, "TxtStartHelp", new SelectableTextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 13,
                            LineHeight = 19,
                            Foreground = Brush.Parse("#222222")
                        })
                    },
                }
            }
        });

        root.Content = new DockPanel
        {
            Children =
            {
                menu,
                statusBar,
                sidebar,
                new Grid
                {
                    Children =
                    {
                        Named(scope, "Canvas", new ScanCanvas()),
                        helpOverlay,
                    }
                },
            }
        };

        NameScope.SetNameScope(root, scope);
        scope.Complete();
    }
}
