/*
 * Locates this plugin's install directory and its virtual environment directories for the package
 * tasks.
 */
using Cake.Common.IO;
using Cake.Core.IO;
using RICBox.Updater.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace RICBox.Product.R_RAA2S425x.Rbpac
{
    [ExcludeFromCodeCoverage]
    internal static class PluginHelpers
    {
        /// <summary>
        /// Takes the last dot-separated segment of Plugin's namespace, so a namespace A.B.C yields
        /// C.
        /// </summary>
        internal static string PluginName => typeof(Plugin).Namespace.Split('.').Last();

        internal static DirectoryPath GetPluginDirectory(RICBoxContext context) => context.PluginsDirectory.Path.Combine(PluginName);

        internal static IEnumerable<IDirectory> GetVenvDirectories(RICBoxContext context)
        {
            if (context.DirectoryExists(context.VenvsDirectory.Path))
            {
                // Only direct children named "<PluginFactory.PluginName>-" plus any suffix, as
                // CreateVenv names them, count as this plugin's venvs.
                return context.VenvsDirectory.GetDirectories($"{PluginFactory.PluginName}-*", SearchScope.Current);
            }

            // A missing venvs folder gives an empty sequence instead of a search, so Clean's Any()
            // check is simply false.
            return Array.Empty<IDirectory>();
        }
    }
}
