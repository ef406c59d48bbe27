/*
 * Plain data holders: StrikeInfo keeps two strings and a string list; StrikeInfoItem pairs an
 * instrument with green and red counts.
 */
using System.Collections.Generic;

namespace TellaLor.Models
{
    class StrikeInfo
    {
        public string H { get; set; }
        public string M { get; set; }
        public List<string> A { get; set; }
    }

    class StrikeInfoItem
    {
        public string Instrument { get; set; }
        public int Green { get; set; }
        public int Red { get; set; }
    }
}
