/*
 * Sets up a wizard with a single communication-settings screen and exposes the product view model
 * it was given.
 */
using ElmerexNET.Core.Events;
using RICBox.UI.WPF.Core.Plugins;
using RICBox.UI.WPF.Core.Wizard;
using System;
using System.Collections.Generic;

namespace RICBox.Product.R_RAA2S425x.ViewModels.Wizard
{
    public class WizardViewModel : WizardConductor<ProductPluginContext>
    {

        public class ScreenNames
        {
            public const string CommunicationSettings = "CommunicationSettings";
        }

        /// <summary>
        /// Wizard screen names. The constructor pairs the entry at index 0 with the
        /// CommunicationSettings factory, so a name added here needs a matching ScreenEntry.
        /// </summary>
        public static IReadOnlyList<string> WizardScreenNames { get; } = new List<string>
        {
            ScreenNames.CommunicationSettings,
        };


        public WizardViewModel(
            IEventAgg eventAggregator
            , IRaa2s425xViewModel raa2s425xViewModel
            , Func<CommunicationSettingsViewModel> commSettingsFunc
        ) : base(eventAggregator)
        {
            Raa2s425xViewModel = raa2s425xViewModel;

            // Each entry gets the factory, not a finished view model, so a
            // CommunicationSettingsViewModel is built only when that factory is invoked.
            Screens = new List<ScreenEntry<ProductPluginContext>>
            {
                new ScreenEntry<ProductPluginContext>(WizardScreenNames[0], commSettingsFunc)
            };
        }

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }

        /// <summary>
        /// Get-only, so the list is fixed in the constructor, and this override answers the base
        /// WizardConductor's Screens with it.
        /// </summary>
        public override IList<ScreenEntry<ProductPluginContext>> Screens
        {
            get;
        }
    }
}
