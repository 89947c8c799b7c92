/*
 * Watchdog tab whose visibility properties follow the "watchdog_operation" and "watchdog_action"
 * data fields. Change handlers are attached on first activation and removed on close, and they
 * tell the view to re-read those properties.
 */
using RICBox.Core.ViewModels;
using Stylet;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class WatchdogViewModel : Screen
    {
        public WatchdogViewModel(IRaa2s425xViewModel raa2s425x)
        {
            DisplayName = "Watchdog";
            Raa2s425xViewModel = raa2s425x;
        }
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            // The map is indexed directly, so a missing key throws here.
            Raa2s425xViewModel.DataFieldMap["watchdog_operation"].PropertyChanged += WatchdogOperation_PropertyChanged;
            Raa2s425xViewModel.DataFieldMap["watchdog_action"].PropertyChanged += WatchdogAction_PropertyChanged;
        }

        protected override void OnClose()
        {
            // If the first lookup throws, the second handler stays attached. The exception is
            // swallowed so that base.OnClose still runs.
            try
            {
                Raa2s425xViewModel.DataFieldMap["watchdog_operation"].PropertyChanged -= WatchdogOperation_PropertyChanged;
                Raa2s425xViewModel.DataFieldMap["watchdog_action"].PropertyChanged -= WatchdogAction_PropertyChanged;
            }
            catch (KeyNotFoundException) { }
            base.OnClose();
        }

        private void WatchdogAction_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => VisibleResetDigitalCore);
        }

        private void WatchdogOperation_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => IsWindowedWatchdog);
            NotifyOfPropertyChange(() => VisibleWindowedWatchdog);
        }


        #region Properties
        public IRaa2s425xViewModel Raa2s425xViewModel { get; }
        /// <summary>
        /// Operation "1" turns on both windowed flags, and action "0" shows the reset option. A
        /// null value gives false.
        /// </summary>
        public bool IsWindowedWatchdog => Raa2s425xViewModel.DataFieldMap["watchdog_operation"].ValueAsType?.ToString() == "1";
        public bool VisibleWindowedWatchdog => Raa2s425xViewModel.DataFieldMap["watchdog_operation"].ValueAsType?.ToString() == "1";
        public bool VisibleResetDigitalCore => Raa2s425xViewModel.DataFieldMap["watchdog_action"].ValueAsType?.ToString() == "0";
        #endregion


    }
}
