/*
 * Conductor that hosts the safety-monitor tabs, with one active at a time. Each tab view model
 * comes from an injected factory, and the tabs are built on first activation in a fixed order. The
 * common-mode voltage tab is inserted second, and only for one part.
 */
using RICBox.Core.ViewModels;
using ElmerexNET.UI.WPF.Common;
using Stylet;
using System;
using System.Windows;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class SafetyMonitorsViewModel : Conductor<IScreen>.Collection.OneActive
    {
        #region Private Members
        /// <summary>
        /// The fields hold factories rather than instances, so each tab is created only when
        /// OnInitialActivate adds it.
        /// </summary>
        private readonly Func<SensorSupervisionViewModel> _sensorSupervisionFunc;
        private readonly Func<CommonModeVoltageViewModel> _commonModeVoltageFunc;
        private readonly Func<ApplicationMonitorViewModel> _applicationMonitorFunc;
        private readonly Func<HardwareMonitorViewModel> _hardwareMonitorFunc;
        private readonly Func<FailureConfirmationViewModel> _failureConfirmationFunc;
        private readonly Func<WatchdogViewModel> _watchdogFunc;

        #endregion

        public SafetyMonitorsViewModel(
            IRaa2s425xViewModel raa2s425xViewModel,
            Func<SensorSupervisionViewModel> sensorSupervisionFunc,
            Func<CommonModeVoltageViewModel> commonModeVoltageFunc,
            Func<ApplicationMonitorViewModel> applicationMonitorFunc,
            Func<HardwareMonitorViewModel> hardwareMonitorFunc,
            Func<FailureConfirmationViewModel> failureConfirmationFunc,
            Func<WatchdogViewModel> watchdogFunc)
        {
            DisplayName = "Safety Monitors";
            Raa2s425xViewModel = raa2s425xViewModel;
            _sensorSupervisionFunc = sensorSupervisionFunc;
            _commonModeVoltageFunc = commonModeVoltageFunc;
            _applicationMonitorFunc = applicationMonitorFunc;
            _hardwareMonitorFunc = hardwareMonitorFunc;
            _failureConfirmationFunc = failureConfirmationFunc;
            _watchdogFunc = watchdogFunc;
        }

        #region Overrides
        /// <summary>
        /// Stylet calls OnInitialActivate only on the first activation, so these tabs are added
        /// once per conductor and later activations reuse them.
        /// </summary>
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            Items.Add(_sensorSupervisionFunc.Invoke());
            // The common-mode voltage tab exists only for the RAA2S4253; the part
            // is read once, so it is not re-evaluated later.
            if (Raa2s425xViewModel.PartNumber == Part.RAA2S4253)
                Items.Add(_commonModeVoltageFunc.Invoke());
            Items.Add(_applicationMonitorFunc.Invoke());
            Items.Add(_hardwareMonitorFunc.Invoke());
            Items.Add(_failureConfirmationFunc.Invoke());
            Items.Add(_watchdogFunc.Invoke());
        }

        #endregion
        #region Properties

        /// <summary>
        /// The shared product view model, which this class reads only for the part number.
        /// </summary>
        public IRaa2s425xViewModel Raa2s425xViewModel { get; }

        #endregion
    }
}
