/*
 * Lets the user review and edit the saved questions in place: deletions change the caller's
 * collection directly, and Restore rebuilds it from a snapshot taken at construction.
 */
using RICBox.Core;
using RICBox.UI.WPF.Core;
using RICBox.UI.WPF.Core.Plugins;
using Stylet;
using System.Collections.ObjectModel;
using System.Linq;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class RememberedQuestionsViewModel : Screen
    {
        #region Public Constructors

        /// <summary>
        /// The snapshot is filled at construction with new RememberedQuestion(item) for each entry,
        /// and Restore rebuilds the list from it.
        /// </summary>
        private readonly ObservableCollection<RememberedQuestion> _originalRememberedQuestions = new ObservableCollection<RememberedQuestion>();

        public RememberedQuestionsViewModel(ref ObservableCollection<RememberedQuestion> rememberedQuestions)
        {
            DisplayName = "Saved Notifications";
            // RememberedQuestions refers to the caller's collection, so edits made here are
            // visible to the caller.
            RememberedQuestions = rememberedQuestions;

            foreach (RememberedQuestion item in rememberedQuestions)
            {
                _originalRememberedQuestions.Add(new RememberedQuestion(item));
            }
        }

        #endregion

        #region Public Methods

        public void DeleteEntry(object parameter)
        {
            // This removes the first entry whose Text equals the parameter's string. With no
            // match, Remove receives null and the list is unchanged.
            RememberedQuestions.Remove(RememberedQuestions.FirstOrDefault(x => x.Text == parameter.ToString()));
        }

        public void DeleteAllEntries()
        {
            RememberedQuestions.Clear();
        }

        public void Restore()
        {
            RememberedQuestions.Clear();
            foreach (RememberedQuestion item in _originalRememberedQuestions)
            {
                RememberedQuestions.Add(new RememberedQuestion(item));
            }
        }
        #endregion

        #region Public Properties

        public ObservableCollection<RememberedQuestion> RememberedQuestions { get; init; }

        #endregion
    }
}
