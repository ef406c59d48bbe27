/*
 * Confirmation window placed 10 units right of and 20 below the given Layouts window. Yes runs
 * that layout's Window_Closed handler with null arguments and then closes itself; No only closes.
 */
using System.Windows;

namespace TellaLor.Pages
{
    public partial class CustomMessageBox : Window
    {
        Layouts toCloseLayout;
        public CustomMessageBox(Layouts Layout)
        {

            toCloseLayout = Layout;
            this.Left = toCloseLayout.Left + 10;
            this.Top = toCloseLayout.Top + 20;
            InitializeComponent();
        }

       
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            toCloseLayout.Window_Closed(null, null);
            this.Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            
            this.Close();
        }
    }
}
