/*
 * Maps sixteen status field paths of one output-memory register to the indexes 0 to 15, through a
 * static property.
 */
using System.Collections.Generic;
using Stylet;
using System.Text.Json;

namespace RICBox.Product.R_RAA2S425x
{
    public class OutputMemoryFields
    {
        /// <summary>
        /// The expression body builds a new Dictionary on every read. Indexes follow declaration
        /// order. An unlisted path throws KeyNotFoundException with the indexer, and TryGetValue
        /// returns false for it.
        /// </summary>
        public static Dictionary<string, int> FailureStatusFieldsEnum => new()
        {
            {"OutMem.OutMem.Rx001F.BrsRawRngStatus",  0 },
            {"OutMem.OutMem.Rx001F.BrsRngStatus",     1 },
            {"OutMem.OutMem.Rx001F.TRawRngStatus",    2 },
            {"OutMem.OutMem.Rx001F.TRngStatus",       3 },
            {"OutMem.OutMem.Rx001F.PtatRngStatus",    4 },
            {"OutMem.OutMem.Rx001F.BrscmRngStatus",   5 },
            {"OutMem.OutMem.Rx001F.AfeBistStatus",    6 },
            {"OutMem.OutMem.Rx001F.BrscStatus",       7 },
            {"OutMem.OutMem.Rx001F.Brsc2Status",      8 },
            {"OutMem.OutMem.Rx001F.VddaRngStatus",    9 },
            {"OutMem.OutMem.Rx001F.VtbRngStatus",     10 },
            {"OutMem.OutMem.Rx001F.VdddRngStatus",    11 },
            {"OutMem.OutMem.Rx001F.AdcRngShStatus",   12 },
            {"OutMem.OutMem.Rx001F.CsatStatus",       13 },
            {"OutMem.OutMem.Rx001F.ChippStatus",      14 },
            {"OutMem.OutMem.Rx001F.CompStatus",       15 }
        };
    }

    
}
