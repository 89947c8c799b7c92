/*
 * Runs after Clean. It gathers every file under the package contents directory recursively,
 * creates the plugin directory and copies the files into it with the folder structure kept, so
 * nested files keep their relative paths.
 */
using Cake.Common.IO;
using Cake.Core.IO;
using Cake.Frosting;
using RICBox.Updater.Common;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace RICBox.Product.R_RAA2S425x.Rbpac
{
    [ExcludeFromCodeCoverage]
    [IsDependentOn(typeof(Clean))]
    public class Install : RbpacTask
    {
        public override void Run(RICBoxContext context)
        {
            DirectoryPath pluginDirectory = PluginHelpers.GetPluginDirectory(context);

            IEnumerable<FilePath> filesToCopy = context.FileSystem.GetDirectory(context.RbpkgContentsDirectory).GetFiles("*", Cake.Core.IO.SearchScope.Recursive).Select(x => x.Path);

            context.CreateDirectory(pluginDirectory);
            context.CopyFiles(filesToCopy, pluginDirectory, true);
        }
    }
}
