// Stand-in for MahApps.Metro.IconPacks (not served here): the Material icon the plug-in's menus
// name, as a plain object that holds its kind (no WPF).
namespace MahApps.Metro.IconPacks
{
    public enum PackIconMaterialKind
    {
        AlertCircle,
        Book,
        FormatListBulleted
    }

    public class PackIconMaterial
    {
        public PackIconMaterialKind Kind { get; set; }
    }
}
