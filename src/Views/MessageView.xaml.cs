using AdonisUI.Controls;

namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for Messageview.xaml
    /// </summary>
    public partial class MessageView : AdonisWindow
    {
        /// <summary>
        /// The XAML half of this window declares the Message text box.
        /// </summary>
        public MessageView()
        {
        }
    }
}
