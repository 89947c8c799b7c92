namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for OutputConfigView.xaml
    /// </summary>
    public partial class OutputConfigView
    {
        /// <summary>
        /// The paired XAML holds the input and output chart panes and axes.
        /// </summary>
        public OutputConfigView()
        {
        }
    }
}
