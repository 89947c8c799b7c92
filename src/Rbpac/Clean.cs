/*
 * First task in the package chain, since Install depends on it. ShouldRun asks for work only when
 * the plugin directory or a matching venv exists, and Run empties the plugin directory and then
 * each venv directory. The venv query is lazy, so it is evaluated during the loop, after the
 * plugin directory has been cleaned.
 */
using Cake.Common.IO;
using Cake.Core.IO;
using RICBox.Updater.Common;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace RICBox.Product.R_RAA2S425x.Rbpac
{
    [ExcludeFromCodeCoverage]
    public class Clean : RbpacTask
    {

        public override bool ShouldRun(RICBoxContext context)
        {
            bool directoryExists = context.DirectoryExists(PluginHelpers.GetPluginDirectory(context));
            bool anyVenv = PluginHelpers.GetVenvDirectories(context).Any();
            return directoryExists || anyVenv;
        }

        public override void Run(RICBoxContext context)
        {
            IEnumerable<DirectoryPath> venvDirs = PluginHelpers.GetVenvDirectories(context)
                .Select(x => x.Path);

            // Delete plugin dir
            context.CleanDirectory(PluginHelpers.GetPluginDirectory(context));

            foreach (DirectoryPath dir in venvDirs)
            {
                context.CleanDirectory(dir);
            }
        }
    }
}
