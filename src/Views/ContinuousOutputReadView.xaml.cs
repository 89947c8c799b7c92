using System.Windows.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for ContinuousOutputReadView.xaml
    /// </summary>
    public partial class ContinuousOutputReadView : UserControl
    {
        /// <summary>
        /// Code-behind for the continuous output read screen; nothing else is set up.
        /// </summary>
        public ContinuousOutputReadView()
        {
        }
    }
}
