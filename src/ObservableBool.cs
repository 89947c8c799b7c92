/*
 * Holds a nullable bool and notifies PropertyChanged listeners with the name "Value" whenever
 * Value is assigned while EnableEvent is true.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace RICBox.Product.R_RAA2S425x
{
    public class ObservableBool: INotifyPropertyChanged
    {
        private bool? _value = false;
        public ObservableBool()
        {
            _value = false;
        }
  
        /// <summary>
        /// A null argument is stored as-is, so Value can start out null.
        /// </summary>
        public ObservableBool(bool? value_to_init)
        {
            _value = value_to_init;
        }

        public bool? Value 
        {
            get { return _value; }
            set
            {
                _value = value;
                // Fires on every assignment, even when the value is unchanged; setting EnableEvent
                // to false lets a caller update silently.
                if (EnableEvent)
                    OnPropertyChanged("Value");
            }
        }

        public bool EnableEvent { get; set; } = true;

        // field
        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // C# 6 and above
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
