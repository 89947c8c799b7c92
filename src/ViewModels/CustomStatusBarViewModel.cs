/*
 * Status-bar screen that reads OutMem, Shadow and NVM from the device, writes Shadow, and copies
 * between Shadow and NVM, all through one shared view model. The Btn*Click methods only set the
 * *IsOpen flags. The async actions do the device work: each checks CanExecuteCommandModeCommand,
 * wraps the device call in a LoadingViewModel, and in most cases sends PythonException to
 * HandleLostCommunication. Every Can* guard uses that same check, and the guards are re-raised on
 * ConnectionChanged and on any property change of the shared view model. OnInitialActivate
 * attaches event handlers and OnClose detaches them, so the two must stay paired.
 */
using ElmerexNET.Core.Events;
using Stylet;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RICBox.Core;
using RICBox.Core.Events;
using RICBox.Core.ViewModels;
using RICBox.Product.R_RAA2S425x.Views;
using Python.Runtime;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class CustomStatusBarViewModel : Screen,
        IHandleEvent<ConnectionChanged>
    {
        /// <summary>
        /// Passed to every LoadingViewModel created by the memory actions.
        /// </summary>
        internal IWindowManager _windowManager;
        private readonly IEventAgg _eventAggregator;

        public CustomStatusBarViewModel(IEventAgg eventAggregator,
            IRaa2s425xViewModel raa2s425x,
            IWindowManager windowManager)
        {
            _eventAggregator = eventAggregator;
            Raa2s425xViewModel = raa2s425x;
            _windowManager = windowManager;
        }

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }

        /// <summary>
        /// Stylet binds a Can-prefixed property as the guard of the action with the matching name.
        /// All three button guards use the same command-mode check, so the buttons are enabled or
        /// disabled together.
        /// </summary>
        public bool CanBtnReadClick => Raa2s425xViewModel.CanExecuteCommandModeCommand();
        public bool CanBtnWriteClick => Raa2s425xViewModel.CanExecuteCommandModeCommand();
        public bool CanBtnCopyClick => Raa2s425xViewModel.CanExecuteCommandModeCommand();

        /// <summary>
        /// Only sets the flag; no device access happens here. The reads run in ReadOutput,
        /// ReadShadow and ReadNVM.
        /// </summary>
        public void BtnReadClick()
        {
            ReadIsOpen = true;
        }

        public void BtnWriteClick()
        {
            WriteIsOpen = true;
        }

        public void BtnCopyClick()
        {
            CopyIsOpen = true;
        }

        /// <summary>
        /// The guard is checked again on entry, so a call made after the state has changed returns
        /// silently.
        /// </summary>
        public async Task ReadOutput()
        {
            if (!Raa2s425xViewModel.CanExecuteCommandModeCommand())
            {
                return;
            }

            try
            {
                // The using block disposes the loading object as soon as ReadMemory finishes or
                // throws, so it does not cover the overwrite step that follows.
                using (new LoadingViewModel("Reading OutMem...", _windowManager))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.ReadMemory(Memory.OutMem);
                }
                // OutMem is overwritten in RICBox without asking whenever any diff entry has
                // MemType OutMem. If there is no such entry, nothing is overwritten and no status
                // message is sent.
                if (Raa2s425xViewModel.Diffs.AllDiffs.Any(x => x.MemType == Memory.OutMem))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.OverwriteVirtualMemory(Memory.OutMem);
                    Raa2s425xViewModel.SendStatusBarMessage("Virtual OutMem overwritten");
                }
            }
            catch (PythonException exc)
            {
                // Only PythonException is caught here; any other exception goes back to the
                // caller.
                Raa2s425xViewModel.HandleLostCommunication(exc);
            }
        }

        public async Task ReadShadow()
        {
            if (!Raa2s425xViewModel.CanExecuteCommandModeCommand())
            {
                return;
            }

            try
            {
                using (new LoadingViewModel("Reading Shadow...", _windowManager))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.ReadMemory(Memory.Shadow);
                }

                // Shadow needs both a Shadow diff and a yes from the user. Because of the
                // short-circuit &&, the question is shown only when such a diff exists.
                if (Raa2s425xViewModel.Diffs.AllDiffs.Any(x => x.MemType == Memory.Shadow) &&
                    Raa2s425xViewModel.ShowQuestion(
                        "Do you want to overwrite Shadow memory content in RICBox?",
                        $"{Memory.Shadow} memory read"))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.OverwriteVirtualMemory(Memory.Shadow);
                    Raa2s425xViewModel.SendStatusBarMessage("Virtual Shadow overwritten");
                }
            }
            catch (PythonException exc)
            {
                Raa2s425xViewModel.HandleLostCommunication(exc);
            }
        }

        public async Task ReadNVM()
        {
            if (!Raa2s425xViewModel.CanExecuteCommandModeCommand())
            {
                return;
            }

            try
            {
                using (new LoadingViewModel("Reading Nvm...", _windowManager))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.ReadMemory(Memory.Nvm);
                }

                // NVM follows the OutMem rule: it is overwritten without confirmation when any Nvm
                // diff exists.
                if (Raa2s425xViewModel.Diffs.AllDiffs.Any(x => x.MemType == Memory.Nvm))
                {
                    await Raa2s425xViewModel.Raa2s425xProduct.OverwriteVirtualMemory(Memory.Nvm);
                    Raa2s425xViewModel.SendStatusBarMessage("Virtual Nvm overwritten");
                }
            }
            catch (PythonException exc)
            {
                Raa2s425xViewModel.HandleLostCommunication(exc);
            }
        }

        /// <summary>
        /// Unlike the other actions, there is no try/catch here, so a PythonException from
        /// InternalWriteShadow is not caught in this method.
        /// </summary>
        public async Task WriteShadow()
        {
            if (!Raa2s425xViewModel.CanExecuteCommandModeCommand())
            {
                return;
            }

            if (Raa2s425xViewModel.ShowQuestion(
                "Do you want to overwrite device Shadow memory content?",
                $"{Memory.Shadow} memory write"))
            {
                using (new LoadingViewModel("Writing Shadow...", _windowManager))
                {
                    await Raa2s425xViewModel.InternalWriteShadow();
                }
            }
        }

        public async Task CopyShadowToNVM()
        {
            if (!Raa2s425xViewModel.CanExecuteCommandModeCommand())
            {
                return;
            }

            // The user must confirm before the copy runs. Declining does nothing, and no message
            // is sent.
            if (Raa2s425xViewModel.ShowQuestion(
                $"{Memory.Shadow} memory content will overwrite current NVM content. Do you want to overwrite NVM?",
                $"Copy {Memory.Shadow} to NVM"))
            {
                try
                {
                    using (new LoadingViewModel("Coping Shadow to Nvm...", _windowManager))
                    {
                        await Raa2s425xViewModel.Raa2s425xProduct.CopyShadowToNVM();
                    }
                    // The message is sent outside the using block, so the loading object is
                    // already disposed. A PythonException skips the message.
                    Raa2s425xViewModel.SendStatusBarMessage("Shadow copied to NVM");
                }
                catch (PythonException exc)
                {
                    Raa2s425xViewModel.HandleLostCommunication(exc);
                }
            }
        }

        public async Task CopyNVMToShadow()
        {
            if (!Raa2s425xViewModel.CanExecuteCommandModeCommand())
            {
                return;
            }

            if (Raa2s425xViewModel.ShowQuestion(
                $"NVM content will overwrite current Shadow memory content. Do you want to overwrite Shadow memory ? ",
                $"Copy NVM to {Memory.Shadow}"))
            {
                try
                {
                    using (new LoadingViewModel("Coping Nvm to Shadow...", _windowManager))
                    {
                        await Raa2s425xViewModel.Raa2s425xProduct.CopyNVMToShadow();
                    }
                    // Reached only after CopyNVMToShadow completes without throwing.
                    Raa2s425xViewModel.SendStatusBarMessage("NVM copied to Shadow");
                }
                catch (PythonException exc)
                {
                    Raa2s425xViewModel.HandleLostCommunication(exc);
                }
            }
        }

        /// <summary>
        /// SetAndNotify raises PropertyChanged only when the value actually changes.
        /// </summary>
        private bool _readIsOpen;
        public bool ReadIsOpen
        {
            get => _readIsOpen;
            set => SetAndNotify(ref _readIsOpen, value);
        }

        private bool _writeIsOpen;
        public bool WriteIsOpen
        {
            get => _writeIsOpen;
            set => SetAndNotify(ref _writeIsOpen, value);
        }

        private bool _copyIsOpen;
        public bool CopyIsOpen
        {
            get => _copyIsOpen;
            set => SetAndNotify(ref _copyIsOpen, value);
        }

        /// <summary>
        /// True only when the device is both in command mode and connected.
        /// </summary>
        public bool InCommandModeVisible =>
            Raa2s425xViewModel.IsInCommandMode && Raa2s425xViewModel.IsConnected;

        /// <summary>
        /// Guards for the six memory actions. They share one condition with the button guards and
        /// are re-raised together with them.
        /// </summary>
        public bool CanReadOutput => Raa2s425xViewModel.CanExecuteCommandModeCommand();
        public bool CanReadShadow => Raa2s425xViewModel.CanExecuteCommandModeCommand();
        public bool CanReadNVM => Raa2s425xViewModel.CanExecuteCommandModeCommand();
        public bool CanWriteShadow => Raa2s425xViewModel.CanExecuteCommandModeCommand();
        public bool CanCopyShadowToNVM => Raa2s425xViewModel.CanExecuteCommandModeCommand();
        public bool CanCopyNVMToShadow => Raa2s425xViewModel.CanExecuteCommandModeCommand();

        /// <summary>
        /// Computed by scanning AllDiffs on every get and has no backing field, so changes reach
        /// the view only through DataField_PropertyChanged.
        /// </summary>
        public bool IsShadowDiff => Raa2s425xViewModel.Diffs.AllDiffs.Any(x => x.MemType == Memory.Shadow);

        /// <summary>
        /// IsOwi and IsI2c are set only by DetermineProtocol. At most one of them is true, and both
        /// are false for any other protocol value.
        /// </summary>
        private bool _isOwi;
        public bool IsOwi
        {
            get => _isOwi;
            set => SetAndNotify(ref _isOwi, value);
        }

        private bool _isI2c;
        public bool IsI2c
        {
            get => _isI2c;
            set => SetAndNotify(ref _isI2c, value);
        }

        /// <summary>
        /// Execute.OnUIThreadSync runs the notifications synchronously on the UI thread, so the
        /// event can come from any thread. IsShadowDiff is not re-raised here.
        /// </summary>
        public void Handle(ConnectionChanged e)
        {
            Execute.OnUIThreadSync(()
            => {
                NotifyOfPropertyChange(() => InCommandModeVisible);
                NotifyOfPropertyChange(() => CanReadOutput);
                NotifyOfPropertyChange(() => CanReadShadow);
                NotifyOfPropertyChange(() => CanReadNVM);
                NotifyOfPropertyChange(() => CanWriteShadow);
                NotifyOfPropertyChange(() => CanCopyShadowToNVM);
                NotifyOfPropertyChange(() => CanCopyNVMToShadow);
                NotifyOfPropertyChange(() => CanBtnReadClick);
                NotifyOfPropertyChange(() => CanBtnWriteClick);
                NotifyOfPropertyChange(() => CanBtnCopyClick);
            });
        }

        internal void DetermineProtocol()
        {
            // A null ValueAsType becomes an empty string, which clears both flags. For example,
            // "I2C" gives IsI2c true and IsOwi false, while "SPI" gives both false.
            var proto = Raa2s425xViewModel.DataFieldMap["serial_adapter_protocol"].ValueAsType?.ToString() ?? "";
            IsOwi = proto == "OWI";
            IsI2c = proto == "I2C";
        }

        /// <summary>
        /// DetermineProtocol runs once before the handlers are attached, so the flags are correct
        /// even if board_firmware_version never changes. Every item in DataFields gets the diff
        /// handler.
        /// </summary>
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            _eventAggregator.Subscribe(this);
            DetermineProtocol();
            Raa2s425xViewModel.PropertyChanged += Raa2s425xViewModel_PropertyChanged;
            // The protocol is recomputed when board_firmware_version changes, not when
            // serial_adapter_protocol itself changes.
            Raa2s425xViewModel.DataFieldMap["board_firmware_version"].PropertyChanged += BoardFirmwareVersion_PropertyChanged;
            foreach (var field in Raa2s425xViewModel.DataFields)
            {
                field.PropertyChanged += DataField_PropertyChanged;
            }
        }

        /// <summary>
        /// Detaches everything OnInitialActivate attached, so the shared view model no longer holds
        /// references to this screen or calls it after it closes.
        /// </summary>
        protected override void OnClose()
        {
            _eventAggregator.Unsubscribe(this);
            Raa2s425xViewModel.PropertyChanged -= Raa2s425xViewModel_PropertyChanged;

            // When DataFieldMap is empty, the board_firmware_version lookup and the per-field
            // detach loop are skipped entirely.
            if (Raa2s425xViewModel.DataFieldMap.Count > 0)
            {
                Raa2s425xViewModel.DataFieldMap["board_firmware_version"].PropertyChanged -= BoardFirmwareVersion_PropertyChanged;
                foreach (var field in Raa2s425xViewModel.DataFields)
                {
                    field.PropertyChanged -= DataField_PropertyChanged;
                }
            }
            base.OnClose();
        }

        /// <summary>
        /// Any property change on the shared view model re-raises the command-mode indicator and
        /// all guards, because CanExecuteCommandModeCommand reads more than one of its properties.
        /// </summary>
        private void Raa2s425xViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => InCommandModeVisible);
            NotifyOfPropertyChange(() => CanBtnReadClick);
            NotifyOfPropertyChange(() => CanBtnWriteClick);
            NotifyOfPropertyChange(() => CanBtnCopyClick);
            NotifyOfPropertyChange(() => CanReadOutput);
            NotifyOfPropertyChange(() => CanReadShadow);
            NotifyOfPropertyChange(() => CanReadNVM);
            NotifyOfPropertyChange(() => CanWriteShadow);
            NotifyOfPropertyChange(() => CanCopyShadowToNVM);
            NotifyOfPropertyChange(() => CanCopyNVMToShadow);
        }

        /// <summary>
        /// Recomputes the protocol flags whenever the firmware-version field raises any property
        /// change.
        /// </summary>
        private void BoardFirmwareVersion_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DetermineProtocol();
        }

        /// <summary>
        /// Any property change on any data field re-raises IsShadowDiff, whichever property
        /// changed.
        /// </summary>
        private void DataField_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => IsShadowDiff);
        }
    }
}
