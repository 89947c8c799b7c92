namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView
    {
        /// <summary>
        /// The XAML half of this partial class declares the DataFieldsListBox list.
        /// </summary>
        public MainView()
        {
        }
    }
}
