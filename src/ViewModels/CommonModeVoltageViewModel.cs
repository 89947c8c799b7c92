using System.ComponentModel;
using Python.Runtime;
using ElmerexNET.Core.Events;
using RICBox.Core.Events;
using Stylet;

namespace RICBox.Product.R_RAA2S425x.ViewModels;

/// <summary>
/// Represents the Screen for Range Check as a view model
/// </summary>
/// <seealso cref="Screen" />
/// <seealso cref="IHandleEvent{T}" />
public class CommonModeVoltageViewModel : Screen, IHandleEvent<ConnectionChanged>
{
    internal IWindowManager _windowManager;
    private readonly IEventAgg _eventAggregator;

    public CommonModeVoltageViewModel(IEventAgg eventAggregator,
        IRaa2s425xViewModel raa2s425x,
        IWindowManager windowManager)
    {
        DisplayName = "BRSCMRNG";
        _eventAggregator = eventAggregator;
        Raa2s425xViewModel = raa2s425x;
        _windowManager = windowManager;
    }

    #region Commands

    /// <summary>
    /// Acquires the initial data.
    /// </summary>
    public async Task AcquireInitialData()
    {
        try
        {
            // The loading dialog is disposed at the end of the try block, so it closes before any
            // lost-communication handling runs.
            using var _ = new LoadingViewModel("Acquiring inital CMV data...", _windowManager);

            await Raa2s425xViewModel.Raa2s425xProduct.AcquireInitialCmvData();
        }
        catch (PythonException ex)
        {
            Raa2s425xViewModel.HandleLostCommunication(ex);
        }
    }

    /// <summary>
    /// Acquires the final data.
    /// </summary>
    public async Task AcquireFinalData()
    {
        try
        {
            using var _ = new LoadingViewModel("Acquiring CMV data...", _windowManager);

            await Raa2s425xViewModel.Raa2s425xProduct.AcquireCmvData();
        }
        catch (PythonException ex)
        {
            Raa2s425xViewModel.HandleLostCommunication(ex);
        }
    }

    /// <summary>
    /// Acquires the data.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    public async Task AcquireData(object parameter)
    {
        try
        {
            // The parameter must be a comma-separated pair; only the first two parts are passed
            // on, and fewer than two parts throws outside the Python catch.
            var param = parameter.ToString()!.Split(",");

            using var _ = new LoadingViewModel("Acquiring CMV data...", _windowManager);

            await Raa2s425xViewModel.Raa2s425xProduct.AcquireCmvData(param[0], param[1]);
        }
        catch (PythonException ex)
        {
            Raa2s425xViewModel.HandleLostCommunication(ex);
        }
    }

    /// <summary>
    /// Calculates the Coefficients.
    /// </summary>
    public async Task CalculateCoefficients()
    {
        try
        {
            using (new LoadingViewModel("Calculating CMV coefficients...", _windowManager))
            {
                await Raa2s425xViewModel.Raa2s425xProduct.Calibrate("CMVCoefficients");
            }

            Raa2s425xViewModel.SendStatusBarMessage("Coefficients calculated");
        }
        catch
        {
            Raa2s425xViewModel.MessageBox.ShowAlert("CMV calculation failed", "Bridge-Sensor Common Mode");
        }
    }

    /// <summary>
    /// Calculates the Limits.
    /// </summary>
    public async Task CalculateLimits()
    {
        try
        {
            using (new LoadingViewModel("Calculating CMV limits...", _windowManager))
            {
                await Raa2s425xViewModel.Raa2s425xProduct.Calibrate("CMVLimits");
            }

            Raa2s425xViewModel.SendStatusBarMessage("Limits calculated");
        }
        catch
        {
            Raa2s425xViewModel.MessageBox.ShowAlert("CMV calculation failed", "Bridge-Sensor Common Mode");
        }
    }

