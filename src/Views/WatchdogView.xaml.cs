namespace RICBox.Product.R_RAA2S425x.Views
{
    /// <summary>
    /// Interaction logic for WatchdogView.xaml
    /// </summary>
    public partial class WatchdogView
    {
        /// <summary>
        /// The paired XAML of this UserControl declares no content of its own.
        /// </summary>
        public WatchdogView()
        {
        }
    }
}
