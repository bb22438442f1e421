using Avalonia.Controls;

namespace Velretix.App;

/// <summary>
/// The window's behaviour: it joins the controls that InitializeComponent builds.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent(null, this);
    }
}
