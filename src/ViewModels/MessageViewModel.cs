/*
 * Holds a message for display in a window, with actions that copy the current text to the
 * clipboard and close the window.
 */
using System.Windows;
using Stylet;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class MessageViewModel : Screen
    {
        private string _text;

        public MessageViewModel(string message)
        {
            Text = message;
        }
        public void CopyClick()
        {
            Clipboard.SetText(_text);
        }
        public void CloseClick()
        {
            RequestClose();
        }
        public string Text
        {
            get { return _text; }
            set { SetAndNotify(ref _text, value); }
        }
    }
}
