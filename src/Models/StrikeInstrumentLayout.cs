/*
 * One saved layout: an id, a layout XML string, position and size, an active flag and the user
 * selections it holds.
 */
using System.Collections.Generic;

namespace TellaLor.Models
{
    public class StrikeInstrumentLayout
    {
        public int Id { get; set; }
        public string LayoutXML { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public bool Active { get; set; }
        public List<StrikeInstrumentUsers> UserSelections { get; set; }
    }
}
