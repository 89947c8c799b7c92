namespace RICBox.Product.R_RAA2S425x.Views.Wizard
{
    /// <summary>
    /// WizardView.xaml 的互動邏輯
    /// </summary>
    public partial class WizardView
    {
        /// <summary>
        /// The paired XAML of this UserControl declares no content of its own.
        /// </summary>
        public WizardView()
        {
        }
    }
}
