/*
 * Models one monitor-table row as a Stylet screen. It derives a limit-check value from an output
 * field and shows limits either as two editable fields with a disable toggle, or as fixed strings.
 * The constructor chosen sets the mode. Output changes re-raise DataForLimitCheck, limit changes
 * recompute DisCheck, and OnClose removes these handlers. The DisCheck setter writes the limit
 * fields itself, and _unlockUpdate keeps those writes from feeding back into DisCheck.
 */
using RICBox.Core.ViewModels;
using Stylet;
using System;
using System.ComponentModel;
using System.Globalization;

namespace RICBox.Product.R_RAA2S425x
{
    public class ApplicationMonitorLine : Screen
    {
        /// <summary>
        /// This upper limit marks the check as disabled. When it is null, the upper field's
        /// MaxValue is used instead, both in Limit_PropertyChanged and in the DisCheck setter.
        /// </summary>
        private readonly int? _customUpperLimitOnDisable;

        // Used for calculating  DataForLimitCheck
        private readonly int? _subtract;
        /// <summary>
        /// Only one of _subtract and _divider is set, depending on the constructor, and
        /// DataForLimitCheck tests _subtract first.
        /// </summary>
        private readonly int? _divider;

        private bool? _disCheck = false;
        /// <summary>
        /// These are the limits restored when DisCheck is cleared. They are seeded from the fields'
        /// defaults and overwritten with the current values each time DisCheck becomes true.
        /// </summary>
        private int _upperLimitStored;
        private int _lowerLimitStored;
        private readonly bool _isThickSeparator;
        /// <summary>
        /// This is false only while the DisCheck setter runs, so Limit_PropertyChanged skips
        /// recomputing _disCheck from the setter's own SetAndLock writes.
        /// </summary>
        private bool _unlockUpdate = true;

        public ApplicationMonitorLine(IDataFieldLiveVM outMemField, IDataFieldLiveVM measEnaField, int divider, IDataFieldLiveVM upperLimitField, IDataFieldLiveVM lowerLimitField, bool isThickSeparator = false, int? customUpperLimitOnDisable = null)
        {
            OutMemField = outMemField;
            MeasEnaField = measEnaField;
            _divider = divider;
            UpperLimitField = upperLimitField;
            LowerLimitField = lowerLimitField;
            _isThickSeparator = isThickSeparator;
            _customUpperLimitOnDisable = customUpperLimitOnDisable;

            OutMemField.PropertyChanged += OutMemField_PropertyChanged;
            UpperLimitField.PropertyChanged += Limit_PropertyChanged;
            LowerLimitField.PropertyChanged += Limit_PropertyChanged;

            _upperLimitStored = int.Parse(UpperLimitField.DefaultValue.ToString(), CultureInfo.InvariantCulture);
            _lowerLimitStored = int.Parse(LowerLimitField.DefaultValue.ToString(), CultureInfo.InvariantCulture);
            // Computes the initial DisCheck from the current limit values. The handler ignores its
            // arguments, so nulls are passed.
            Limit_PropertyChanged(null, null);
        }

        /// <summary>
        /// Fixed-limit form: the shown value is the output minus subtract, and the row has no
        /// limit fields to lock.
        /// </summary>
        public ApplicationMonitorLine(IDataFieldLiveVM outMemField, IDataFieldLiveVM measEnaField, int subtract, IDataFieldLiveVM enaCheckField, int upperLimit, int lowerLimit, bool isThickSeparator = false)
        {
            OutMemField = outMemField;
            MeasEnaField = measEnaField;
            _subtract = subtract;
            EnaCheckField = enaCheckField;
            UpperLimit = upperLimit.ToString(CultureInfo.InvariantCulture);
            LowerLimit = lowerLimit.ToString(CultureInfo.InvariantCulture);
            _isThickSeparator = isThickSeparator;

            OutMemField.PropertyChanged += OutMemField_PropertyChanged;
        }

        protected override void OnClose()
        {
            base.OnClose();

            // The fixed-limit constructor leaves both limit fields null and never subscribes to
            // them, hence the null checks.
            OutMemField.PropertyChanged -= OutMemField_PropertyChanged;
            if (UpperLimitField is not null)
            {
                UpperLimitField.PropertyChanged -= Limit_PropertyChanged;
            }

            if (LowerLimitField is not null)
            {
                LowerLimitField.PropertyChanged -= Limit_PropertyChanged;
            }
        }

