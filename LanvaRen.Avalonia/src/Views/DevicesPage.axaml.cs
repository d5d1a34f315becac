/*
 * Avalonia user control whose constructor only builds its interface from the paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LanvaRen.Avalonia.Views;

public partial class DevicesPage : UserControl
{
    public DevicesPage()
    {
        InitializeComponent();
    }
}
