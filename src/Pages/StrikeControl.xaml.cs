/*
 * Shows one user selection's strike score for an instrument in a WPF user control and lets the
 * user edit that selection's settings. The control gets its identity (instrument code, instrument
 * ID, layout ID, user selection ID) from the three-argument constructor or from the bound
 * dependency properties, and UserControl_Loaded merges the two sources. It then looks the
 * selection up in Globals, copies its settings into the controls and binds the control to the
 * selection's StrikeScore. Every settings edit goes through UpdateInstrument, which copies the
 * controls back into CurrentSettings and saves them through ApiOperations.AddInstrument. Activate,
 * duplicate and deactivate create or remove selections, and open or close popup windows and docked
 * layout panels, which are found by their Uid. A DispatcherTimer clears the bar heights five
 * seconds after the last Score change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TellaLor.Models;
using TellaLor.Operations;
using System.Threading.Tasks;
using System.Linq;
using DevExpress.Xpf.Docking;
using System.Windows.Annotations;
using System.Windows.Input;
using System.Data;
using System.Net.Http;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using System.Windows.Threading;

namespace TellaLor.Pages
{
    public partial class StrikeControl : UserControl
    {
        // DependencyProperty for binding the Instrument property
        public static readonly DependencyProperty InstrumentProperty =
            DependencyProperty.Register("Instrument", typeof(StrikeInstrumentUsers),
                typeof(StrikeControl));

        // DependencyProperty for binding the CodeID property
        public static readonly DependencyProperty CodeIDProperty =
            DependencyProperty.Register("CodeID", typeof(string), typeof(StrikeControl));

        // DependencyProperty for binding the ID property
        public static readonly DependencyProperty IDProperty =
            DependencyProperty.Register("ID", typeof(int), typeof(StrikeControl));

        // DependencyProperty for binding the LayoutID property
        public static readonly DependencyProperty LayoutIDProperty =
            DependencyProperty.Register("LayoutID", typeof(int), typeof(StrikeControl));

        // DependencyProperty for binding the UserSelectionID property
        public static readonly DependencyProperty UserSelectionIDProperty =
            DependencyProperty.Register("UserSelectionID", typeof(int), typeof(StrikeControl));

        /// <summary>
        /// Restarted by UpdateScore on each Score change and stopped by its own tick, so it fires
        /// once, 5000 ms after the latest change in a burst.
        /// </summary>
        private DispatcherTimer resetTimer;
        /// <summary>
        /// These local copies are set by the three-argument constructor. UserControl_Loaded
        /// replaces each one with its dependency property only while it still holds its default (0,
        /// 0, -1 or blank), so constructor values win.
        /// </summary>
        public int localId;
        public int localLayoutId;
        /// <summary>
        /// -1 means "not yet set". 0 is a real state here: no selection, which shows the activate
        /// button, and it is what deactivation leaves behind.
        /// </summary>
        public int localUserSelectionId = -1;
        public string localCodeId = "";
        /// <summary>
        /// The selection looked up by localUserSelectionId in UserControl_Loaded. LoadSettings
        /// reads it and UpdateInstrument writes it without a null check, so the save paths need
        /// Loaded to have found a selection first.
        /// </summary>
        private StrikeInstrumentUsers CurrentSettings;
        /// <summary>
        /// Set in UserControl_Loaded when the hosting window is a Popup. It selects the header
        /// margin and the 0.9 or 0.7 height factors in UserControl_SizeChanged.
        /// </summary>
        private bool IsPopupMode = false;
        /// <summary>
        /// Becomes the DataContext in UserControl_Loaded. ResetTimer_Tick, UpdateHeight and
        /// UserControl_SizeChanged work on this instance.
        /// </summary>
        private StrikeScore strikeScore;
        /// <summary>
        /// Toggled by btnSettings_Click. While it is true, AppArea_MouseEnter leaves the panels
        /// alone.
        /// </summary>
        private bool SettingsOn = false;
        /// <summary>
        /// No control holds sound, timeInterval or mode directly. They carry the values between
        /// LoadSettings, the sounds combo box and the edit dialog, and UpdateInstrument writes them
        /// into CurrentSettings. The defaults match the ones btnActivate_Click gives a new
        /// selection.
        /// </summary>
        private string sound = "geiger";
        private int timeInterval = 4;
        private string mode = "merge";
        private readonly object activateLock = new object();

        public event EventHandler ReloadCategoriesEvent;

        // CLR wrapper property for easy access
        public StrikeInstrumentUsers Instrument
        {
            // The "as" cast returns null while the property is unset, and UserControl_Loaded tests
            // for that before it captures the DataContext.
            get { return GetValue(InstrumentProperty) as StrikeInstrumentUsers; }
            set
            {
                SetValue(InstrumentProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the CodeID value.
        /// CodeID is the unique identifier for every instrument.
        /// </summary>
        public string CodeID
        {
            get { return GetValue(CodeIDProperty) as string; }
            set { SetValue(CodeIDProperty, value); }
        }

        public int LayoutID
        {
            // The property is registered as int, so an unbound value reads as 0.
            // UserControl_Loaded treats 0 as "keep the local value".
            get { return Convert.ToInt32(GetValue(LayoutIDProperty)); }
            set { SetValue(LayoutIDProperty, value); }
        }

        public int ID
        {
            get { return Convert.ToInt32(GetValue(IDProperty)); }
            set { SetValue(IDProperty, value); }
        }

        public int UserSelectionID
        {
            // When unbound this reads 0, not -1, so a control built without the constructor and
            // without a binding ends up with selection 0 and shows the activate button.
            get { return Convert.ToInt32(GetValue(UserSelectionIDProperty)); }
            set { SetValue(UserSelectionIDProperty, value); }
        }

        /// <summary>
        /// Leaves the local fields at their defaults, so UserControl_Loaded takes the identity from
        /// the dependency properties. Any exception is logged together with the serialized
        /// Globals.ActiveInstruments and is not rethrown.
        /// </summary>
        public StrikeControl()
        {
            try
            {
                resetTimer = new DispatcherTimer();
                resetTimer.Interval = TimeSpan.FromMilliseconds(5000);
                resetTimer.Tick += ResetTimer_Tick;
                InitializeComponent();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }
        /// <summary>
        /// Resolves the instrument code from the instrument ID. If the lookup finds nothing,
        /// instr?.Code leaves localCodeId null, and UserControl_Loaded then falls back to CodeID.
        /// </summary>
        public StrikeControl(int InstrumentId, int userSelectionId, int LayoutId)
        {
            try
            {
                var instr = Globals.GetStrikeInstrumentByInstId(InstrumentId);
                localLayoutId = LayoutId;
                localCodeId = instr?.Code;
                localUserSelectionId = userSelectionId;
                localId = InstrumentId;
                resetTimer = new DispatcherTimer();
                resetTimer.Interval = TimeSpan.FromMilliseconds(5000);
                resetTimer.Tick += ResetTimer_Tick;
                InitializeComponent();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }


        /// <summary>
        /// Zeroes both the current and the previous green and red heights, then calls Notify so the
        /// bound bars redraw. Stopping the timer makes this a one-shot reset until UpdateScore
        /// starts it again.
        /// </summary>
        private void ResetTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                strikeScore.GreenHeight = 0;
                strikeScore.GreenHeight_Previous = 0;
                strikeScore.RedHeight = 0;
                strikeScore.RedHeight_Previous = 0;
                strikeScore.Notify();
                resetTimer.Stop();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown instead of letting it run on. Score
        /// changes at 0 s and 3 s give one reset at 8 s.
        /// </summary>
        public void UpdateScore()
        {
            resetTimer.Stop();
            resetTimer.Start();
        }

        /// <summary>
        /// Lets the host pass a new height to the score. Unlike UserControl_SizeChanged, it does
        /// not update the HeightConverter resource.
        /// </summary>
        public void UpdateHeight(double height)
        {
            try
            {
                strikeScore.WindowHeight = height;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Also called directly, with null arguments, by btnActivate_Click and btnDuplicate_Click
        /// to rebuild the control after the selection changes. Everything here must therefore
        /// tolerate running more than once.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(localCodeId))
                {
                    localCodeId = CodeID;
                }

                if (localId == 0)
                {
                    localId = ID;
                }

                if (localLayoutId == 0)
                {
                    localLayoutId = LayoutID;
                }

                // After a deactivation localUserSelectionId is 0, not -1, so running this again
                // does not bring back the bound ID.
                if (localUserSelectionId == -1)
                {
                    localUserSelectionId = UserSelectionID;
                }

                // The popup-mode flag is taken from the type of the hosting window.
                if (Window.GetWindow(this) is Popup)
                {
                    IsPopupMode = true;
                }

                // The instrument is found by code, then the selection by ID. LoadSettings runs
                // only when both exist.
                StrikeInstruments strikeInstrument = Globals.GetStrikeInstrument(localCodeId);

                if (strikeInstrument != null)
                {
                    CurrentSettings = strikeInstrument.getUserSelectionById(localUserSelectionId);

                    if (CurrentSettings != null)
                    {
                        LoadSettings();
                    }
                }

                // A positive selection ID shows the four score panels. Zero or less shows only the
                // activate button.
                if (localUserSelectionId > 0)
                {
                    activate.Visibility = Visibility.Hidden;
                    mainP1.Visibility = Visibility.Visible;
                    mainP2.Visibility = Visibility.Visible;
                    mainP3.Visibility = Visibility.Visible;
                    mainP4.Visibility = Visibility.Visible;
                }
                else
                {
                    activate.Visibility = Visibility.Visible;
                    mainP1.Visibility = Visibility.Hidden;
                    mainP2.Visibility = Visibility.Hidden;
                    mainP3.Visibility = Visibility.Hidden;
                    mainP4.Visibility = Visibility.Hidden;
                }

                // Inside a layout the header gets a move cursor. Outside a popup its margin is
                // also cleared.
                if (localLayoutId > 0)
                {
                    txtHeaderLabel.Cursor = Cursors.SizeAll;

                    if (!IsPopupMode)
                    {
                        headerGrid.Margin = new Thickness(0, 0, 0, 0);
                    }
                }

                // Rebinding happens only when the selection has a ScoreInfo. Otherwise strikeScore
                // and the DataContext keep their previous values.
                if (strikeInstrument != null && CurrentSettings != null && CurrentSettings.ScoreInfo != null)
                {
                    strikeScore = CurrentSettings.ScoreInfo;
                    strikeScore.Title = CurrentSettings.Title == null ? localCodeId : CurrentSettings.Title;
                    strikeScore.Code = localCodeId;
                    strikeScore.Score = 0;
                    // Captures the incoming DataContext as Instrument before it is replaced by the
                    // score. btnActivate_Click later reads Instrument.InstID and CodeID.
                    if (this.Instrument == null)
                    {
                        this.Instrument = this.DataContext as StrikeInstrumentUsers;
                    }

                    this.DataContext = strikeScore;
                    // Removing the handler before adding it keeps exactly one subscription,
                    // however many times Loaded runs on the same score.
                    strikeScore.PropertyChanged -= StrikeScore_PropertyChanged;
                    strikeScore.PropertyChanged += StrikeScore_PropertyChanged;
                    strikeScore.Score = 0;
                    strikeScore.WindowHeight = this.ActualHeight;
                    // The HeightConverter resource gets the same height as the score, so bindings
                    // that use the converter scale to the control's current size.
                    var heightConverter = (HeightConverter)Resources["HeightConverter"];
                    heightConverter.WindowHeight = this.ActualHeight;
                }

                // Null arguments make UserControl_SizeChanged fall back to ActualWidth and
                // ActualHeight.
                UserControl_SizeChanged(null, null);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// Copies CurrentSettings into the controls and fields. It is called from
        /// UserControl_Loaded, from btnSettings_Click when the panel opens, and from
        /// AppArea_MouseEnter.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (CurrentSettings == null)
                {
                    return;
                }

                this.Ping.IsChecked = CurrentSettings.ping;
                this.Active.IsChecked = CurrentSettings.active;
                this.Popup.IsChecked = CurrentSettings.popup;
                // The combo box and the slider both show the same trigger level. Which one is read
                // back depends on how UpdateInstrument is called.
                this.cbLevels.SelectedValue = CurrentSettings.triggerlevel;
                // A null ping sound falls back to "geiger". The time interval and mode are copied
                // as they are.
                this.sound = CurrentSettings.pingsound ?? "geiger";
                this.timeInterval = CurrentSettings.timeinterval;
                this.mode = CurrentSettings.mode;

                // The slider gets the same level as the combo box, so whichever one
                // UpdateInstrument reads back starts from the stored value.
                this.volumeSlider.Value = CurrentSettings.triggerlevel;
                this.tgHyperMode.IsChecked = CurrentSettings.hypermode;
                // Two hyper-mode toggles show the same setting. UpdateInstrument reads one of them
                // and copies it into the other.
                this.Hypermode.IsChecked = CurrentSettings.hypermode;
                this.ckMute.IsChecked = CurrentSettings.mute;
                this.ckInverse.IsChecked = CurrentSettings.inverse;
                // The ID list is shown comma-joined, for example ["ABC","DEF"] becomes "ABC,DEF".
                // UpdateInstrument splits it back the same way.
                AdditionalIds.Text = String.Join(",", CurrentSettings.AdditionalIDs);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// Only a Score change restarts the reset timer. Height changes made by ResetTimer_Tick
        /// itself do not.
        /// </summary>
        private void StrikeScore_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Score")
            {
                UpdateScore();
            }
        }


        /// <summary>
        /// Opens or closes the settings panel in place of the four score panels. Opening reloads
        /// the stored settings first.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!SettingsOn)
                {
                    LoadSettings();
                    settingsPanel.Visibility = Visibility.Visible;
                    mainP1.Visibility = Visibility.Hidden;
                    mainP2.Visibility = Visibility.Hidden;
                    mainP3.Visibility = Visibility.Hidden;
                    mainP4.Visibility = Visibility.Hidden;

                    SettingsOn = true;
                }
                else
                {
                    SettingsOn = false;
                    mainP1.Visibility = Visibility.Visible;
                    mainP2.Visibility = Visibility.Visible;
                    mainP3.Visibility = Visibility.Visible;
                    mainP4.Visibility = Visibility.Visible;
                    settingsPanel.Visibility = Visibility.Hidden;
                }

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// Saves with the combo box as the level source, and the Ping checkbox value is copied
        /// inside UpdateInstrument.
        /// </summary>
        private async void Ping_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateInstrument();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// Saves first, so the stored popup flag matches the checkbox. It then closes the open
        /// popup for this selection when unchecked, or asks MainPage to add the series when
        /// checked.
        /// </summary>
        private async void Popup_Click(object sender, RoutedEventArgs e)
        {
            try
            {


                await UpdateInstrument();

                var window = GetPopupWindow(localUserSelectionId.ToString());
                if (window is Popup)
                {
                    if (this.Popup.IsChecked == false)
                    {
                        window.Close();
                    }
                }

                if (this.Popup.IsChecked == true)
                {
                    #region Another popup
                    var instr = Globals.GetStrikeInstrument(localCodeId);
                    Globals.MainPage.AddSeries(instr, localUserSelectionId, localLayoutId);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// The Active checkbox is copied into CurrentSettings before saving so the save stores the
        /// new state.
        /// </summary>
        private async void Active_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.CurrentSettings.active = this.Active.IsChecked == true;
                await UpdateInstrument();
                // On deactivation the popup is looked up before localUserSelectionId is reset,
                // because popups are found by that ID.
                if (!this.CurrentSettings.active)
                {
                    var window = GetPopupWindow(localUserSelectionId.ToString());
                    if (this.CurrentSettings != null)
                    {
                        this.CurrentSettings.ScoreInfo = null;
                    }
                    if (window is Popup)
                    {
                        window.Close();
                    }
                    // The fresh score is created with the old selection ID, and only then is the
                    // ID set to 0, which shows the activate button on the next UserControl_Loaded.
                    this.strikeScore = new StrikeScore(this.localCodeId, this.localId, this.localUserSelectionId);
                    localUserSelectionId = 0;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// Same teardown as in Active_Click, but it saves with updateLocally false, so the local
        /// store is not rewritten for a selection that the caller removes next.
        /// </summary>
        private async Task DeActivateExt(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing unless active is already false. btnDeactivate_Click sets it just
                // before calling.
                if (!this.CurrentSettings.active)
                {
                    var window = GetPopupWindow(localUserSelectionId.ToString());
                    if (this.CurrentSettings != null)
                    {
                        this.CurrentSettings.ScoreInfo = null;
                    }
                    if (window is Popup)
                    {
                        window.Close();
                    }
                    this.strikeScore = new StrikeScore(this.localCodeId, this.localId, this.localUserSelectionId);
                    // false, false means the combo box is the level source and the local store is
                    // not updated.
                    await UpdateInstrument(false, false);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        // Event handler for when a different item is selected in the ComboBox
        private async void cbLevels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Saves only when the user is using the combo box. SelectedValue changes made in code,
            // by LoadSettings or by UpdateInstrument's slider path, do not start another save.
            var comboBox = e.OriginalSource as ComboBox;
            if (comboBox.IsMouseCaptureWithin || comboBox.IsKeyboardFocused)
            {
                await UpdateInstrument(false);
            }
            return;
        }

        /// <summary>
        /// Returns the first Popup window whose Uid equals the given text, or null. Callers pass
        /// the selection ID as text, so selection 42 looks for Uid "42".
        /// </summary>
        private Window GetPopupWindow(string code)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window is Popup && window.Uid == code)
                {
                    return window;
                }
            }
            return null;
        }

        /// <summary>
        /// Central save. It copies the controls and fields into CurrentSettings, syncs the paired
        /// controls, records the popup geometry, optionally updates the local store, re-invokes the
        /// instrument when hyper mode changed, and posts to the API. It returns true only when
        /// AddInstrument returns a positive value, and false when anything throws.
        /// </summary>
        private async Task<bool> UpdateInstrument(bool useSliderForLevels = false, bool updateLocally = true)
        {
            try
            {
                this.CurrentSettings.mute = this.ckMute.IsChecked == true;
                this.CurrentSettings.inverse = this.ckInverse.IsChecked == true;
                // A null header text is stored as an empty title.
                this.CurrentSettings.Title = this.txtHeaderLabel.Text == null ? "" : this.txtHeaderLabel.Text;
                this.CurrentSettings.ping = this.Ping.IsChecked == true;
                this.CurrentSettings.pingsound = sound;
                this.CurrentSettings.timeinterval = timeInterval;
                this.CurrentSettings.mode = mode;
                this.CurrentSettings.popup = this.Popup.IsChecked == true;

                // The list is rebuilt from the text box on every save. "abc, def,," is uppercased,
                // split with empty entries dropped, and trimmed to ["ABC","DEF"]. A
                // whitespace-only entry such as " " is not empty, so it stays and trims to "".
                this.CurrentSettings.AdditionalIDs.Clear();

                if (!String.IsNullOrEmpty(AdditionalIds.Text))
                {
                    this.AdditionalIds.Text = AdditionalIds.Text.ToUpper();
                    foreach (var id in AdditionalIds.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        this.CurrentSettings.AdditionalIDs.Add(id.Trim());
                    }
                }

                // The old value is kept so the hyper-mode change test further down can compare it
                // with the new one.
                var oldHyperMode = this.CurrentSettings.hypermode;
                // The same flag also chooses the hyper-mode source: tgHyperMode on the slider
                // path, Hypermode otherwise. The other toggle and the score's HyperMode are then
                // set to match.
                if (useSliderForLevels)
                {
                    this.CurrentSettings.hypermode = this.tgHyperMode.IsChecked == true;
                    this.Hypermode.IsChecked = this.tgHyperMode.IsChecked;

                    if (this.CurrentSettings.ScoreInfo != null)
                    {
                        this.CurrentSettings.ScoreInfo.HyperMode = this.tgHyperMode.IsChecked == true;
                        this.CurrentSettings.ScoreInfo.Notify();
                    }
                }
                else
                {
                    this.CurrentSettings.hypermode = this.Hypermode.IsChecked == true;
                    this.tgHyperMode.IsChecked = this.Hypermode.IsChecked;

                    if (this.CurrentSettings.ScoreInfo != null)
                    {
                        this.CurrentSettings.ScoreInfo.HyperMode = this.Hypermode.IsChecked == true;
                        this.CurrentSettings.ScoreInfo.Notify();
                    }
                }

                // Reads the level from one control and writes it into the other. On the slider
                // path a value of 7.6 is stored as 8 by Convert.ToInt32's rounding, and the combo
                // box is set to 8.
                if (!useSliderForLevels)
                {
                    this.CurrentSettings.triggerlevel = Convert.ToInt32(this.cbLevels.SelectedValue);
                    this.volumeSlider.Value = this.CurrentSettings.triggerlevel;
                }
                else
                {
                    this.CurrentSettings.triggerlevel = Convert.ToInt32(this.volumeSlider.Value);
                    this.cbLevels.SelectedValue = this.CurrentSettings.triggerlevel;
                }

                // If this selection has an open popup, its size and position are saved with the
                // settings.
                var window = GetPopupWindow(localUserSelectionId.ToString());
                if (window != null)
                {
                    this.CurrentSettings.height = window.Height;
                    this.CurrentSettings.width = window.Width;
                    this.CurrentSettings.Y = window.Top;
                    this.CurrentSettings.X = window.Left;
                }

                // updateLocally true means the local store is updated before the API call.
                // DeActivateExt passes false.
                if (updateLocally)
                {
                    Globals.AddOrUpdateNewStrikeInstrumentUserSelection(localCodeId, CurrentSettings, 0);
                }
                // InvokeInstrument is called only when hyper mode actually changed, and only for
                // the main code. AdditionalIds_LostFocus handles the extra codes.
                if (oldHyperMode != this.CurrentSettings.hypermode)
                {
                    await Globals.MainPage.InvokeInstrument(CurrentSettings.CodeID, CurrentSettings.hypermode);
                }

                var api = new ApiOperations();
                return await api.AddInstrument(this.CurrentSettings) > 0;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
                return false;
            }

        }

        /// <summary>
        /// Inside a layout, it adds another panel for the same instrument to the Layouts window
        /// whose Uid is "L" plus the layout ID, and does nothing if that window is not open.
        /// Otherwise it builds a new popup selection from the current settings, saves it and adds
        /// its series.
        /// </summary>
        private async void btnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (localLayoutId > 0)
                {
                    //Layout dockable exists
                    var window = GetApplicationWindow("L" + localLayoutId.ToString());
                    if (window is Layouts)
                    {
                        var layouts = (Layouts)window;
                        var instrument = new StrikeInstruments() { ID = this.localId, Code = this.localCodeId };
                        layouts.AddInstrumentPanel(instrument, new List<string>(CurrentSettings.AdditionalIDs), CurrentSettings.timeinterval, CurrentSettings.mode);
                        return;
                    }
                    return;
                }
                else
                {
                    //New popup
                    var orig = Globals.GetStrikeInstrumentUserSelectionById(localUserSelectionId);
                    if (orig == null)
                    {
                        orig = this.Instrument;
                    }
                    var selection = new StrikeInstrumentUsers();
                    selection.active = true;
                    selection.ping = true;
                    selection.popup = true;
                    selection.Title = localCodeId;
                    selection.CodeID = localCodeId;
                    selection.pingsound = sound;
                    selection.InstID = orig.InstID;
                    // ID 0 marks the copy as new. The ID returned by AddInstrument replaces it
                    // below.
                    selection.ID = 0;
                    selection.height = 100;
                    selection.width = 80;
                    selection.hypermode = false;
                    selection.LayoutId = localLayoutId;
                    var defPoint = new Point(10, 10);
                    selection.Y = defPoint.Y;
                    selection.X = defPoint.X;
                    // The copy takes its level from the combo box, not the slider.
                    selection.triggerlevel = Convert.ToInt32(this.cbLevels.SelectedValue);
                    selection.mode = this.CurrentSettings.mode;
                    selection.timeinterval = this.CurrentSettings.timeinterval;
                    selection.AdditionalIDs = new List<string>(this.CurrentSettings.AdditionalIDs);
                    if (orig != null && this.CurrentSettings != null)
                    {
                        selection.mute = this.CurrentSettings.mute;
                        selection.inverse = this.CurrentSettings.inverse;
                    }
                    else
                    {
                        selection.mute = false;
                        selection.inverse = false;
                    }

                    var api = new ApiOperations();
                    var id = await api.AddInstrument(selection);

                    selection.ID = id;
                    if (Globals.MainPage != null)
                    {
                        if (selection.LayoutId == 0)
                        {
                            // The copy is registered locally and its series added only for
                            // selections outside a layout, and only when MainPage exists.
                            Globals.AddOrUpdateNewStrikeInstrumentUserSelection(localCodeId, selection, 0);
                            var instr = Globals.GetStrikeInstrument(localCodeId);
                            Globals.MainPage.AddSeries(instr, selection.ID, 0);
                            Globals.MainPage.ReloadCurrentTab();
                        }
                    }

                    // localUserSelectionId is unchanged, so after reloading, this control still
                    // shows the original selection.
                    this.strikeScore = CurrentSettings.ScoreInfo;
                    UserControl_Loaded(null, null);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Creates a first selection with fixed defaults (geiger sound, level 6, 100 by 80 at
        /// 10,10, merge mode, interval 4), taking the instrument ID and code from Instrument, which
        /// UserControl_Loaded captured from the DataContext.
        /// </summary>
        private async void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create a new StrikeInstrumentUsers selection based on the CurrentSettings
                var selection = new StrikeInstrumentUsers
                {
                    active = true,
                    ping = true,
                    popup = true,
                    pingsound = "geiger",
                    InstID = this.Instrument.InstID,
                    Title = this.Instrument.CodeID,
                    CodeID = this.Instrument.CodeID,
                    ID = 0,
                    triggerlevel = 6,
                    height = 100,
                    width = 80,
                    hypermode = false,
                    LayoutId = localLayoutId,
                    mode = "merge",
                    timeinterval = 4
                };

                var defPoint = new Point(10, 10);
                selection.Y = defPoint.Y;
                selection.X = defPoint.X;

                // Mute and inverse carry over from an existing selection. A brand-new one starts
                // with both off.
                if (Instrument != null && this.CurrentSettings != null)
                {
                    selection.mute = this.CurrentSettings.mute;
                    selection.inverse = this.CurrentSettings.inverse;
                }
                else
                {
                    selection.mute = false;
                    selection.inverse = false;
                }

                // Call the API to add the new instrument
                var api = new ApiOperations();
                var id = await api.AddInstrument(selection);

                selection.ID = id;
                // Taking the returned ID before UserControl_Loaded runs makes Loaded find the new
                // selection and show the score panels, since the ID is now positive.
                this.localUserSelectionId = id;

                Globals.AddOrUpdateNewStrikeInstrumentUserSelection(localCodeId, selection, 0);

                var instr = Globals.GetStrikeInstrument(this.localCodeId);

                // Update the UI after successful addition
                if (Globals.MainPage != null)
                {
                    if (selection.LayoutId == 0)
                    {
                        Globals.MainPage.AddSeries(instr, selection.ID, 0);
                    }
                }

                // CurrentSettings is still the previous selection here, or null.
                // UserControl_Loaded replaces it from Globals.
                this.strikeScore = CurrentSettings?.ScoreInfo;

                UserControl_Loaded(null, null);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// For an active selection outside settings mode, hovering swaps the score panels for the
        /// deactivate overlay and refreshes the stored settings shown there.
        /// </summary>
        private void AppArea_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!SettingsOn)
            {
                if (CurrentSettings != null && CurrentSettings.active)
                {
                    deActivate_popup.Visibility = Visibility.Visible;
                    LoadSettings();

                    mainP1.Visibility = Visibility.Hidden;
                    mainP2.Visibility = Visibility.Hidden;
                    mainP3.Visibility = Visibility.Hidden;
                    mainP4.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Always hides the overlay. The score panels come back only for an active selection.
        /// </summary>
        private void AppArea_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            deActivate_popup.Visibility = Visibility.Hidden;
            if (CurrentSettings != null && CurrentSettings.active)
            {
                mainP1.Visibility = Visibility.Visible;
                mainP2.Visibility = Visibility.Visible;
                mainP3.Visibility = Visibility.Visible;
                mainP4.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The order matters: active must be false before DeActivateExt will tear down, and the
        /// selection ID must stay set until the docked panel "Panel_" plus that ID has been found.
        /// Only then is the ID reset to 0.
        /// </summary>
        private async void btnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            this.CurrentSettings.active = false;
            await DeActivateExt(null, null);
            Globals.RemoveUserSelectionById(this.localCodeId, this.localUserSelectionId);
            if (this.localLayoutId > 0)
            {
                // A selection inside a layout is also removed from the layout's stored selections.
                Globals.RemoveLayoutSelectionById(this.localUserSelectionId);
            }
            if (this.localLayoutId == 0)
            {
                Globals.MainPage.ReloadCurrentTab();
            }
            else
            {
                //Layout dockable exists
                var window = GetApplicationWindow("L" + this.localLayoutId.ToString());
                if (window is Layouts)
                {
                    var layouts = (Layouts)window;
                    // Only DevExpress LayoutPanel items are searched. FirstOrDefault gives null
                    // when no panel has the expected name.
                    var items = layouts.layoutManager.GetItems().OfType<DevExpress.Xpf.Docking.LayoutPanel>().ToList();
                    var dockedpanel = items.Where(u => u.Name == "Panel_" + localUserSelectionId.ToString()).FirstOrDefault();
                    layouts.layoutManager.DockController.RemovePanel(dockedpanel);
                }
            }
            localUserSelectionId = 0;

            return;
        }

        /// <summary>
        /// Unlike GetPopupWindow, this matches any window type by Uid. Layouts windows use "L" plus
        /// the layout ID.
        /// </summary>
        public static Window GetApplicationWindow(string code)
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

        /// <summary>
        /// Uses the same user-interaction guard as cbLevels. The sound field is set before saving
        /// because UpdateInstrument reads it from there.
        /// </summary>
        private async void cbSounds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = e.OriginalSource as ComboBox;
            if (comboBox.IsMouseCaptureWithin || comboBox.IsKeyboardFocused)
            {
                sound = Convert.ToString(comboBox.SelectedValue);
                await UpdateInstrument();
            }
            return;
        }

        /// <summary>
        /// true makes the slider the level source and tgHyperMode the hyper-mode source. The guard
        /// keeps slider changes made in code from saving again.
        /// </summary>
        private async void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = e.OriginalSource as Slider;
            if (slider.IsMouseCaptureWithin || slider.IsKeyboardFocused)
            {
                await UpdateInstrument(true);
            }
            return;
        }

        /// <summary>
        /// tgHyperMode belongs with the slider path. If the toggle changes hyper mode,
        /// UpdateInstrument also re-invokes the instrument.
        /// </summary>
        private async void tgHyperMode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateInstrument(true);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// Hypermode belongs with the combo-box path, so tgHyperMode is synced from it.
        /// </summary>
        private async void Hypermode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateInstrument();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// UpdateInstrument rebuilds AdditionalIDs from the text first. Each extra code is then
        /// invoked with the current hyper mode.
        /// </summary>
        private async void AdditionalIds_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateInstrument();
                foreach (var code in CurrentSettings.AdditionalIDs)
                {
                    await Globals.MainPage.InvokeInstrument(code, CurrentSettings.hypermode);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return;
        }

        /// <summary>
        /// The dialog is prefilled from the bound score's title and the current sound, IDs,
        /// interval, mode, code and hyper mode. Cancelling changes nothing.
        /// </summary>
        private async void EditTitle_Click(object sender, RoutedEventArgs e)
        {
            var score = this.DataContext as StrikeScore;

            var dialog = new CustomInputBox(score?.Title, sound, AdditionalIds.Text, timeInterval, mode, localCodeId, Hypermode.IsChecked.Value);
            var dialogResult = dialog.ShowDialog();
            if (dialogResult == true)
            {
                sound = dialog.ResultSound;
                timeInterval = dialog.ResultTimeInterval;
                mode = dialog.ResultMode;
                AdditionalIds.Text = dialog.ResultAdditionalIDs;
                // This first save runs before the header text changes, so it still stores the old
                // title. The save at the end of this block stores the new one.
                await UpdateInstrument();
                var resultTitle = dialog.ResultTitle;
                this.strikeScore?.Title = resultTitle;
                this.txtHeaderLabel.Text = resultTitle;

                // An open popup is closed and reopened through AddSeries_Popup, with the stored
                // selection's title updated first so the new window shows it.
                var window = GetPopupWindow(localUserSelectionId.ToString());
                if (window is Popup)
                {
                    window.Close();
                    var instrument = Globals.GetStrikeInstrumentByUserSelectionId(localUserSelectionId);
                    var instSelection = instrument.UserSelections.FirstOrDefault(u => u.ID == localUserSelectionId);
                    if (instSelection != null)
                    {
                        instSelection.Title = this.txtHeaderLabel.Text;
                        Globals.MainPage.AddSeries_Popup(instrument, localUserSelectionId, 0);
                    }
                }

                await UpdateInstrument();
            }

            return;
        }


        /// <summary>
        /// Also called from UserControl_Loaded with null arguments, and then it uses the actual
        /// size. Buttons scale with width and have floors: at width 100, 16% is 16, which is raised
        /// to 19. At width 200 it is 32.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var width = e != null ? e.NewSize.Width : this.ActualWidth;
            var height = e != null ? e.NewSize.Height : this.ActualHeight;

            this.popupDuplicate.Width = width * 0.16;
            if (popupDuplicate.Width < 19)
            {
                this.popupDuplicate.Width = 19;
            }

            this.ckMute.Width = width * 0.16;
            if (ckMute.Width < 19)
            {
                this.ckMute.Width = 19;
            }

            this.ckInverse.Width = width * 0.16;
            if (ckInverse.Width < 19)
            {
                this.ckInverse.Width = 19;
            }
            this.btnEdit.Width = width * 0.14;
            if (btnEdit.Width < 16)
            {
                this.btnEdit.Width = 16;
            }
            this.Popup.Width = width * 0.16;
            if (Popup.Width < 19)
            {
                this.Popup.Width = 19;
            }
            // Setting columns and the overlay take 90% of the height in a popup and 70% elsewhere,
            // so 200 gives 180 or 140.
            if (this.IsPopupMode)
            {
                this.SliderValue.FontSize = 12;
                this.deActivate_popup.Height = height * 0.9;
                this.SettingColOne.Height = height * 0.9;
                this.SettingColTwo.Height = height * 0.9;
            }
            else
            {
                this.deActivate_popup.Height = height * 0.7;
                this.SettingColOne.Height = height * 0.7;
                this.SettingColTwo.Height = height * 0.7;
            }
            this.btnDeactivate2.Width = width * 0.18;
            if (btnDeactivate2.Width < 19)
            {
                this.btnDeactivate2.Width = 19;
            }

            // The score and the converter get ActualHeight, the same measure UserControl_Loaded
            // uses, and only after a score has been bound.
            if (this.strikeScore != null)
            {
                this.strikeScore.WindowHeight = this.ActualHeight;
                var heightConverter = (HeightConverter)Resources["HeightConverter"];
                heightConverter.WindowHeight = this.ActualHeight;
            }
        }

    }


}
