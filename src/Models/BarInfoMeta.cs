/*
 * Pairs one BarInfo with a CreatedOn time.
 */
using System;

namespace TellaLor.Models
{
    class BarInfoMeta
    {
        public BarInfo meta;
        public DateTime CreatedOn { get; set; }
    }
}
