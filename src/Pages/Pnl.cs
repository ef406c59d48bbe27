namespace TellaLor.Pages
{
    using System;

    using OxyPlot.Axes;

    public class Pnl
    {
        public double FinalX { get; set; }

        public double FinalY { get; set; }

        /// <summary>
        /// Gets or sets the X and Y coordinates as double.
        /// </summary>
        /// <value>The x and y values.</value>
        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>
        /// Gets or sets the time.
        /// </summary>
        /// <value>The time used for the x-axis.</value>
        public DateTime Time
        {
            get
            {
                return DateTimeAxis.ToDateTime(this.X);
            }

            set
            {
                // Time is stored as an OxyPlot axis double, so setting it writes X and FinalX
                // together and reading it converts X back.
                double d = DateTimeAxis.ToDouble(value);
                this.FinalX = d;
                this.X = d;
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value used for the y-axis.</value>
        public double Value
        {
            get
            {
                return this.Y;
            }

            set
            {
                // Value writes Y and FinalY together; setting X or Y directly leaves the Final
                // pair unchanged.
                this.FinalY = value;
                this.Y = value;
            }
        }

        public override string ToString()
        {
            // Shows hour and minute and the value to one decimal, for example "14:05 3.2".
            return string.Format("{0:HH:mm} {1:0.0}", this.Time, this.Value);
        }
    }
}
