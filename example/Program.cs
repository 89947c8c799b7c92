// The updater's part for the plug-in's install tasks: a Cake host that runs the tasks of the
// plug-in assembly with the RICBox context. Folders: --plugins, --venvs, --contents.
using System.Reflection;
using Cake.Frosting;
using Microsoft.Extensions.DependencyInjection;
using RICBox.Product.R_RAA2S425x;
using RICBox.Updater.Common;

// The plug-in's views need WPF, which is absent here, so the tasks are taken from the types that
// load rather than from CakeHost.AddAssembly, which needs every type.
Type[] types;
try
{
    types = typeof(PluginFactory).Assembly.GetTypes();
}
catch (ReflectionTypeLoadException e)
{
    types = e.Types.Where(t => t != null).ToArray();
}

return new CakeHost()
    .UseContext<RICBoxContext>()
    .ConfigureServices(services =>
    {
        foreach (Type task in types.Where(t => typeof(IFrostingTask).IsAssignableFrom(t) && !t.IsAbstract))
            services.AddSingleton(typeof(IFrostingTask), task);
    })
    .Run(args);
