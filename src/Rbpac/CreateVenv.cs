/*
 * Runs after Install. It creates the RAA2S425x virtual environment and installs the
 * r_drv_raa2s425x plugin from the package contents directory, writing each progress message to the
 * information log.
 */
using Cake.Core.Diagnostics;
using Cake.Frosting;
using ElmerexNET.Core.Plugins;
using RICBox.Updater.Common;
using System;
using System.Diagnostics.CodeAnalysis;

namespace RICBox.Product.R_RAA2S425x.Rbpac
{
    [ExcludeFromCodeCoverage]
    [IsDependentOn(typeof(Install))]
    public class CreateVenv : RbpacTask
    {
        public override void Run(RICBoxContext context)
        {
            IProgress<PluginProgress> progress = new Progress<PluginProgress>(p =>
            {
                context.Log.Information(p.Message);
            });

            context.PyEnvironment.CreateRICBoxVirtualEnvironment("RAA2S425x", progress);
            context.PyEnvironment.InstallRICBoxPlugin(context.RbpkgContentsDirectory.FullPath, "r_drv_raa2s425x", progress);
        }
    }
}
