/*
 * Builds a conductor that holds six child screens and keeps one of them active at a time. The
 * constructor only stores factory delegates. The first activation calls each factory once and adds
 * the result to Items, so no child view model exists before that point. The order of the Add calls
 * sets the order of the children in Items.
 */
using System;
using RICBox.Core.ViewModels;
using RICBox.UI.WPF.Core;
using Stylet;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class CustomScreenViewModel : Conductor<IScreen>.Collection.OneActive
    {
        /// <summary>
        /// Each field holds a factory that is called once, in OnInitialActivate, to create one
        /// child screen.
        /// </summary>
        private readonly Func<ContinuousOutputReadViewModel> _continuousOutputReadFunc;
        private readonly Func<BridgeCalibrationViewModel> _bridgeCalibrationFunc;
        private readonly Func<NormalModeViewModel> _normalModeFunc;
        private readonly Func<AnalogFrontEndViewModel> _analogFrontEndFunc;
        private readonly Func<OutputConfigViewModel> _outputConfigFunc;
        private readonly Func<SafetyMonitorsViewModel> _safetyMonitorsFunc;

        public CustomScreenViewModel(Func<ContinuousOutputReadViewModel> continuousOutputReadFunc,
            Func<BridgeCalibrationViewModel> bridgeCalibrationFunc,
            Func<NormalModeViewModel> normalModeFunc,
            Func<AnalogFrontEndViewModel> analogFrontEndFunc,
            Func<OutputConfigViewModel> outputConfigFunc,
            Func<SafetyMonitorsViewModel> safetyMonitorsFunc)
        {
            _continuousOutputReadFunc = continuousOutputReadFunc;
            _bridgeCalibrationFunc = bridgeCalibrationFunc;
            _normalModeFunc = normalModeFunc;
            _analogFrontEndFunc = analogFrontEndFunc;
            _outputConfigFunc = outputConfigFunc;
            _safetyMonitorsFunc = safetyMonitorsFunc;
        }

        /// <summary>
        /// Stylet calls OnInitialActivate only on the first activation, so the six children are
        /// added once and are not added again when the conductor is re-activated.
        /// </summary>
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();

            // custom content screens
            Items.Add(_analogFrontEndFunc());
            Items.Add(_bridgeCalibrationFunc());
            Items.Add(_outputConfigFunc());
            Items.Add(_safetyMonitorsFunc());
            Items.Add(_continuousOutputReadFunc()); 
            Items.Add(_normalModeFunc());
        }
    }
}
