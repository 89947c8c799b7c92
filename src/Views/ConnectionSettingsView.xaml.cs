/*
 * Code-behind for the ConnectionSettingsView WPF user control; its constructor body is empty and
 * adds no logic.
 */
using MahApps.Metro.IconPacks;
using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for ConnectionSettingsView.xaml
    /// </summary>
    public partial class ConnectionSettingsView : UserControl
    {
        public ConnectionSettingsView()
        {
        }
    }
}
