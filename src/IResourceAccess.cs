/*
 * Runs a given action, or a function and returns its result, through SafeExecute.
 */
using System;

namespace RICBox.Product.R_RAA2S425x
{
    public interface IResourceAccess
    {
        void SafeExecute(Action action);
        T SafeExecute<T>(Func<T> function);
    }
}
