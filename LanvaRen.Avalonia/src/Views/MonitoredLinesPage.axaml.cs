/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace LanvaRen.Avalonia.Views
{
    public partial class MonitoredLinesPage : UserControl
    {
        public MonitoredLinesPage()
        {
            // Generated from the paired XAML markup; builds the declared controls.
            InitializeComponent();
        }
    }
}
