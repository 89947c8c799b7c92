/*
 * Backs a question dialog: the constructor fixes the caption, message texts and button labels, and
 * the view binds IsRemember. SetResultAndClose copies that choice into the static IsSave and then
 * closes the dialog with the chosen answer.
 */
using Stylet;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class QuestionViewModel : Screen
    {
        #region Public constructors
        private bool _isRemember;
        public QuestionViewModel(string message, string caption, string positiveOption, string negativeOption, string parameterizedMessage)
        {
            this.DisplayName = caption;
            Text = message;
            ParameterizedText = parameterizedMessage;
            PositiveBtnText = positiveOption;
            NegativeBtnText = negativeOption;
        }

        /// <summary>
        /// Static, so the value is shared across all instances, and each SetResultAndClose
        /// overwrites it with that dialog's IsRemember.
        /// </summary>
        public static bool IsSave { get; internal set; }

        public void SetResultAndClose(object parameter)
        {
            IsSave = IsRemember;
            // The parameter must be a boxed bool, because any other type makes the cast throw.
            RequestClose((bool)parameter);
        }

        #endregion

        #region Public properties

        public string Text { get; init; }

        public string ParameterizedText { get; init; }

        public string PositiveBtnText { get; init; }

        public string NegativeBtnText { get; init; }

        public bool IsRemember
        {
            get => _isRemember;
            set => SetAndNotify(ref _isRemember, value);
        }

        #endregion
    }
}
