/*
 * Exposes a fixed, ordered list of 32 numeric values through one static property, and holds no
 * other state or logic.
 */
using RICBox.Core.ViewModels;
using Stylet;
using System.Collections.Generic;

namespace RICBox.Product.R_RAA2S425x
{
    /// <summary>
    /// RAA2S425x AnalogFrontEnd View Fields
    /// </summary>
    public static class AnalogFrontEndFields
    {
        /// <summary>
        /// The expression body builds a new List on every read, so a caller that changes the result
        /// never affects later reads. Some values appear more than once, so position and not value
        /// identifies an entry.
        /// </summary>
        public static IEnumerable<double> runXsocAdjPgaGainSel => new List<double>()
        {
            1,
            24.0,
            28.5,
            34.29,
            40.71,
            48.0,
            57.0,
            68.57,
            81.43,
            96.0,
            114.0,
            137.14,
            162.86,
            192.0,
            228.0,
            274.29,
            325.71,
            384.0,
            456.0,
            548.57,
            651.43,
            768.0,
            912.0,
            548.57,
            651.43,
            768.0,
            912.0,
            274.29,
            325.71,
            384.0,
            456.0,
            548.57
        };
    }
}
