using RICBox.Core;
using Stylet;

namespace RICBox.Product.R_RAA2S425x.ViewModels;

/// <summary>
/// Represents the Screen for Manual Connection as a view model
/// </summary>
/// <seealso cref="Screen" />
public class ConnectionSettingsViewModel : Screen
{
    internal IWindowManager _windowManager;

    private bool _isOwi;

    private bool _isI2c;

    public ConnectionSettingsViewModel(IRaa2s425xViewModel raa2s425xViewModel, IWindowManager windowManager)
    {
        DisplayName = "Manual";
        Raa2s425xViewModel = raa2s425xViewModel;
        _windowManager = windowManager;
        // Runs in the constructor so the protocol flags are correct before the first activation
        // adds the change handler.
        DetermineProtocol();
    }

    #region Commands

    /// <summary>
    /// Probes for connected devices over a serial port.
    /// </summary>
    public async Task Probe()
    {
        using var _ = new LoadingViewModel("Probing...", _windowManager);

        // Probing runs on a worker thread to keep the UI responsive while the loading dialog is
        // shown.
        await Task.Run(() => Raa2s425xViewModel.Raa2s425xProduct.Probe());
    }
    public async Task Connect()
    {
        // The window is closed only when the connection succeeds; on failure it stays open so the
        // settings can be changed.
        if (await Task.Run(() => Raa2s425xViewModel.ConnectWithCustomConnectionSettings()))
        {
            if (Parent is IRequestClose parent)
            {
                parent.RequestClose();
            }
        }
    }

    #endregion

    #region Methods

    internal void DetermineProtocol()
    {
        var protocol = Raa2s425xViewModel.DataFieldMap["serial_adapter_protocol"].ValueAsType
            ?.ToString();
        // Any protocol other than OWI or I2C, including null, leaves both flags false.
        IsOwi = (protocol == "OWI");
        IsI2c = (protocol == "I2C");
    }

    /// <summary>
    /// Called when initial activation is complete.
    /// </summary>
    protected override void OnInitialActivate()
    {
        base.OnInitialActivate();

        Raa2s425xViewModel.DataFieldMap["serial_adapter_protocol"]
            .PropertyChanged += SerialAdapterProtocol_PropertyChanged;
    }

    /// <summary>
    /// Called after deactivation, immediately after <see cref="Stylet.Screen.IsActive" /> is set to false.
    /// </summary>
    protected override void OnClose()
    {
        // An empty map means no fields are loaded, and indexing the protocol key would throw.
        if (Raa2s425xViewModel.DataFieldMap.Count > 0)
        {
            Raa2s425xViewModel.DataFieldMap["serial_adapter_protocol"]
                .PropertyChanged -= SerialAdapterProtocol_PropertyChanged;
        }

        base.OnClose();
    }


    private void SerialAdapterProtocol_PropertyChanged(object? sender, EventArgs e)
    {
        DetermineProtocol();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the Product.
    /// </summary>
    /// <value>
    /// The Product.
    /// </value>
    public IRaa2s425xViewModel Raa2s425xViewModel { get; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is OWI.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is OWI; otherwise, <c>false</c>.
    /// </value>
    public bool IsOwi
    {
        get => _isOwi;
        set => SetAndNotify(ref _isOwi, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is I2C.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is I2C; otherwise, <c>false</c>.
    /// </value>
    public bool IsI2c
    {
        get => _isI2c;
        set => SetAndNotify(ref _isI2c, value);
    }
    #endregion
}
