/*
 * Represents one numbered status indicator that may be bound to a data field. Fill and ToolTip are
 * computed on each read from that field, and an unbound indicator shows as gray with no tooltip.
 */
using RICBox.Core.ViewModels;
using System.Windows.Media;

namespace RICBox.Product.R_RAA2S425x
{

    public class StatusCheck
    {
        private readonly IDataFieldLiveVM _statusCheckField;

        public StatusCheck(IDataFieldLiveVM statusCheckField, int number)
        {
            _statusCheckField = statusCheckField;
            Number = number;
        }
        /// <summary>
        /// This constructor leaves the field null, so IsAvailable is false.
        /// </summary>
        public StatusCheck(int number)
        {
            Number = number;
        }

        /// <summary>
        /// The fill is light gray when unbound and white when bound. It turns light coral only when
        /// the value parses as a short equal to 1, so any other number or unparsable text stays
        /// white.
        /// </summary>
        public SolidColorBrush Fill
        {
            get
            {
                var fill = new SolidColorBrush(Colors.LightGray);

                if (_statusCheckField is not null)
                {
                    fill = new SolidColorBrush(Colors.White);
                    if (short.TryParse(_statusCheckField.ValueAsType?.ToString(), out short statusCheckData))
                    {
                        if (statusCheckData == 1)
                        {
                            fill = new SolidColorBrush(Colors.LightCoral);
                        }
                    }
                }

                return fill;
            }
        }

        public string ToolTip
        {
            get
            {
                if (_statusCheckField is null) return string.Empty;
                // The tooltip joins the field's display name and description with a colon.
                return _statusCheckField.DisplayName + ": " + _statusCheckField.Description;
            }
        }

        public int Number { get; private set; }

        public bool IsAvailable => _statusCheckField is not null;
    }

}
