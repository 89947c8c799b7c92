using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for CustomStatusBarView.xaml
    /// </summary>
    public partial class CustomStatusBarView : UserControl
    {
        /// <summary>
        /// Code-behind for the custom status bar; nothing else is set up here.
        /// </summary>
        public CustomStatusBarView()
        {
        }
    }
}
