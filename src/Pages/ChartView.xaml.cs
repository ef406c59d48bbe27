using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Pages
{
    public partial class ChartView : UserControl
    {
        /// <summary>
        /// Each ChartView creates its own MainViewModel, so separate instances share no chart data.
        /// </summary>
        public ChartView()
        {
            InitializeComponent();
            // AddPoint relies on the DataContext being a MainViewModel.
            DataContext = new MainViewModel();
        }

        /// <summary>
        /// Forwards to the view model; any other DataContext makes the cast yield null and the call
        /// throw.
        /// </summary>
        public void AddPoint(string code, double point)
        {
            (DataContext as MainViewModel).AddPoint(code, point);
        }
    }
}
