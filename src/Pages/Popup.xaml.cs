/*
 * Runs the window for one instrument code and saves its size and position through the API. The
 * constructor looks up the user's stored selection for that instrument. Window_Loaded then hooks
 * the window's message loop, passes the code and IDs to the embedded strike control, and removes
 * the system menu. When a drag or resize ends, the hook saves the window's size and position and
 * records the window as the most recent popup. Size changes while the window holds mouse capture
 * or keyboard focus also save the size and resize the control. On deactivation the window puts
 * itself back on top, and on unload the hook is removed.
 */
using TellaLor.Models;
using TellaLor.Operations;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace TellaLor.Pages
{
    public partial class Popup : Window
    {
        /// <summary>
        /// This Windows message arrives when the user finishes moving or resizing a window, and it
        /// is the only message the hook acts on.
        /// </summary>
        private const int WM_EXITSIZEMOVE = 0x0232;
        private const int WM_WINDOWPOSCHANGED = 0x0047;
        private const int WM_NCLBUTTONUP = 0x0000A2;
        private const int WM_MOUSELEAVE = 0x02A3;

        private HwndSource _hwndSrc;
        private HwndSourceHook _hwndSrcHook;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// Stays null when no instrument matches Code, and every save path checks for null before
        /// calling the API.
        /// </summary>
        private StrikeInstrumentUsers CurrentSettings;

        public int ID { get; set; }

        public int LayoutId { get; set; }
        public int UserSelectionID { get; set; }

        public string Code { get; set; }
        public Popup(string code, int id, int userSelectionID, int layoutId)
        {
            this.Unloaded += this.OnUnloaded;

            LayoutId = layoutId;

            this.ID = id;
            this.Code = code;

            this.InitializeComponent();

            this.Title = this.Code;

            UserSelectionID = userSelectionID;

            var inst = Globals.GetStrikeInstrument(Code);
            if (inst != null)
            {
                CurrentSettings = inst.getUserSelectionById(userSelectionID);
            }
        }

        /// <summary>
        /// Removes the hook added in Window_Loaded before disposing the source, so the message loop
        /// no longer calls FilterMessage.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            //cleanup
            _hwndSrc.RemoveHook(_hwndSrcHook);
            _hwndSrc.Dispose();
            _hwndSrc = null;
        }

        private void Window_Deactivated(object sender, System.EventArgs e)
        {
            // Switching Topmost off and back on pushes the window to the top of the z-order again
            // each time it loses activation.
            this.Topmost = false;
            this.Topmost = true;
        }

        private async void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var window = e.OriginalSource as Window;

            // Saves only while this window holds mouse capture or keyboard focus, and skips size
            // changes made while it has neither.
            if (window.IsMouseCaptureWithin || window.IsKeyboardFocused)
            {
                try
                {
                    if (CurrentSettings != null)
                    {
                        CurrentSettings.height = this.Height;
                        CurrentSettings.width = this.Width;

                        var api = new ApiOperations();

                        await api.AddInstrument(CurrentSettings);

                        // The control gets the new actual height only after the save has
                        // completed.
                        this.strikeControl.UpdateHeight(this.ActualHeight);
                    }

                }
                catch (Exception ex)
                {
                    Globals.LogError(ex, String.Empty);
                }

            }
        }

        private async void Window_LocationChanged(object? sender, System.EventArgs e)
        {
            // This call is not awaited, so the save runs on its own and any exception is logged
            // inside UpdateWindowPosition.
            UpdateWindowPosition(this.ID, this);
        }

        /// <summary>
        /// Copies the window's height, width and top-left coordinates into CurrentSettings and
        /// sends them through AddInstrument.
        /// </summary>
        private async Task UpdateWindowPosition(int ID, System.Windows.Window window)
        {
            try
            {

                if (window is Popup)
                {
                    var popup = window as Popup;

                    if (popup.CurrentSettings != null)
                    {
                        popup.CurrentSettings.height = window.Height;
                        popup.CurrentSettings.width = window.Width;

                        popup.CurrentSettings.X = window.Left;
                        popup.CurrentSettings.Y = window.Top;

                        var api = new ApiOperations();

                        await api.AddInstrument(popup.CurrentSettings);
                    }
                }



            }
            catch (Exception ex)
            {
                Globals.LogError(ex, this.Code);
            }

        }

        //Watch for the window to finish being moved via dragging, then update the backend.
        private IntPtr FilterMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Acting on WM_EXITSIZEMOVE saves once when a drag or resize finishes, not at every
            // intermediate position.
            if (msg == WM_EXITSIZEMOVE)
            {
                Window_LocationChanged(null, null);

                Globals.MostRecentPopup = this;
            }

            // Returning zero without setting handled lets every message continue to normal
            // processing.
            return IntPtr.Zero;
        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = e.OriginalSource as Window;
                // hook in to the main window's message pump:
                _hwndSrc = PresentationSource.FromDependencyObject(this) as HwndSource;
                // The delegate is kept in a field so the same instance can be removed when the
                // window unloads.
                _hwndSrcHook = FilterMessage;
                _hwndSrc.AddHook(_hwndSrcHook);

                this.strikeControl.CodeID = Code;
                this.strikeControl.ID = ID;
                this.strikeControl.UserSelectionID = UserSelectionID;

                // The window's Uid carries the user selection ID as text.
                window.Uid = UserSelectionID.ToString();

                var hwnd = new WindowInteropHelper(this).Handle;
                // Clearing WS_SYSMENU from the window style removes the title-bar system menu
                // along with its caption buttons.
                SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, Code);
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            { 
                // DragMove only works while the left button is held down, hence the check. It lets
                // the user drag the window by this grid.
                DragMove();
            }
        }
    }
}
