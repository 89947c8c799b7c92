namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for NormalModeView.xaml
    /// </summary>
    public partial class NormalModeView
    {
        /// <summary>
        /// The XAML half of this partial class declares the ParentCanvas drawing area.
        /// </summary>
        public NormalModeView()
        {
        }
    }
}
