using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for BridgeCalibrationView.xaml
    /// </summary>
    public partial class BridgeCalibrationView : UserControl
    {
        /// <summary>
        /// Code-behind for the bridge calibration screen; nothing else is set up here.
        /// </summary>
        public BridgeCalibrationView()
        {
        }
    }
}
