using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for CustomScreenView.xaml
    /// </summary>
    public partial class CustomScreenView : UserControl
    {
        /// <summary>
        /// Code-behind for the custom screen; nothing else is set up here.
        /// </summary>
        public CustomScreenView()
        {
        }
    }
}
