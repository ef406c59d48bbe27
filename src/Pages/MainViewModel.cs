/*
 * Builds an OxyPlot chart with a date-time bottom axis and a fixed vertical range. It holds one
 * solid line series for each code in Globals.ActiveInstruments when it is constructed. AddPoint
 * adds a value stamped with the current time to the series titled with that code and redraws the
 * chart. Because series are created only in SetupModel, codes that become active later have no
 * series, and their points are dropped.
 */
using System;
using System.ComponentModel;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace TellaLor.Pages
{
    public class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private const int UpdateInterval = 20;
        private bool disposed;
        private int numberOfSeries;

        public MainViewModel()
        {
            SetupModel();
        }

        public void AddPoint(string code, double p)
        {
            // The first series whose Title equals the code is used. If there is none, no point is
            // added, but the plot is still redrawn.
            var ls = PlotModel.Series.Where(x => x.Title == code).FirstOrDefault() as LineSeries;
            if (ls != null) ls.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now), p));
            PlotModel.InvalidatePlot(true);
        }

        private void SetupModel()
        {
            PlotModel = new PlotModel();
            PlotModel.Axes.Add(new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                IntervalType = DateTimeIntervalType.Hours,
                IntervalLength = 50
            });

            int lowerBound = -15;
            int upperBound = 15;
            // The margin is (15 - (-15)) * 0.05 = 1.5, so the axis runs from -16.5 to 16.5.
            double margin = (upperBound - lowerBound) * 0.05;
            var verticalAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = lowerBound - margin,
                Maximum = upperBound + margin
            };

            PlotModel.Axes.Add(verticalAxis);

            // Create and customize series
            foreach(var u in Globals.ActiveInstruments)
            {
                PlotModel.Series.Add(new LineSeries { Title = u.Code, LineStyle = LineStyle.Solid });
            }
            
           

            // Notifies bound views that PlotModel was replaced with a new instance.
            RaisePropertyChanged("PlotModel");
        }

        public PlotModel PlotModel { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string property)
        {
            // Copying the handler to a local means a subscriber leaving between the null check and
            // the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization follows the standard dispose pattern, so the object is not
            // queued for a finalizer after explicit disposal.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
            }

            disposed = true;
        }
    }
}
