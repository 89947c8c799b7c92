/*
 * Asks the user questions through dialogs unless an answer to the same message text was saved
 * earlier. Saved answers are read and written through ISettingsSerializer on each call.
 * ShowSavedQuestions lets the user edit the saved list and then writes it back.
 */
using RICBox.Product.R_RAA2S425x.ViewModels;
using Stylet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RICBox.Product.R_RAA2S425x
{
    public class QuestionService : IQuestionService
    {
        private readonly IWindowManager _windowManager;
        /// <summary>
        /// The field is internal and not readonly, so other code in the assembly can replace the
        /// serializer.
        /// </summary>
        internal ISettingsSerializer _settingsSerializer = new SettingsSerializer();

        public QuestionService(IWindowManager windowManager)
        {
            _windowManager = windowManager;
        }

        public bool ShowQuestion(string message, string caption, QuestionOptions options, string parameterizedMessage)
        {
            var rememberedQuestions = _settingsSerializer.Deserialize();
            // The match is on message text only. Caption, options and parameterizedMessage are
            // ignored, and the first match wins.
            var previous = rememberedQuestions.FirstOrDefault(x => x.Text == message);
            if (previous is null)
            {
                // A true dialog result maps to choice 0, the first option label, and false maps to
                // 1.
                int result = _windowManager.ShowDialog(new QuestionViewModel(message, caption, _questionOptionsDict[options].Item1, _questionOptionsDict[options].Item2, parameterizedMessage)).Value ? 0 : 1;
                previous = new RememberedQuestion(message, new List<string>() { _questionOptionsDict[options].Item1, _questionOptionsDict[options].Item2 }, result);


                // IsSave is a static flag on QuestionViewModel, read after the dialog has closed.
                if (QuestionViewModel.IsSave)
                {
                    rememberedQuestions.Add(previous);
                    _settingsSerializer.Serialize(rememberedQuestions);
                }
            }

            // The method returns true only when choice 0 was made, either now or earlier.
            return previous.Choice == 0;
        }

        public void ShowSavedQuestions()
        {
            var savedQuestions = _settingsSerializer.Deserialize();
            // Passing by ref lets the view model replace the collection, and whatever collection
            // is left afterwards gets saved.
            _windowManager.ShowDialog(new RememberedQuestionsViewModel(ref savedQuestions));
            _settingsSerializer.Serialize(savedQuestions);
        }

        /// <summary>
        /// Each read deserializes the settings file again.
        /// </summary>
        public bool IsAnySavedQuestions => _settingsSerializer.Deserialize().Count > 0;

        private static readonly Dictionary<QuestionOptions, Tuple<string, string>> _questionOptionsDict = new()
        {
            { QuestionOptions.YesNo, Tuple.Create("Yes", "No") },
            { QuestionOptions.UpdateCancel, Tuple.Create("Update", "Cancel") }
        };
    }
}
