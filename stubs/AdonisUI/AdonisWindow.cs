// Stand-in for the AdonisUI library (not served here): only the window type the plug-in's XAML
// and views derive from, a plain WPF window.
using System.Windows;

namespace AdonisUI.Controls
{
    public class AdonisWindow : Window
    {
    }
}
