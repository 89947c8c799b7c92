/*
 * Product view model for the RAA2S425x device that wraps the product's Python-backed memory
 * operations (reads, Shadow writes, dumps) with UI prompts, status-bar messages and enablement
 * checks. Initialize must run before any question is shown, because it creates the question
 * service that ShowQuestion and ShowSavedQuestions use. After connecting or reading, each memory
 * type for which Diffs lists a difference is overwritten in virtual memory: Nvm and OutMem are
 * overwritten without asking, and Shadow only after the user agrees. A PythonException from a
 * product call goes through HandleLostCommunication, which queues an error box and rethrows.
 */
using RICBox.Core;
using RICBox.Core.ViewModels;
using ElmerexNET.Core;
using Stylet;
using System;
using System.Threading.Tasks;
using RICBox.Core.Events;
using ElmerexNET.Core.Events;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Python.Runtime;
using System.Threading;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class Raa2s425xViewModel : ProductVM, IRaa2s425xViewModel
    {
        #region Members

        /// <summary>
        /// This is null until Initialize runs, and ShowQuestion and ShowSavedQuestions dereference
        /// it without a check.
        /// </summary>
        internal IQuestionService? _questionService;
        internal IWindowManager _windowManager;
        #endregion

        #region Public constructors

        // This constructor will be called by Stylet.
        public Raa2s425xViewModel(IWindowManager windowManager)
        {
            _windowManager = windowManager;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The cast runs on every access, so Product must implement IRaa2s425x or this throws
        /// InvalidCastException.
        /// </summary>
        public IRaa2s425x Raa2s425xProduct => (IRaa2s425x)Product;

        public IMessageBoxService MessageBox => Ui.MessageBox;
        public IIODialogService Dialog => Ui.IODialog;

        public bool IsNotConnected => !IsConnected;

        public virtual bool IsInCommandMode
        {
            get
            {
                var result = false;

                // A missing key, a null value or text that bool.TryParse rejects all give false.
                // TryParse also leaves result false on failure, so discarding its return value
                // loses nothing.
                if (DataFieldMap.ContainsKey("is_in_command_mode"))
                {
                    _ = bool.TryParse(DataFieldMap["is_in_command_mode"].ValueAsType?.ToString(), out result);
                }

                return result;
            }
        }
        private bool _isReading;
        /// <summary>
        /// The setter raises a change notification on every set, even when the value is unchanged.
        /// CanExecuteCommandModeCommand and CanExecuteDumpCommand both read this flag.
        /// </summary>
        public bool IsReading
        {
            get => _isReading;
            set
            {
                _isReading = value;
                RaisePropertyChanged(nameof(IsReading));
            }
        }
        /// <summary>
        /// Maps the part number to a Part value by substring; anything else gives Part.Unknown.
        /// SafetyMonitorsViewModel uses Part.RAA2S4253 to add the common-mode voltage screen.
        /// </summary>
        public int PartNumber
        {
            get
            {
                var result = Part.Unknown;

                // The substrings are tested in the order 4251, 4252, 4253, and the first match
                // wins. For example, a part number containing only "4253" gives Part.RAA2S4253.
                if (Raa2s425xProduct.PartNumber.Contains("4251"))
                    result = Part.RAA2S4251;
                else if (Raa2s425xProduct.PartNumber.Contains("4252"))
                    result = Part.RAA2S4252;
                else if (Raa2s425xProduct.PartNumber.Contains("4253"))
                    result = Part.RAA2S4253;

                return result;
            }
        }

        #endregion

        #region Public Methods
        public override void Initialize(IProduct p)
        {
            base.Initialize(p);

            // The service is created here, after base.Initialize, not in the constructor, so it
            // stays null until this runs.
            _questionService = new QuestionService(_windowManager);
        }

        /// <summary>
        /// With both arguments null, the whole Shadow memory is written; otherwise only the range
        /// given by offset and count is written. A non-empty reply other than a bare "\r\n" is
        /// shown in a message box before the status-bar note. For example, (0x3, 1) writes one unit
        /// at offset 3.
        /// </summary>
        public async Task InternalWriteShadow(int? offset = null, int? count = null)
        {
            if (count == null && offset == null)
            {
                try
                {
                    var message = await Raa2s425xProduct.WriteShadow();

                    if (!string.IsNullOrEmpty(message) && message != "\r\n")
                    {
                        MessageBox.ShowMessage(message, "Write Shadow");
                    }
                    SendStatusBarMessage("Shadow memory write");
                }
                catch (PythonException ex)
                {
                    // The exception is reported and rethrown, so the status-bar message is skipped
                    // and the caller still sees the exception.
                    HandleLostCommunication(ex);
                }
            }
            else
            {
                try
                {
                    // Both values must be non-null here; if only one was given, casting the null
                    // one throws InvalidOperationException before any write.
                    var message = await Raa2s425xProduct.WriteShadow((int)offset, (int)count);

                    if (!string.IsNullOrEmpty(message) && message != "\r\n")
                    {
                        MessageBox.ShowMessage(message, "Write Shadow");
                    }

                    SendStatusBarMessage("Shadow memory write");
                }
                catch (PythonException ex)
                {
                    HandleLostCommunication(ex);
                }
            }
        }

        /// <summary>
        /// The question service runs on the UI dispatcher through Send, and the captured answer is
        /// read as soon as Send returns. If the delegate has not assigned it by then, the result
        /// stays false. Options default to YesNo.
        /// </summary>
        public bool ShowQuestion(string message, string caption, QuestionOptions options = QuestionOptions.YesNo, string? parameterizedMessage = default)
        {
            bool result = false;
            Ui.Dispatcher.Send(() => result = _questionService.ShowQuestion(message, caption, options, parameterizedMessage));
            return result;
        }

        public void ShowSavedQuestions()
        {
            // The saved-questions view opens on the UI dispatcher only when the service reports
            // saved entries; otherwise an information box is shown.
            if (_questionService.IsAnySavedQuestions)
            {
                Ui.Dispatcher.Send(() => _questionService.ShowSavedQuestions());
            }
            else
            {
                MessageBox.ShowMessage("There are no saved notifications", "Information");
            }
        }

        public void RaiseCanExecuteChangedProductVM()
        {
            // Both properties are computed with no notification of their own, so connect and
            // disconnect re-raise them here for bound controls to re-query.
            RaisePropertyChanged(() => IsNotConnected);
            RaisePropertyChanged(() => IsInCommandMode);
        }

        public void HandleLostCommunication(PythonException ex)
        {
            // The error box is queued with Post, and then the same exception is rethrown, so each
            // caller's catch block ends by propagating it.
            Ui.Dispatcher.Post(() => MessageBox.ShowError(ex.Message, "Communication Lost"));
            throw ex;
        }

        public virtual void SendStatusBarMessage(string message)
        {
            // Publishes one GlobalStatus event per call.
            EventAggregator.Publish(new GlobalStatus(message, true));
        }
        /// <summary>
        /// Being async void, this cannot be awaited by callers. Each message is published from a
        /// thread-pool thread with a 4000 ms pause after it, so three messages take about 12
        /// seconds to finish.
        /// </summary>
        public virtual async void SendStatusBarMessage(List<string> messages)
        {
            await Task.Run(() =>
            {
                foreach (var item in messages)
                {
                    EventAggregator.Publish(new GlobalStatus(item, true));
                    Thread.Sleep(4000);
                }
            });
        }

        public bool CanExecuteCommandModeCommand()
        {
            // Command-mode operations need command mode, a live connection and no read in
            // progress.
            return IsInCommandMode && IsConnected && !IsReading;
        }

        public bool CanExecuteDumpCommand()
        {
            // Dump save and load require only that no read is in progress; they do not check the
            // connection.
            return !IsReading;
        }

        #endregion Public Methods

        #region Base class overrides

        /// <summary>
        /// Instructs the device specific product to connect to the hardware.
        /// </summary>
        /// <param name="connectionSettings">The connection settings.</param>
        /// <returns>True if connected.</returns>
        public new bool Connect(IConnectionSettings connectionSettings)
        {
            // This hides the base method rather than overriding it, so a call through a base-typed
            // reference skips the handling below.
            var result = base.Connect(connectionSettings);
            if (IsConnected)
            {
                // If the link is up but the device is not in command mode, only an error box is
                // shown and the connection is left open.
                if (IsInCommandMode)
                {
                    var statusMessages = new List<string>() { "Connected successfully" };
                    //Check if virtual memory contains any diffs in specific memory tyoes
                    foreach (var memory in new string[] { "Nvm", "OutMem", "Shadow" })
                    {
                        // Memory types are handled in the order Nvm, OutMem, Shadow. For example,
                        // with differences in OutMem and Shadow and a No answer, the messages are
                        // "Connected successfully" and "Virtual OutMem overwritten".
                        if (Diffs.AllDiffs.Any(x => x.MemType == memory))
                        {
                            if (memory == "Shadow")
                            {
                                if (!ShowQuestion("Do you want to overwrite Shadow memory content in RICBox?", "Shadow memory read"))
                                    continue;
                            }
                            Raa2s425xProduct.OverwriteVirtualMemory(memory);
                            statusMessages.Add($"Virtual {memory} overwritten");
                        }
                    }
                    // This is sent even when nothing was overwritten, in which case only the
                    // success message appears.
                    SendStatusBarMessage(statusMessages);
                }
                else
                {
                    MessageBox.ShowError("Failed to enter command mode", "Error");
                }
            }

            // This runs whether or not the connection succeeded, so bound state is refreshed after
            // a failed attempt too.
            RaiseCanExecuteChangedProductVM();

            return result;
        }
        /// <summary>
        /// Instructs the device specific product to establish connection using connection settings defined in the connection settings file.
        /// </summary>
        /// <returns>True if connected.</returns>
        public new bool ConnectWithCustomConnectionSettings()
        {
            // After the base connect, which uses the settings file instead of passed-in settings,
            // the post-connect handling is the same as in Connect.
            var result = base.ConnectWithCustomConnectionSettings();
            if (IsConnected)
            {
                if (IsInCommandMode)
                {
                    var statusMessages = new List<string>() { "Connected successfully" };
                    //Check if virtual memory contains any diffs in specific memory tyoes
                    foreach (var memory in new string[] { "Nvm", "OutMem", "Shadow" })
                    {
                        if (Diffs.AllDiffs.Any(x => x.MemType == memory))
                        {
                            if (memory == "Shadow")
                            {
                                if (!ShowQuestion("Do you want to overwrite Shadow memory content in RICBox?", "Shadow memory read"))
                                    continue;
                            }                                  
                            Raa2s425xProduct.OverwriteVirtualMemory(memory);
                            statusMessages.Add($"Virtual {memory} overwritten");
                        }
                    }
                    SendStatusBarMessage(statusMessages);
                }
                else
                {
                    MessageBox.ShowError("Failed to enter command mode", "Error");
                }
            }

            RaiseCanExecuteChangedProductVM();

            return result;
        }

        public new void Disconnect()
        {
            // Disconnect is skipped while a read is running; a link that did not reach command
            // mode can still be closed.
            if (IsConnected && !IsReading)
            {
                base.Disconnect();
                RaiseCanExecuteChangedProductVM();
            }
        }
        public async Task SaveDump(string memory)
        {
            // Nothing happens while a read is running or when the save dialog returns null. The
            // memory name is passed straight to the product.
            if (CanExecuteDumpCommand())
            {
                var filePath = Dialog.ShowSaveDialog("Save a memory dump", "Dump.ini", "Dump File|*.ini");
                if (filePath != null)
                {
                    await Raa2s425xProduct.SaveDump(filePath, memory);
                    SendStatusBarMessage("Memory dump saved");
                }
            }
        }
        public async Task LoadDump()
        {
            if (CanExecuteDumpCommand())
            {
                var filePath = Dialog.ShowOpenDialog("Load a memory dump", "Dump.ini", "Dump File|*.ini");
                if (filePath != null)
                {
                    // A non-empty reply other than a bare "\r\n" is shown before the status
                    // message.
                    var message = await Raa2s425xProduct.LoadDump(filePath);

                    if (!string.IsNullOrEmpty(message) && message != "\r\n")
                    {
                        MessageBox.ShowMessage(message, "Information");
                    }
                    SendStatusBarMessage("Memory dump loaded");
                }
            }
        }
        public async void WriteRegister(int offset, string? memoryName = null, string? deviceId = null)
        {
            if (CanExecuteCommandModeCommand())
            {
                try
                {
                    // For "Shadow" the whole Shadow memory is written; any other memory name,
                    // including null, only raises an alert.
                    if (memoryName == "Shadow")
                    {
                        await Raa2s425xProduct.WriteShadow();
                        SendStatusBarMessage("Shadow memory write");
                    }
                    else
                    {
                        MessageBox.ShowAlert($"{memoryName} memory can only be read!", "Registers");    
                    }
                }
                catch (PythonException ex)
                {
                    HandleLostCommunication(ex);
                }
            }
        }

        /// <summary>
        /// This reads one unit at offset from the device, then checks Diffs for an entry of the
        /// same memory type whose range covers that offset. Every path returns a new BigInteger,
        /// which is zero.
        /// </summary>
        public BigInteger ReadRegister(int offset, string? memoryName = null, string? deviceId = null)
        {
            if (CanExecuteCommandModeCommand())
            {
                try
                {
                    // Task.Run with GetResult blocks the caller until the read completes, which
                    // keeps the method synchronous.
                    Task.Run(() => Raa2s425xProduct.ReadMemory(memoryName, offset, 1)).GetAwaiter().GetResult();
                    // An entry covers offset when Offset <= offset <= Offset + VmValue.Count - 1.
                    // For example, Offset 0x10 with 4 values covers 0x10 to 0x13, so offset 0x13
                    // matches and 0x14 does not.
                    if (Diffs.AllDiffs.FirstOrDefault(x => x.MemType == memoryName && x.Offset <= offset && !(x.Offset + x.VmValue.Count - 1 < offset)) != null)
                    {
                        if (memoryName == "Shadow")
                        {
                            if (ShowQuestion("Do you want to overwrite Shadow memory content in RICBox?", "Shadow memory read"))
                            {
                                // Only the single unit at offset is overwritten in virtual memory,
                                // not the whole memory type.
                                Raa2s425xProduct.OverwriteVirtualMemory(memoryName, offset, 1);
                                SendStatusBarMessage($"Virtual {memoryName} overwritten");
                            }
                        }
                        else
                        {
                            Raa2s425xProduct.OverwriteVirtualMemory(memoryName, offset, 1);
                            SendStatusBarMessage($"Virtual {memoryName} overwritten");
                        }
                    }
                }
                catch (PythonException ex)
                {
                    HandleLostCommunication(ex);
                }
            }
            return new BigInteger();
        }
        public async void WriteAll()
        {
            if (CanExecuteCommandModeCommand())
            {
                // There are two confirmations in sequence: the NVM copy is offered only after the
                // user accepts the Shadow write, so declining the first question skips both steps.
                if (ShowQuestion("Do you want to overwrite device Shadow memory content?", "Shadow memory write"))
                {
                    // A PythonException is rethrown by InternalWriteShadow and propagates out of
                    // this method, so the NVM question is not asked.
                    await InternalWriteShadow();

                    if (ShowQuestion("Shadow memory content will overwrite current NVM content. Do you want to overwrite NVM?", "Copy Shadow to NVM"))
                    {
                        try
                        {
                            await Raa2s425xProduct.CopyShadowToNVM();
                            SendStatusBarMessage("Shadow copied to NVM");
                        }
                        catch (PythonException ex)
                        {
                            HandleLostCommunication(ex);
                        }
                    }
                }
            }
        }
        public async void ReadAll()
        {
            // Each memory type is read in turn, and its differences are handled as in Connect;
            // status messages are collected and sent together at the end.
            if (CanExecuteCommandModeCommand())
            {
                try
                {
                    //read nvm, outmem, shadow separatly
                    var statusMessage = new List<string>();
                    foreach (var memory in new string[] { "Nvm", "OutMem", "Shadow" })
                    {
                        // The read must finish before Diffs is checked, because the check runs
                        // against the state after that read.
                        await Raa2s425xProduct.ReadMemory(memory);
                        if (Diffs.AllDiffs.Any(x => x.MemType == memory))
                        {
                            if (memory == "Shadow")
                            {
                                if (ShowQuestion("Do you want to overwrite Shadow memory content in RICBox?", "Shadow memory read"))
                                {
                                    await Raa2s425xProduct.OverwriteVirtualMemory(memory);
                                    statusMessage.Add($"Virtual {memory} overwritten");
                                }
                            }
                            else
                            {
                                await Raa2s425xProduct.OverwriteVirtualMemory(memory);
                                statusMessage.Add($"Virtual {memory} overwritten");
                            }
                        }
                    }
                    // If a PythonException interrupts the loop, the messages collected so far are
                    // not sent.
                    SendStatusBarMessage(statusMessage);
                }
                catch (PythonException ex)
                {
                    HandleLostCommunication(ex);
                }
            }
        }

        #endregion
    }
}
