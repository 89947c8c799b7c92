using AdonisUI.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for Questionview.xaml
    /// </summary>
    public partial class QuestionView : AdonisWindow
    {
        /// <summary>
        /// The paired XAML of this AdonisWindow declares no content of its own.
        /// </summary>
        public QuestionView()
        {
        }
    }
}