    /// <summary>
    /// Writes the shadow.
    /// </summary>
    public async Task WriteShadow()
    {
        // The calibration type is read before the confirmation, so a change while the question is
        // open is not seen by this write.
        var type = Raa2s425xViewModel.DataFieldMap["cmv_calibration_type"].ValueAsType?.ToString();

        try
        {
            if (Raa2s425xViewModel.ShowQuestion("Do you want to overwrite device Shadow memory content?",
                    "Shadow memory write", QuestionOptions.YesNo))
            {
                using var _ = new LoadingViewModel("Writing Shadow...", _windowManager);

                // The first shadow write runs for every calibration type; the later ones add to it
                // only for types one to three.
                await Raa2s425xViewModel.InternalWriteShadow(3, 1);

                // Types "2" and "3" receive every write that type "1" does plus one more, so the
                // nesting order keeps the common writes first.
                if (type is "1" or "2" or "3")
                {
                    await Raa2s425xViewModel.InternalWriteShadow(9, 1);
                    await Raa2s425xViewModel.InternalWriteShadow(30, 4);
                    await Raa2s425xViewModel.InternalWriteShadow(54, 1);

                    if (type is "2" or "3")
                    {
                        await Raa2s425xViewModel.InternalWriteShadow(12, 1);
                    }
                }
            }
        }
        catch (PythonException ex)
        {
            Raa2s425xViewModel.HandleLostCommunication(ex);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handles the connection changed event.
    /// </summary>
    /// <param name="e">The event.</param>
    public void Handle(ConnectionChanged e)
    {
        // Runs synchronously on the UI thread because the event may arrive from a background
        // thread and bindings must refresh there.
        Execute.OnUIThreadSync(() =>
        {
            NotifyOfPropertyChange(() => CanAcquireFinalData);
            NotifyOfPropertyChange(() => CanAcquireData);
            NotifyOfPropertyChange(() => CanWriteShadow);
        });
    }

    /// <summary>
    /// Called when initial activation is complete.
    /// </summary>
    protected override void OnInitialActivate()
    {
        base.OnInitialActivate();

        // Each visibility property re-reads the calibration type, so every one of them is
        // re-notified when that field changes.
        Raa2s425xViewModel.DataFieldMap["cmv_calibration_type"].PropertyChanged += Type_PropertyChanged;

        // Subscribing only after the first activation means connection changes before then do not
        // refresh the command states.
        _eventAggregator.Subscribe(this);
    }

    /// <summary>
    /// Called after deactivation, immediately after <see cref="Stylet.Screen.IsActive"/> is set to false.
    /// </summary>
    protected override void OnClose()
    {
        // In offline mode the data field map may lack the calibration type key, so detaching the
        // handler can throw.
        try
        {
            Raa2s425xViewModel.DataFieldMap["cmv_calibration_type"].PropertyChanged -= Type_PropertyChanged;
        }
        catch (KeyNotFoundException)
        {
            // Catched exception to when we are in offline mode.
        }

        _eventAggregator.Unsubscribe(this);

        base.OnClose();
    }

    /// <summary>
    /// Handles the PropertyChanged event of the Type control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
    private void Type_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // All five visibility flags depend on the same field, so all are raised together.
        NotifyOfPropertyChange(() => SingleOrTwoOrThreePointsModeVisible);
        NotifyOfPropertyChange(() => SingleModeVisible);
        NotifyOfPropertyChange(() => TwoPointsModeVisible);
        NotifyOfPropertyChange(() => ThreePointsModeVisible);
        NotifyOfPropertyChange(() => TwoOrThreePointsModeVisible);
    }
    #endregion

    #region Properties

    /// <summary>
    /// Gets the display tool tip.
    /// </summary>
    /// <value>
    /// The display tool tip.
    /// </value>
    public static string DisplayToolTip => "Bridge-Sensor Common Mode Voltage Range Check";

    /// <summary>
    /// Gets the Product.
    /// </summary>
    /// <value>
    /// The Product.
    /// </value>
    public IRaa2s425xViewModel Raa2s425xViewModel { get; }

    /// <summary>
    /// Gets a value indicating whether this instance can Acquire final data.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance can Acquire final data; otherwise, <c>false</c>.
    /// </value>
    public bool CanAcquireFinalData => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;

    /// <summary>
    /// Gets a value indicating whether this instance can Acquire data.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance can Acquire data; otherwise, <c>false</c>.
    /// </value>
    public bool CanAcquireData => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;

    /// <summary>
    /// Gets a value indicating whether this instance can Write Shadow.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance can Write Shadow; otherwise, <c>false</c>.
    /// </value>
    public bool CanWriteShadow => Raa2s425xViewModel.IsConnected && Raa2s425xViewModel.IsInCommandMode;

    /// <summary>
    /// Gets a value indicating whether [single, two, three points] mode is visible.
    /// </summary>
    /// <value>
    ///   <c>true</c> if [single, two, three points] mode is visible; otherwise, <c>false</c>.
    /// </value>
    public bool SingleOrTwoOrThreePointsModeVisible
    {
        get
        {
            // A null value or any type outside one to three hides the whole point-mode section.
            var type = Raa2s425xViewModel.DataFieldMap["cmv_calibration_type"].ValueAsType?.ToString();

            switch (type)
            {
                case "1":
                case "2":
                case "3":
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Gets a value indicating whether [single mode] is visible.
    /// </summary>
    /// <value>
    ///   <c>true</c> if [single mode] is visible; otherwise, <c>false</c>.
    /// </value>
    public bool SingleModeVisible
    {
        get
        {
            var type = Raa2s425xViewModel.DataFieldMap["cmv_calibration_type"].ValueAsType?.ToString();

            return type == "1";
        }
    }

    /// <summary>
    /// Gets a value indicating whether [two points] mode is visible.
    /// </summary>
    /// <value>
    ///   <c>true</c> if [two points] mode is visible; otherwise, <c>false</c>.
    /// </value>
    public bool TwoPointsModeVisible
    {
        get
        {
            var type = Raa2s425xViewModel.DataFieldMap["cmv_calibration_type"].ValueAsType?.ToString();

            return type == "2";
        }
    }

    /// <summary>
    /// Gets a value indicating whether [three points] mode is visible.
    /// </summary>
    /// <value>
    ///   <c>true</c> if [three points] mode is visible; otherwise, <c>false</c>.
    /// </value>
    public bool ThreePointsModeVisible
    {
        get
        {
            var type = Raa2s425xViewModel.DataFieldMap["cmv_calibration_type"].ValueAsType?.ToString();

            return type == "3";
        }
    }

    /// <summary>
    /// Gets a value indicating whether [two or three points] mode is visible.
    /// </summary>
    /// <value>
    ///   <c>true</c> if [two or three points] mode is visible; otherwise, <c>false</c>.
    /// </value>
    public bool TwoOrThreePointsModeVisible
    {
        get
        {
            var type = Raa2s425xViewModel.DataFieldMap["cmv_calibration_type"].ValueAsType?.ToString();

            switch (type)
            {
                case "2":
                case "3":
                    return true;
            }

            return false;
        }
    }

    #endregion
}
