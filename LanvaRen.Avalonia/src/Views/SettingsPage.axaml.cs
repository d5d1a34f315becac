using Avalonia.Controls;

namespace LanvaRen.Avalonia.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        // Loads the XAML, whose checkbox bindings expect a SettingsPageViewModel DataContext.
        InitializeComponent();
    }
}