        private void OutMemField_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(DataForLimitCheck));
        }


        /// <summary>
        /// Both conditions must hold. Example: with upper MaxValue 1000, no custom limit and lower
        /// MinValue 0, upper 1000 with lower 0 gives DisCheck true, while upper 999 gives false.
        /// </summary>
        private void Limit_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_unlockUpdate && UpperLimitField != null && LowerLimitField != null)
            {
                int customUpperLimit = _customUpperLimitOnDisable is null ? int.Parse(UpperLimitField.MaxValue.ToString(), CultureInfo.InvariantCulture) : _customUpperLimitOnDisable.Value;
                _disCheck = int.Parse(UpperLimitField.ValueAsType?.ToString(), CultureInfo.InvariantCulture) == customUpperLimit &&
                    int.Parse(LowerLimitField.ValueAsType?.ToString(), CultureInfo.InvariantCulture) == int.Parse(LowerLimitField.MinValue.ToString(), CultureInfo.InvariantCulture);
                NotifyOfPropertyChange(nameof(DisCheck));
            }
        }

        public IDataFieldLiveVM OutMemField { get; }

        public bool IsMeasEnaField => MeasEnaField != null;
        public IDataFieldLiveVM MeasEnaField { get; }

        /// <summary>
        /// Example: with divider 4, output 10 gives floor(2.5) = 2, and output -3 gives
        /// floor(-0.75) = -1 rather than the 0 of integer division. With subtract 50, output 120
        /// gives 70. Output that does not parse as int gives an empty string.
        /// </summary>
        public string DataForLimitCheck
        {
            get
            {
                string data = string.Empty;
                if (_subtract is not null)
                {
                    if (int.TryParse(OutMemField.ValueAsType?.ToString(), out int memData))
                    {
                        data = (memData - _subtract)?.ToString();
                    }
                }
                else if (_divider is not null)
                {
                    if (int.TryParse(OutMemField.ValueAsType?.ToString(), out int memData))
                    {
                        var res = (int)Math.Floor(memData / (double)_divider.Value);
                        data = res.ToString(CultureInfo.InvariantCulture);
                    }
                }

                return data;
            }
        }

        public bool IsEnaCheckField => EnaCheckField is not null;
        public IDataFieldLiveVM EnaCheckField { get; }

        public bool IsDisCheckField => EnaCheckField is null;

        public bool? DisCheck
        {
            get => _disCheck;
            set
            {
                // Lock first so that each SetAndLock below skips the recheck in
                // Limit_PropertyChanged; the lock is released at the end.
                _unlockUpdate = false;

                SetAndNotify(ref _disCheck, value);
                // Setting true saves the current limits, then pins lower to MinValue and upper to
                // the custom value or MaxValue. Any other value, null included, restores the saved
                // limits, which are still the defaults if the check was never disabled.
                if (_disCheck == true)
                {
                    if (LowerLimitField is not null)
                    {
                        _lowerLimitStored = int.Parse(LowerLimitField.ValueAsType?.ToString(), CultureInfo.InvariantCulture);
                        LowerLimitField.SetAndLock(int.Parse(LowerLimitField.MinValue.ToString(), CultureInfo.InvariantCulture));
                    }

                    if (UpperLimitField is not null)
                    {
                        _upperLimitStored = int.Parse(UpperLimitField.ValueAsType?.ToString(), CultureInfo.InvariantCulture);

                        int customUpperLimit = _customUpperLimitOnDisable is null ? int.Parse(UpperLimitField.MaxValue.ToString(), CultureInfo.InvariantCulture) : _customUpperLimitOnDisable.Value;
                        UpperLimitField.SetAndLock(customUpperLimit);
                    }
                }
                else
                {
                    if (UpperLimitField is not null)
                    {
                        UpperLimitField.SetAndLock(_upperLimitStored);
                    }

                    if (LowerLimitField is not null)
                    {
                        LowerLimitField.SetAndLock(_lowerLimitStored);
                    }
                }

                _unlockUpdate = true;
            }
        }

        /// <summary>
        /// After the first constructor both limit fields are set, and after the second both are
        /// null, so exactly one of IsLimitsFields and IsLimits is true.
        /// </summary>
        public bool IsLimitsFields => UpperLimitField is not null && LowerLimitField is not null;
        public IDataFieldLiveVM UpperLimitField { get; }
        public IDataFieldLiveVM LowerLimitField { get; }

        public bool IsLimits => UpperLimitField is null && LowerLimitField is null;
        public string UpperLimit { get; }
        public string LowerLimit { get; }

        public bool IsThickSeparator => _isThickSeparator;

    }
}
