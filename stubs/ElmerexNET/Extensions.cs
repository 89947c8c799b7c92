// Stand-in for the maker's framework ElmerexNET.UI.WPF.Common (not served here): the service
// registrations a plug-in's factory makes for its screens and views. Views are found by the names
// of their WPF base types, so this needs no WPF; where WPF is absent their types do not load and
// they are left out.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Stylet;

namespace ElmerexNET.UI.WPF.Common.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>Registers each concrete screen of the assembly, and a Func that makes a new one.</summary>
        public static IServiceCollection AddStyletScreens(this IServiceCollection services, Assembly assembly)
        {
            foreach (Type type in ConcreteTypes(assembly).Where(typeof(IScreen).IsAssignableFrom))
            {
                services.AddTransient(type);
                Type funcType = typeof(Func<>).MakeGenericType(type);
                MethodInfo create = typeof(ServiceCollectionExtensions).GetMethod(nameof(CreateFunc), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);
                services.AddTransient(funcType, provider => create.Invoke(null, new object[] { provider }));
            }
            return services;
        }

        public static IServiceCollection AddUserControls(this IServiceCollection services, Assembly assembly) =>
            AddDerivedFrom(services, assembly, "System.Windows.Controls.UserControl");

        public static IServiceCollection AddWindows(this IServiceCollection services, Assembly assembly) =>
            AddDerivedFrom(services, assembly, "System.Windows.Window");

        private static Func<T> CreateFunc<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

        private static IServiceCollection AddDerivedFrom(IServiceCollection services, Assembly assembly, string baseTypeName)
        {
            foreach (Type type in ConcreteTypes(assembly).Where(t => DerivesFrom(t, baseTypeName)))
                services.AddTransient(type);
            return services;
        }

        private static bool DerivesFrom(Type type, string baseTypeName)
        {
            for (Type current = type.BaseType; current != null; current = current.BaseType)
            {
                if (current.FullName == baseTypeName)
                    return true;
            }
            return false;
        }

        private static IEnumerable<Type> ConcreteTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition);
        }
    }
}
