using AdonisUI.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for RemeberedQuestionsView.xaml
    /// </summary>
    public partial class RememberedQuestionsView : AdonisWindow
    {
        /// <summary>
        /// The paired XAML of this AdonisWindow likewise declares no content of its own.
        /// </summary>
        public RememberedQuestionsView()
        {
        }
    }
}
