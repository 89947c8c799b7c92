using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for FailureConfirmationView.xaml
    /// </summary>
    public partial class FailureConfirmationView : UserControl
    {
        /// <summary>
        /// Code-behind for the failure confirmation screen; nothing else is set up here.
        /// </summary>
        public FailureConfirmationView()
        {
        }
    }
}
