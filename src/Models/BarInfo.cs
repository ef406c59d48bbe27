using System;

namespace TellaLor.Models
{
    /// <summary>
    /// Short field names match the JSON keys in the getData reply, so renaming them breaks
    /// deserialization.
    /// </summary>
    class BarInfo
    {
        public double o; //open
        public double h; //high
        public double l; //low
        public double c; //close
        public DateTime t; //date
        public string i; //instrumentID
        public int r; //neg inccum
        public int g; //pos inccum
        public int rh; //neg height
        public int gh; //pos hieght
        public double v;

    }
}
