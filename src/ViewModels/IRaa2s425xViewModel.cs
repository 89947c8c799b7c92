/*
 * Describes the product view model: the product itself, message box and dialog services,
 * connection and mode flags, question and status-bar helpers, dump saving and loading, and the
 * checks behind command availability. IsReading is the only property with a setter, so it is the
 * one flag callers can set directly.
 */
using ElmerexNET.Core;
using RICBox.Core.ViewModels;
using Python.Runtime;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public interface IRaa2s425xViewModel : IProductVM
    {
        IRaa2s425x Raa2s425xProduct { get; }
        IMessageBoxService MessageBox { get; }
        IIODialogService Dialog { get; }
        bool IsNotConnected { get; }
        bool IsInCommandMode { get; } 
        bool IsReading { get; set; }

        int PartNumber { get; }

        Task InternalWriteShadow(int? offset = null, int? count = null);
        bool ShowQuestion(string message, string caption, QuestionOptions options = QuestionOptions.YesNo, string parameterizedMessage = null);
        void ShowSavedQuestions();
        void RaiseCanExecuteChangedProductVM();
        void HandleLostCommunication(PythonException ex);
        void SendStatusBarMessage(string message);
        void SendStatusBarMessage(List<string> messages);

        Task SaveDump(string memory);
        Task LoadDump();

        bool CanExecuteCommandModeCommand();
        bool CanExecuteDumpCommand();
    }
}
