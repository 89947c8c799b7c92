/*
 * Shows a message window as soon as it is constructed and closes it on Dispose, which suits a
 * using block around slow work. The three-argument form also holds the device view model's
 * IsReading flag true until Dispose.
 */
using Stylet;
using System;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class LoadingViewModel : Screen, IDisposable
    {
        private readonly IRaa2s425xViewModel _raa2s425xViewModel;
        private string _text;

        public LoadingViewModel(string message, IWindowManager windowManager)
        {
            Text = message;
            windowManager.ShowWindow(this);
        }
        public LoadingViewModel(string message, IWindowManager windowManager, IRaa2s425xViewModel raa2s425xViewModel)
        {
            Text = message;
            _raa2s425xViewModel = raa2s425xViewModel;
            windowManager.ShowWindow(this);
            _raa2s425xViewModel.IsReading = true;
        }

        public void Dispose()
        {
            RequestClose();
            // Null when the two-argument constructor was used, in which case IsReading is left
            // alone.
            if(_raa2s425xViewModel != null)
                _raa2s425xViewModel.IsReading = false;
            GC.SuppressFinalize(this);
        }
        public string Text { get => _text; set => SetAndNotify(ref _text, value); }
    }
}
