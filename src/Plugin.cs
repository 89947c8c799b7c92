/*
 * Builds the RAA2S425x device object and its main view model in Initialize. It then merges the
 * plugin's XAML resources into the running WPF application once and builds the Dump and Settings
 * menus on the UI thread. After that, the host pulls screens, view models and configuration
 * through Get by string key, and any key the base class already answers takes priority. Initialize
 * must run before Get or OnDispose, because the view-model keys read ViewModel and
 * GetHostConfiguration reads the menu fields built there. OnDispose removes the merged resources
 * and disposes the view model and the device object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MahApps.Metro.IconPacks;
using ElmerexNET.Core.Events;
using ElmerexNET.Core.Logging;
using ElmerexNET.Core.Plugins;
using RICBox.Core;
using RICBox.Core.ViewModels;
using RICBox.Product.R_RAA2S425x.ViewModels;
using RICBox.Product.R_RAA2S425x.ViewModels.Wizard;
using Application = System.Windows.Application;
using ResourceDictionary = System.Windows.ResourceDictionary;

namespace RICBox.Product.R_RAA2S425x;

/// <summary>
/// Product plugin for the R_RAA2S425x.
/// </summary>
public class Plugin : ProductPluginBase
{
    /// <summary>
    /// Gets the path to the plugin resources file.
    /// </summary>
    private readonly Uri _pluginResourcesUri = new Uri(@"pack://application:,,,/RICBox.Product.R_RAA2S425x;component/PluginResources.xaml", UriKind.RelativeOrAbsolute);

    /// <summary>
    /// The plain factories are called again on every matching Get call, so "WizardScreen" and
    /// "CustomConnectionScreen" return whatever the factory yields each time instead of a cached
    /// instance.
    /// </summary>
    private readonly Func<IRaa2s425xViewModel> _viewModelFunc;
    /// <summary>
    /// Unlike the plain factories, these wrappers invoke their factory on the first "CustomScreen"
    /// or "CustomStatusBarScreen" request only and return that same instance on every later
    /// request.
    /// </summary>
    private readonly Lazy<CustomScreenViewModel> _lazyCustomScreen;
    private readonly Lazy<CustomStatusBarViewModel> _lazyCustomStatusBarScreen;
    private readonly Func<WizardViewModel> _wizardFunc;
    private readonly Func<ConnectionSettingsViewModel> _connectionFunc;

    /// <summary>
    /// Initializes a new instance of the <see cref="Plugin"/> class.
    /// </summary>
    /// <param name="pythonLogProvider">The log provider the python logs should use.</param>
    /// <param name="eventAggregator">The event aggregator to communicate with RICBox.</param>
    /// <param name="viewModelFunc">The main view model for the plugin.</param>
    /// <param name="customScreenFunc">The custom screen view model for the plugin.</param>
    /// <param name="customStatusBarScreenFunc">The custom status bar screen view model for the plugin.</param>
    /// <param name="wizardFunc">The Wizard view model for the plugin.</param>
    /// <param name="connectionFunc">The Connection view model for the device.</param>
    public Plugin(IPythonLogProvider pythonLogProvider, IEventAgg eventAggregator, Func<IRaa2s425xViewModel> viewModelFunc,
        Func<CustomScreenViewModel> customScreenFunc, Func<CustomStatusBarViewModel> customStatusBarScreenFunc, Func<WizardViewModel> wizardFunc,
        Func<ConnectionSettingsViewModel> connectionFunc)
        : base(pythonLogProvider, eventAggregator)
    {
        _viewModelFunc = viewModelFunc;
        // Lazy built from a Func uses the default thread-safe mode, so concurrent first requests
        // still run the factory once.
        _lazyCustomScreen = new Lazy<CustomScreenViewModel>(customScreenFunc);
        _lazyCustomStatusBarScreen = new Lazy<CustomStatusBarViewModel>(customStatusBarScreenFunc);
        _wizardFunc = wizardFunc;
        _connectionFunc = connectionFunc;
    }

    /// <summary>
    /// Gets the main view for viewing and configuring the device.
    /// </summary>
    public IRaa2s425xViewModel ViewModel { get; private set; }

    /// <summary>
    /// Gets the python interface for the plugin.
    /// </summary>
    public IRaa2s425x Raa2s425x { get; private set; }

    /// <summary>
    /// Assigned only in InitializeCustomMenus; GetHostConfiguration reads their Header values, so
    /// they must be set before the host asks for "HostConfiguration".
    /// </summary>
    private RICBoxMenuItem _dumpMenu;
    private RICBoxMenuItem _settingsMenu;

    /// <inheritdoc />
    public override void Initialize(ProductPluginConfig config)
    {
        base.Initialize(config);

        // A null part number or revision falls back to "raa2s4251b" revision "a". This is the
        // first manifest entry in lower case, while the manifest spells part numbers in upper
        // case.
        string partNumber = config.PartNumber ?? "raa2s4251b";
        string hardwareRevision = config.HardwareRevision ?? "a";
        Raa2s425x = new Raa2s425x(partNumber, hardwareRevision);

        // The view model is handed the device object immediately, because the "ProductReference"
        // and "DriverInfo" keys in Get read straight from it.
        ViewModel = _viewModelFunc();
        ViewModel.Initialize(Raa2s425x);
        // With no WPF application, the resource merge and menu building are skipped, but the
        // device and view model are still created.
        if (Application.Current != null)
        {
            // Matching on Source keeps a repeated Initialize from merging the same dictionary
            // twice; OnDispose removes it using the same comparison.
            if (Application.Current.Resources.MergedDictionaries.FirstOrDefault(x => x.Source == _pluginResourcesUri) == null)
            {
                var pluginResources = new ResourceDictionary { Source = _pluginResourcesUri };
                Application.Current.Resources.MergedDictionaries.Add(pluginResources);
            }

            // Invoke runs synchronously on the UI thread, because the menus create
            // PackIconMaterial controls that belong to the thread that made them; the menus are
            // complete when Initialize returns.
            Application.Current.Dispatcher.Invoke(InitializeCustomMenus);
        }
    }

    /// <inheritdoc />
    public override object Get(string name) =>
        base.Get(name) ??
        name switch
        {
            "ProductViewModel" => ViewModel,
            "HostConfiguration" => GetHostConfiguration(),
            "ProductOverview" => GetProductOverview(),
            "ProductReference" => ViewModel.References,
            "DriverInfo" => ViewModel.DriverInfo,
            "CustomScreen" => _lazyCustomScreen.Value,
            "CustomStatusBarScreen" => _lazyCustomStatusBarScreen.Value,
            "WizardScreen" => _wizardFunc(),
            "WizardScreenNames" => GetWizardScreenNames(),
            "CustomConnectionScreen" => _connectionFunc(),
            _ => null
        };

    /// <inheritdoc />
    protected override void OnDispose()
    {
        // Base cleanup runs first, before the resources, view model and device object are released
        // below.
        base.OnDispose();
        if (Application.Current != null)
        {
            // Finds the dictionary merged in Initialize by its Source; if it is already gone,
            // nothing is removed.
            var pluginResources = Application.Current.Resources.MergedDictionaries.FirstOrDefault(x => x.Source == _pluginResourcesUri);
            // ReSharper disable once MergeIntoPattern
            if (pluginResources != null)
                Application.Current.Resources.MergedDictionaries.Remove(pluginResources);
        }

        // No null check, so this relies on Initialize having assigned ViewModel.
        ViewModel.Dispose();

        (Raa2s425x as IDisposable)?.Dispose();
        // Clearing the property means the disposed device object is no longer reachable through
        // Raa2s425x.
        Raa2s425x = null;
    }

    /// <summary>
    /// Gets the plugin host configuration.
    /// </summary>
    /// <returns>Returns an instance of <see cref="HostConfiguration"/> containing configuration for the plugin.</returns>
    private HostConfiguration GetHostConfiguration()
    {
        // A fresh configuration is built on every request, with Screens starting empty and the
        // flags added below.
        HostConfiguration config = new HostConfiguration
        {
            Screens = ProductPluginScreen.None,
            ShowWizardForNewProduct = false,
            HasCustomConnectionSettings = true,
            DefaultScreen = ProductPluginScreen.Main,
            HideLockButtons = true
        };

        // The four flags combine into Main | Wizard | Status | Overview, and DefaultScreen Main is
        // one of them.
        config.Screens |= ProductPluginScreen.Main;
        config.Screens |= ProductPluginScreen.Wizard;
        config.Screens |= ProductPluginScreen.Status;
        config.Screens |= ProductPluginScreen.Overview;

        // The list is created only when Extra has no entry under that key; the cast below requires
        // any existing entry to be a List of RICBoxMenuItem.
        if (!config.Extra.ContainsKey("RICBoxMenuItems"))
            config.Extra["RICBoxMenuItems"] = new List<RICBoxMenuItem>();

        var menuItems = (List<RICBoxMenuItem>)config.Extra["RICBoxMenuItems"];

        // Items with the same header are removed first, so the list ends up with exactly one Dump
        // and one Settings entry even if they were already present.
        var previousDumpMenu = menuItems.FirstOrDefault(x => x.Header == _dumpMenu.Header);
        if (previousDumpMenu != null)
            menuItems.Remove(previousDumpMenu);

        var previousSettingsMenu = menuItems.FirstOrDefault(x => x.Header == _settingsMenu.Header);
        if (previousSettingsMenu != null)
            menuItems.Remove(previousSettingsMenu);

        // Appended in this order, so Dump comes before Settings after any other items already in
        // the list.
        menuItems.AddRange(new[] { _dumpMenu, _settingsMenu });

        return config;
    }

    private IList<OverviewItemVM> GetProductOverview()
    {
        // Refreshing on every request means the host always gets the overview as of this call, not
        // as of Initialize.
        ViewModel.RefreshOverview();
        return ViewModel.Overview;
    }

    /// <summary>
    /// Static on WizardViewModel, so no wizard instance is created just to list the screen names.
    /// </summary>
    private IEnumerable<string> GetWizardScreenNames() =>
        WizardViewModel.WizardScreenNames;

    /// <summary>
    /// Called through the dispatcher from Initialize; each call replaces both menu fields with new
    /// item trees.
    /// </summary>
    private void InitializeCustomMenus()
    {
        _dumpMenu = new RICBoxMenuItem
        {
            Header = "Dump",
            Items = new List<RICBoxMenuItem>
            {
                new RICBoxMenuItem
                {
                    // The commands read the ViewModel property when invoked, not when the menu is
                    // built. The strings "Shadow" and "Nvm" select which dump SaveDump writes.
                    Header = "Save Shadow Dump",
                    Icon = new PackIconMaterial { Kind = PackIconMaterialKind.FormatListBulleted },
                    Command = async () => await ViewModel.SaveDump("Shadow")
                },
                new RICBoxMenuItem
                {
                    Header = "Save NVM Dump",
                    Icon = new PackIconMaterial { Kind = PackIconMaterialKind.FormatListBulleted },
                    Command = async () => await ViewModel.SaveDump("Nvm")
                },
                new RICBoxMenuItem
                {
                    Header = "Load Dump",
                    Icon = new PackIconMaterial { Kind = PackIconMaterialKind.Book },
                    Command = async () => await ViewModel.LoadDump()
                }
            }
        };

        _settingsMenu = new RICBoxMenuItem
        {
            Header = "Settings",
            Items = new List<RICBoxMenuItem>
            {
                new RICBoxMenuItem
                {
                    // This command is synchronous, unlike the awaited dump commands.
                    Header = "Saved Notifications",
                    Icon = new PackIconMaterial { Kind = PackIconMaterialKind.AlertCircle },
                    Command = () => { ViewModel.ShowSavedQuestions(); }
                }
            }
        };
    }
}
