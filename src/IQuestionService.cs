/*
 * Asks a question and returns a bool answer, tells whether saved questions exist, and shows them.
 */
using System.Text.Json;
using System.Windows;

namespace RICBox.Product.R_RAA2S425x
{
    public interface IQuestionService
    {
        bool IsAnySavedQuestions { get; }
        bool ShowQuestion(string message, string caption, QuestionOptions options, string parameterizedMessage);
        void ShowSavedQuestions();
    }
}
