/*
 * Lets the user split a docking layout from inside a panel. Each button handler walks up the
 * visual tree from the clicked button to find the enclosing LayoutGroup and LayoutPanel. It then
 * asks the dock manager for a new panel, gives it a fresh DockPanelHolder as content and a GUID
 * caption, and places it relative to the clicked panel. The left and right buttons insert the new
 * panel into the group's item list just before or just after the clicked panel. The top and bottom
 * buttons dock it above or below the clicked panel. Because the new content is another
 * DockPanelHolder, the same splitting can be repeated from inside it.
 */
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Layout.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace TellaLor.Pages
{
    public partial class DockPanelHolder : UserControl
    {
        public DockPanelHolder()
        {
            this.InitializeComponent();
        }

        private void btnLeft_Click(object sender, RoutedEventArgs e)
        {
            var parent = FindParent<LayoutGroup>(sender as DependencyObject);

            var chartpanel = FindParent<LayoutPanel>(sender as DependencyObject);

            if (chartpanel != null)
            {
                // This is the clicked panel's position in its group. Inserting at this same index
                // places the new panel before the clicked one, which moves up one slot.
                int index = parent.Items.IndexOf(chartpanel);

                // AddPanel creates and docks a new panel, and the Insert call below then moves it
                // into the clicked panel's group.
                LayoutPanel result = chartpanel.GetDockLayoutManager().DockController.AddPanel(DockType.Top);

                result.Content = new DockPanelHolder();
                // A new GUID gives each created panel a distinct caption.
                result.Caption = Guid.NewGuid().ToString();

                chartpanel.GetDockLayoutManager().DockController.Insert(parent, result, index);
            }
        }

        /// <summary>
        /// Checks each ancestor in turn, moving one parent per call, and returns the nearest one of
        /// type T. It returns null after passing the root. The starting element itself is never
        /// tested.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            //get parent item
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            if (parentObject is T parent)
            {
                return parent;
            }
            else
            {
                //use recursion to proceed with next level
                return FindParent<T>(parentObject);
            }
        }

        private void btnTop_Click(object sender, RoutedEventArgs e)
        {
            var parent = FindParent<LayoutGroup>(sender as DependencyObject);

            var chartpanel = FindParent<LayoutPanel>(sender as DependencyObject);

            if (chartpanel != null)
            {
                int index = parent.Items.IndexOf(chartpanel);

                LayoutPanel result = chartpanel.GetDockLayoutManager().DockController.AddPanel(DockType.Top);

                result.Content = new DockPanelHolder();
                result.Caption = Guid.NewGuid().ToString();

                // Docking with DockType.Top splits the clicked panel's space and puts the new
                // panel above it, rather than placing it in the group's item list as the left and
                // right buttons do.
                chartpanel.GetDockLayoutManager().DockController.Dock(chartpanel, result, DockType.Top);

            }

        }

        private void btnRight_Click(object sender, RoutedEventArgs e)
        {
            var parent = FindParent<LayoutGroup>(sender as DependencyObject);

            var chartpanel = FindParent<LayoutPanel>(sender as DependencyObject);

            if (chartpanel != null)
            {
                int index = parent.Items.IndexOf(chartpanel);

                LayoutPanel result = chartpanel.GetDockLayoutManager().DockController.AddPanel(DockType.Top);

                result.Content = new DockPanelHolder();
                result.Caption = Guid.NewGuid().ToString();

                // Inserting at index + 1 places the new panel directly after the clicked one.
                chartpanel.GetDockLayoutManager().DockController.Insert(parent, result, index + 1);
            }


        }

        private void btnBottom_Click(object sender, RoutedEventArgs e)
        {
            var parent = FindParent<LayoutGroup>(sender as DependencyObject);

            var chartpanel = FindParent<LayoutPanel>(sender as DependencyObject);

            if (chartpanel != null)
            {

                var doc = chartpanel.GetDockLayoutManager().DockController.AddDocumentGroup(DockType.Bottom);

                int index = doc.Items.IndexOf(chartpanel);

                LayoutPanel result = chartpanel.GetDockLayoutManager().DockController.AddPanel(DockType.Bottom);

                result.Content = new DockPanelHolder();
                result.Caption = Guid.NewGuid().ToString();

                // Docks the new panel below the clicked one, splitting its space.
                chartpanel.GetDockLayoutManager().DockController.Dock(chartpanel, result, DockType.Bottom);

            }

        }
    }
}
