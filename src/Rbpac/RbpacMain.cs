using Cake.Frosting;
using RICBox.Updater.Common;
using System.Diagnostics.CodeAnalysis;

namespace RICBox.Product.R_RAA2S425x.Rbpac
{
    /// <summary>
    /// Please note: This should always be `sealed`
    /// </summary>
    [ExcludeFromCodeCoverage]
    [IsDependentOn(typeof(CreateVenv))]
    public sealed class RbpacMain : RbpacTask
    {
    }
}
