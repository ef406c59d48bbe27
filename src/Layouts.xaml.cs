/*
 * Hosts a dockable window of instrument panels, each panel showing a StrikeControl for one user
 * selection, and keeps that window in step with a layout record on the server and in
 * Globals.AllLayouts. On load, a known layout gets its size, position and docking XML back, and
 * each panel is refilled. An unknown layout is first created on the server, and then the layout
 * list is reloaded. Picking an instrument in the lookup creates a selection on the server, docks a
 * new panel and saves the docking XML again. Moves, resizes and dock operations save again, and
 * deleting closes the layout's popups and removes the layout locally and on the server.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Base;
using DevExpress.Xpf.Grid.LookUp;
using DevExpress.Xpf.Editors;
using TellaLor.Models;
using TellaLor.Operations;
using TellaLor.Pages;
using TellaLor.Resolution;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

using Window = System.Windows.Window;
using ContentItem = DevExpress.Xpf.Docking.ContentItem;
using DevExpress.Data.Filtering;

namespace TellaLor
{
    /// <summary>
    /// Interaction logic for Layouts.xaml
    /// </summary>
    public partial class Layouts : Window
    {
        /// <summary>
        /// Stays false while Window_Loaded sets Height, Width, Left and Top. The SizeChanged and
        /// LocationChanged events that those assignments raise therefore do not save the layout.
        /// </summary>
        private bool _isWindowLoaded = false;
        /// <summary>
        /// Zero means the layout has no server record yet. CreateOrUpdateLayout and
        /// CreateOrUpdateLayoutXML replace it with the ID the API returns.
        /// </summary>
        public int LayoutID;


        /// <summary>
        /// A layoutID of 0, the default, opens a new, empty layout.
        /// </summary>
        public Layouts(int layoutID = 0)
        {
            InitializeComponent();            
            LayoutID = layoutID;
            this.SizeChanged += Window_SizeChanged;
            this.LocationChanged += Window_LocationChanged;
        }

        public async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // If no entry in Globals.AllLayouts has this Id, the window is treated as new and the
            // else branch creates it.
            StrikeInstrumentLayout Layout = Globals.AllLayouts.Where(u => u.Id == LayoutID).FirstOrDefault();

            if (Layout != null)
            {
                // GetPopupWindow compares Uids with a bare selection ID such as "7", so the prefix
                // keeps this window's "L7" from matching.
                this.Uid = $"L{LayoutID}";
                this.Height = Layout.Height;
                this.Width = Layout.Width;
                this.Left = Layout.X;
                this.Top = Layout.Y;

                // The geometry is set before the docking XML is restored. Panel contents are
                // rebuilt from the panel names inside RestoreLayoutFromStream.
                RestoreLayoutFromStream(Layout.LayoutXML);
            }
            else
            {
                // The create is awaited first, so the list that LoadLayoutData reads already holds
                // the new layout; size or location saves begin only once LayoutID is above zero.
                await CreateOrUpdateLayout();
                await LoadLayoutData();
            }
            // Set on both branches, so from now on size and location changes are saved.
            _isWindowLoaded = true;
        }

        private void DeactivatePanel()
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }



        /// <summary>
        /// Panel names have the form "Panel_{selectionID}", as set in AddInstrumentPanel, so
        /// "Panel_42" gives 42. A panel whose ID is not above zero is left untouched. A panel whose
        /// selection is no longer known is removed from the root's items. A name without a numeric
        /// second part throws, and RestoreLayoutFromStream catches that.
        /// </summary>
        private void SetPanelContent(LayoutPanel panel)
        {
            int userSelectionID = Convert.ToInt32(panel.Name.Split("_")[1]);
            if (userSelectionID > 0)
            {
                StrikeInstrumentUsers selectedPanelSelection = Globals.GetStrikeInstrumentLayoutUserSelectionById(userSelectionID);
                if (selectedPanelSelection != null)
                {
                    StrikeControl strikeControl = new StrikeControl(selectedPanelSelection.InstID, selectedPanelSelection.ID, LayoutID);
                    panel.Content = strikeControl;
                    panel.ShowCaption = false;
                    panel.AllowFloat = false;
                }
                else
                {
                    layoutManager.LayoutRoot.Items.Remove(panel);
                }
            }
        }

        private void OnShowingDockHints(object sender, ShowingDockHintsEventArgs e)
        {
            // Hides the center dock hint and the four side dock guides while a panel is being
            // dragged.
            e.Hide(DockHint.Center);
            e.Hide(DockGuide.Left);
            e.Hide(DockGuide.Right);
            e.Hide(DockGuide.Bottom);
            e.Hide(DockGuide.Top);
        }

        /// <summary>
        /// Restores the docking XML, then fills panels at the root and one group level below. Any
        /// exception, including one from a null layoutContent, is logged, and the layout stays as
        /// far as it got.
        /// </summary>
        private void RestoreLayoutFromStream(string layoutContent)
        {

            try
            {
                using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(layoutContent)))
                {
                    layoutManager.RestoreLayoutFromStream(stream);
                }

                foreach (BaseLayoutItem item in layoutManager.LayoutRoot.Items.ToList())
                {
                    // The loop walks a copy, since SetPanelContent may remove a panel from
                    // LayoutRoot.Items.
                    if (item is LayoutPanel)
                    {
                        SetPanelContent(item as LayoutPanel);
                    }
                    else if (item is LayoutGroup)
                    {
                        foreach (BaseLayoutItem childitem in (item as LayoutGroup).Items)
                        {
                            if (childitem is LayoutPanel)
                            {
                                SetPanelContent(childitem as LayoutPanel);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error while restoring layout");
            }
        }

        public async void AddInstrumentPanel(StrikeInstruments instrument, List<string> additionalIDs, int timeinterval = 4, string mode = "merge")
        {
            // The selection is created first because the panel's name needs the selection ID that
            // the server assigns.
            var selection = await AddSelection(instrument, additionalIDs, timeinterval, mode);

            var strikeControl = new StrikeControl(selection.InstID, selection.ID, LayoutID);
            // Create a panel
            LayoutPanel panel = layoutManager.DockController.AddPanel(DevExpress.Xpf.Layout.Core.DockType.Right);

            // SetPanelContent parses this ID back out when the layout is restored.
            panel.Name = $"Panel_{selection.ID}";
            panel.Caption = instrument.Code;
            panel.ShowCaption = false;
            panel.AllowFloat = false;
            panel.Content = strikeControl;

            // Saves the docking XML with the new panel in it, so that a later restore recreates
            // the panel.
            await CreateOrUpdateLayoutXML();

        }


        public void setupPanelLayout(LayoutPanel panel)
        {
        }

        /// <summary>
        /// Returns the serialised docking layout as a string, or null after logging an error. The
        /// stream is rewound because SaveLayoutToStream leaves its position at the end, and
        /// ReadToEnd would otherwise return an empty string.
        /// </summary>
        private string CaptureLayout()
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    layoutManager.SaveLayoutToStream(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }


            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error while capturing layout");
                return null;
            }
        }


        /// <summary>
        /// Sends the whole record, with docking XML, size and position, and adopts the ID the API
        /// returns. Any exception is swallowed and gives false.
        /// </summary>
        public async Task<bool> CreateOrUpdateLayout()
        {
            try
            {
                string layoutXml = CaptureLayout();
            
                StrikeInstrumentLayout Layout = new StrikeInstrumentLayout()
                {
                    Id = this.LayoutID,
                    LayoutXML = layoutXml,
                    Height = this.ActualHeight,
                    Width = this.ActualWidth,
                    X = this.Left,
                    Y = this.Top,
                    Active = true
                };
                this.LayoutID = await new ApiOperations().AddInstrumentLayout(Layout);
                this.Uid = $"L{LayoutID}";

                // Layout.Id still holds the ID from before the call, so this branch runs only for
                // a layout that was new. That new layout is added locally with an empty selection
                // list. For an existing layout, the entry in Globals.AllLayouts is left as it was.
                if (Layout.Id == 0)
                {
                    Layout.UserSelections = new List<StrikeInstrumentUsers>();
                    Layout.Id = LayoutID;

                    Globals.AllLayouts.Add(Layout);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        public async Task<bool> LoadLayoutData()
        {
            try
            {
                ApiOperations operation = new ApiOperations();
                // Replaces the whole list with the server's list, so local entries that the server
                // does not return are dropped.
                Globals.AllLayouts = await operation.GetInstrumentsLayout();
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Saves through AddInstrumentLayoutXML and, in the local list, updates only the LayoutXML
        /// of the entry that matches the returned ID. Failures give false.
        /// </summary>
        public async Task<bool> CreateOrUpdateLayoutXML()
        {
            try
            {
                string layoutXml = CaptureLayout();

                StrikeInstrumentLayout Layout = new StrikeInstrumentLayout()
                {
                    Id = this.LayoutID,
                    LayoutXML = layoutXml,
                    Height = this.ActualHeight,
                    Width = this.ActualWidth,
                    X = this.Left,
                    Y = this.Top,
                    Active = true
                };

                this.LayoutID = await new ApiOperations().AddInstrumentLayoutXML(Layout);

                var layoutKeeper = Globals.AllLayouts.Where(u => u.Id == this.LayoutID).FirstOrDefault();
                if (layoutKeeper != null)
                {
                    layoutKeeper.LayoutXML = layoutXml;

                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Builds a selection with fixed defaults: ping on with the "geiger" sound, trigger level
        /// 6, size 100 by 80 at 10,10, and ID 0 until the server assigns one. The ID must be known
        /// before ScoreInfo is built, the selection is registered in Globals and the series is
        /// added to the main page.
        /// </summary>
        private async Task<StrikeInstrumentUsers> AddSelection(StrikeInstruments selectedInstrument, List<string> AdditionalIDs, int timeinterval = 4, string mode = "merge")
        {
            StrikeInstrumentUsers selection = new StrikeInstrumentUsers
            {
                active = true,
                ping = true,
                popup = false,
                pingsound = "geiger",
                InstID = selectedInstrument.ID,
                Title = selectedInstrument.Code,
                CodeID = selectedInstrument.Code,
                ID = 0,
                height = 100,
                width = 80,
                hypermode = false,
                LayoutId = this.LayoutID,
                Y = 10,
                X = 10,
                triggerlevel = 6,
                mode = mode,
                timeinterval = timeinterval,
                AdditionalIDs = AdditionalIDs
            };

            ApiOperations operations = new ApiOperations();
            selection.ID = await operations.AddInstrument(selection);
            selection.ScoreInfo = new StrikeScore(selectedInstrument.Code, selectedInstrument.ID, selection.ID);

            Globals.AddOrUpdateNewStrikeInstrumentUserSelection(selectedInstrument.Code, selection, LayoutID);
            Globals.MainPage.AddSeries(selectedInstrument, selection.ID, 0);

            return selection;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Handle size changes here
            if (_isWindowLoaded && this.LayoutID > 0)
            {
                // Not awaited. Each resize event that passes the guard sends a full update.
                CreateOrUpdateLayout();
            }
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // Handle location changes here
            if (_isWindowLoaded && this.LayoutID > 0)
            {
                CreateOrUpdateLayout();
            }
        }

        public void Window_Closed(object sender, EventArgs e)
        {
            StrikeInstrumentLayout Layout = new StrikeInstrumentLayout()
            {
                Id = this.LayoutID,
            };

            ApiOperations operation = new ApiOperations();

            // A layout that is not in Globals.AllLayouts has no selections to close.
            var layoutUserSelection = Globals.AllLayouts.Where(u => u.Id == Layout.Id).FirstOrDefault()?.UserSelections;

            if (layoutUserSelection != null)
            {
                foreach (StrikeInstrumentUsers selection in layoutUserSelection)
                {
                    // Popup windows carry the selection ID as their Uid, so selection 42 is found
                    // by "42".
                    Window window = GetPopupWindow(selection.ID.ToString());

                    // A window with that Uid is closed only if it is a Popup, and a missing one
                    // gives null and is skipped.
                    if (window is Popup)
                    {
                        window.Close();
                    }
                }
            }
            // Removes the layout locally before asking the server to delete it, and then closes
            // this window. CloseLayoutWindow_Event calls this method with null arguments.
            Globals.RemoveLayoutById(Layout.Id);
            operation.DeleteUserInstrumentLayoutXMLv3(Layout);
            this.Close();
        }

        /// <summary>
        /// Returns the first open window whose Uid equals the code, or null if there is none.
        /// </summary>
        private Window GetPopupWindow(string code)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.Uid == code)
                {
                    return window;
                }
            }
            return null;
        }

        private void layoutManager_DockOperationCompleted(object sender, DockOperationCompletedEventArgs e)
        {
            // A layout that has not been created yet has nothing to update, so no save is made for
            // it.
            if (LayoutID != 0)
            {
                CreateOrUpdateLayoutXML();
            }
        }

        private void defaultLookUpEdit_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void defaultLookUpEdit_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            LookUpEdit lookUpEdit = sender as LookUpEdit;
            StrikeInstruments selectedItem = lookUpEdit.SelectedItem as StrikeInstruments;
            // The text is cleared so the lookup is empty for the next choice.
            lookUpEdit.Text = string.Empty;

            // AddInstrumentPanel is async void and returns at its first await. The focus change
            // below therefore runs before the panel exists.
            AddInstrumentPanel(selectedItem, new List<string>(), 4, "merge");


            // Set focus to the DockLayoutManager
            FocusManager.SetFocusedElement(this, layoutManager);
        }

        private void CloseLayoutWindow_Event(object sender, RoutedEventArgs e)
        {
            if (ThemedMessageBox.Show("Delete Window", "Are you sure you want to delete this window?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Deletes the layout locally and on the server and then closes this window.
                Window_Closed(null, null);
            }
        }

        private void defaultLookUpEdit_Loaded(object sender, RoutedEventArgs e)
        {
            LookUpEdit lookUpEdit = sender as LookUpEdit;
            if (lookUpEdit != null)
            {
                // Lists instruments sorted by category name and then by code.
                lookUpEdit.ItemsSource = Globals.AllInstruments.OrderBy(u => u.CatName).ThenBy(u=>u.Code);
            }
        }

        /// <summary>
        /// Non-empty typed text widens the filter to items whose Name or Code contains it, ORed
        /// with the editor's own filter. Typing "ab", for example, matches code "XABY". Setting
        /// Handled makes the editor use this filter, and empty text keeps the default.
        /// </summary>
        private void defaultLookUpEdit_SubstituteDisplayFilter(object sender, SubstituteDisplayFilterEventArgs e)
        {
            if (string.IsNullOrEmpty(e.DisplayText))
            {
                return;
            }
            CriteriaOperator codeColumnFilter = CriteriaOperator.Parse("Contains(Code,?)", e.DisplayText);
            CriteriaOperator descriptionColumnFilter = CriteriaOperator.Parse("Contains(Name,?)", e.DisplayText);



            e.DisplayFilter = new GroupOperator(GroupOperatorType.Or, new CriteriaOperator[] { descriptionColumnFilter, codeColumnFilter, e.DisplayFilter });
            e.Handled = true;
        }
    }

}
