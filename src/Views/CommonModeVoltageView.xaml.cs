using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for CommonModeVoltageView.xaml
    /// </summary>
    public partial class CommonModeVoltageView : UserControl
    {
        /// <summary>
        /// Code-behind for the common-mode voltage screen; nothing else is set up here.
        /// </summary>
        public CommonModeVoltageView()
        {
        }
    }
}
