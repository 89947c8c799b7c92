/*
 * Wizard page for communication settings that exposes the shared product view model for binding
 * and holds no logic of its own.
 */
using RICBox.UI.WPF.Core.Plugins;
using RICBox.UI.WPF.Core.Wizard;

namespace RICBox.Product.R_RAA2S425x.ViewModels.Wizard
{
    public class CommunicationSettingsViewModel : WizardScreen<ProductPluginContext>
    {
        public CommunicationSettingsViewModel(IRaa2s425xViewModel raa2s425xVM)
        {
            Raa2s425xViewModel = raa2s425xVM;
        }

        #region Properties

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }

        #endregion
    }
}
