using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for HardwareMonitorView.xaml
    /// </summary>
    public partial class HardwareMonitorView : UserControl
    {
        /// <summary>
        /// Code-behind for the hardware monitor screen; nothing else is set up here.
        /// </summary>
        public HardwareMonitorView()
        {
        }
    }
}
