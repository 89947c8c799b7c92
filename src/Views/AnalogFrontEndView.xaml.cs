using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for AnalogFrontEndView.xaml
    /// </summary>
    public partial class AnalogFrontEndView : UserControl
    {
        /// <summary>
        /// Code-behind for the analog front-end screen; nothing else is set up here.
        /// </summary>
        public AnalogFrontEndView()
        {
        }
    }
}
