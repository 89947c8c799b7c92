using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for ApplicationMonitorView.xaml
    /// </summary>
    public partial class ApplicationMonitorView : UserControl
    {
        /// <summary>
        /// Code-behind for the application monitor screen; nothing else is set up here.
        /// </summary>
        public ApplicationMonitorView()
        {
        }
    }
}
