using AdonisUI.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for LoadingView.xaml
    /// </summary>
    public partial class LoadingView : AdonisWindow
    {
        /// <summary>
        /// An AdonisWindow, not a UserControl; nothing else is set up here.
        /// </summary>
        public LoadingView()
        {
        }
    }
}
