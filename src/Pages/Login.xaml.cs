/*
 * Page code-behind that only initializes the components defined in its markup.
 */
using System.Windows;
using System.Windows.Controls;
using TellaLor.Properties;

namespace TellaLor.Pages
{
    public partial class Login : Page
    {

        public Login()
        {
            InitializeComponent();
        }
    }


}
