/*
 * Describes the RAA2S425x plugin to the host. It gives the type to create, Plugin, and a manifest
 * with the plugin name, Python package, minimum host version 7.4 and three supported parts, each
 * at hardware revision "a". Configure then registers Plugin, the main view model and a factory for
 * it as scoped services, and adds screens, user controls and windows by scanning the plugin's
 * assembly. PluginType is set in the constructor before Configure runs, because Configure takes
 * the assembly to scan from it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using ElmerexNET.Core.Plugins;
using ElmerexNET.UI.WPF.Common.Extensions;
using RICBox.Product.R_RAA2S425x.ViewModels;

namespace RICBox.Product.R_RAA2S425x;

/// <summary>
/// Factory for plugin configuration.
/// </summary>
public class PluginFactory : IPluginFactory
{
    /// <summary>
    /// The plugin name for the product plugin.
    /// </summary>
    public const string PluginName = "RAA2S425x";

    /// <summary>
    /// The python package name for the product plugin.
    /// </summary>
    public const string PythonPackageName = "r_drv_raa2s425x";

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginFactory"/> class.
    /// </summary>
    public PluginFactory()
    {
        // Configure reads PluginType.Assembly for every scan, so this must be assigned in the
        // constructor before the host calls Configure.
        PluginType = typeof(Plugin);
        // Name, MarketingName and ProductFamily all use the same constant, and PythonPackage names
        // the Python package the host should associate with this plugin.
        Manifest = new ProductManifest
        {
            Name = PluginName,
            MarketingName = PluginName,
            Description = "The RAA2S425x is a Elmerex’ family of CMOS integrated circuits for highly accurate amplification and sensor-specific correction of differential bridge sensor signals. Featuring a maximum analog pre-amplification of 900 with analog sensor offset correction (XSOC), the RAA2S425x is adjustable to nearly all resistive bridges.\r\n\r\nConditioning calculation is accomplished via a 16-bit RISC microcontroller. Calibration coefficients and configuration data are stored in the nonvolatile memory (NVM), which is reliable in automotive applications.\r\n\r\nMeasured values are provided via a ratio-metric analog output signal. End-of-line calibration is also supported through this output pin via a One-Wire Interface (OWI). Digital calibration helps keep assembly cost low as no trimming by external devices or lasers is needed. The RAA2S425x is optimized for harsh automotive environments by over-voltage and reverse polarity protection circuitry, excellent electromagnetic compatibility, and multiple diagnostic features.",
            ProductFamily = PluginName,
            PythonPackage = PythonPackageName,
            MinimumRICBoxVersion = new Version(7, 4),
            Products = new List<ProductManifest.Product>
            {
                new ()
                {
                    // Every entry uses revision "a", matching the revision Plugin.Initialize falls
                    // back to. The part numbers here are upper case, while that fallback part
                    // number is lower case.
                    PartNumber = "RAA2S4251B",
                    HardwareRevision = "a",
                    Description = "The RAA2S4251B is a member of Elmerex’ family of CMOS integrated circuits for highly accurate amplification and sensor-specific correction of differential bridge sensor signals. Featuring a maximum analog pre-amplification of 900 with analog sensor offset correction (XSOC), the RAA2S4251B is adjustable to nearly all resistive bridges.\r\n\r\nConditioning calculation is accomplished via a 16-bit RISC microcontroller. Calibration coefficients and configuration data are stored in the nonvolatile memory (NVM), which is reliable in automotive applications.\r\n\r\nMeasured values are provided via a ratio-metric analog output signal. End-of-line calibration is also supported through this output pin via a One-Wire Interface (OWI). Digital calibration helps keep assembly cost low as no trimming by external devices or lasers is needed. The RAA2S4251B is optimized for harsh automotive environments by over-voltage and reverse polarity protection circuitry, excellent electromagnetic compatibility, and multiple diagnostic features."
                },
                new ()
                {
                    PartNumber = "RAA2S4252B",
                    HardwareRevision = "a",
                    Description = "The RAA2S4252B is a member of Elmerex’ family of CMOS integrated circuits for highly accurate amplification and sensor-specific correction of differential bridge sensor signals. Featuring a maximum analog pre-amplification of 900 with analog sensor offset correction (XSOC), the RAA2S4252B is adjustable to nearly all resistive bridges.\r\n\r\nConditioning calculation is accomplished via a 16-bit RISC microcontroller. Calibration coefficients and configuration data are stored in the nonvolatile memory (NVM), which is reliable in automotive applications.\r\n\r\nMeasured values are provided via a ratio-metric analog output signal. End-of-line calibration is also supported through this output pin via a One-Wire Interface (OWI). Digital calibration helps keep assembly cost low as no trimming by external devices or lasers is needed. The RAA2S4252B is optimized for harsh automotive environments by over-voltage and reverse polarity protection circuitry, excellent electromagnetic compatibility, and multiple diagnostic features."
                },
                new ()
                {
                    PartNumber = "RAA2S4253B",
                    HardwareRevision = "a",
                    Description = "The RAA2S4253B is a member of Elmerex’ family of CMOS integrated circuits for highly accurate amplification and sensor-specific correction of differential bridge sensor signals. Featuring a maximum analog pre-amplification of 900 with analog sensor offset correction (XSOC), the RAA2S4253B is adjustable to nearly all resistive bridges.\r\n\r\nConditioning calculation is accomplished via a 16-bit RISC microcontroller. Calibration coefficients and configuration data are stored in the nonvolatile memory (NVM), which is reliable in automotive applications.\r\n\r\nMeasured values are provided via a ratio-metric analog output signal. End-of-line calibration is also supported through this output pin via a One-Wire Interface (OWI). Digital calibration helps keep assembly cost low as no trimming by external devices or lasers is needed. The RAA2S4253B is optimized for harsh automotive environments by over-voltage and reverse polarity protection circuitry, excellent electromagnetic compatibility, and multiple diagnostic features."
                }
            }
        };
    }

    /// <inheritdoc />
    public Type PluginType { get; }

    /// <inheritdoc />
    public Manifest Manifest { get; }

    /// <inheritdoc />
    public void Configure(IServiceCollection services)
    {
        // Scoped registration gives one Plugin per scope, and its constructor dependencies are
        // resolved from that same scope.
        services.AddScoped<Plugin>();

        // View models
        services.AddScoped<IRaa2s425xViewModel, Raa2s425xViewModel>();
        // The factory resolves from the scope's provider each time it is invoked. Because the view
        // model is scoped, two calls within one scope return the same instance. For example,
        // Plugin.Initialize calling the factory and a later call in the same scope would both get
        // one shared Raa2s425xViewModel.
        services.AddScoped<Func<IRaa2s425xViewModel>>(s => () => s.GetRequiredService<IRaa2s425xViewModel>());

        // Screens and controls
        services.AddStyletScreens(PluginType.Assembly);
        // Each of the three scans is given the plugin's own assembly, taken from PluginType.
        services.AddUserControls(PluginType.Assembly);
        services.AddWindows(PluginType.Assembly);
    }
}
