// Stand-in for the maker's framework ElmerexNET.Core.Plugins (not served here): how a plug-in
// describes itself to the host and registers its services.
using Microsoft.Extensions.DependencyInjection;

namespace ElmerexNET.Core.Plugins
{
    public interface IPluginFactory
    {
        Type PluginType { get; }
        Manifest Manifest { get; }
        void Configure(IServiceCollection services);
    }

    public class Manifest
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Version MinimumRICBoxVersion { get; set; }
    }

    public class ProductManifest : Manifest
    {
        public string MarketingName { get; set; }
        public string ProductFamily { get; set; }
        public string PythonPackage { get; set; }
        public List<Product> Products { get; set; } = new();

        public class Product
        {
            public string PartNumber { get; set; }
            public string HardwareRevision { get; set; }
            public string Description { get; set; }
        }
    }

    /// <summary>One step of a plug-in install, reported to the updater.</summary>
    public class PluginProgress
    {
        public PluginProgress(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
