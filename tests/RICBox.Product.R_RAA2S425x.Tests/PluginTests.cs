/*
 * Tests the plug-in's registration and its screen lookup. The factory's manifest must name the
 * family, the Python package and three part numbers. A Host built for the test must then give
 * every screen the same main view model, which each screen exposes through a Raa2s425xViewModel
 * property. Plugin.Get must return one kept instance for some screen names and a fresh one for
 * others.
 */
using ElmerexNET.Core.Plugins;
using RICBox.Product.R_RAA2S425x.ViewModels;
using RICBox.Product.R_RAA2S425x.ViewModels.Wizard;

namespace RICBox.Product.R_RAA2S425x.Tests;

public class PluginTests
{
    [Fact]
    public void Registration_names_the_family_and_lets_a_scope_build_every_screen_on_one_view_model()
    {
        var factory = new PluginFactory();
        var manifest = (ProductManifest)factory.Manifest;
        Assert.Equal(typeof(Plugin), factory.PluginType);
        Assert.Equal("RAA2S425x", manifest.ProductFamily);
        Assert.Equal("r_drv_raa2s425x", manifest.PythonPackage);
        // Order matters here: Assert.Equal compares the sequences element by element, so the part
        // numbers must come out of the manifest in this order.
        Assert.Equal(new[] { "RAA2S4251B", "RAA2S4252B", "RAA2S4253B" }, manifest.Products.Select(p => p.PartNumber));

        // The host is disposed when the test ends, because of the using declaration.
        using var host = new Host();
        Assert.NotNull(host.Get<Plugin>());
        // Items are read only after Activate on the custom screen, the safety monitors screen and
        // the wizard, and the test relies on them being filled by then.
        var custom = host.Get<CustomScreenViewModel>();
        custom.Activate();
        var safety = custom.Items.OfType<SafetyMonitorsViewModel>().Single();
        safety.Activate();
        var wizard = host.Get<WizardViewModel>();
        wizard.Activate();
        // The count adds up as 6 custom items, 5 safety monitors, 1 wizard page and the status bar
        // and connection screens, giving 6 + 5 + 1 + 2 = 14.
        var screens = custom.Items.Concat(safety.Items).Concat(wizard.Items).Cast<object>()
            .Append(host.Get<CustomStatusBarViewModel>()).Append(host.Get<ConnectionSettingsViewModel>()).ToList();

        Assert.Equal(6, custom.Items.Count);
        Assert.Equal(5, safety.Items.Count);
        Assert.IsType<CommunicationSettingsViewModel>(Assert.Single(wizard.Items));
        Assert.Equal(14, screens.Count);
        // The property is found by reflection. A screen without a Raa2s425xViewModel property
        // makes GetProperty return null, so the test fails with an exception rather than an
        // assertion.
        Assert.All(screens, screen => Assert.Same(host.ViewModel, screen.GetType().GetProperty("Raa2s425xViewModel").GetValue(screen)));
    }

    [Fact]
    public void Get_keeps_one_custom_screen_and_status_bar_and_makes_a_new_wizard_and_connection_screen()
    {
        using var host = new Host();
        var plugin = host.Get<Plugin>();

        // The custom screen and the status bar are kept, so repeated calls return the same object.
        // The wizard and connection screens are built anew on each call.
        Assert.Same(plugin.Get("CustomScreen"), plugin.Get("CustomScreen"));
        Assert.Same(plugin.Get("CustomStatusBarScreen"), plugin.Get("CustomStatusBarScreen"));
        Assert.NotSame(plugin.Get("WizardScreen"), plugin.Get("WizardScreen"));
        Assert.NotSame(plugin.Get("CustomConnectionScreen"), plugin.Get("CustomConnectionScreen"));
        Assert.IsType<WizardViewModel>(plugin.Get("WizardScreen"));
        Assert.Equal(new[] { "CommunicationSettings" }, (IEnumerable<string>)plugin.Get("WizardScreenNames"));
        // An unrecognised screen name gives null, not an exception.
        Assert.Null(plugin.Get("Unknown"));
    }
}
