/*
 * Runs the main page of the client: it loads the user's profiles, instruments and categories from
 * the API, opens meter and layout windows, and keeps a SignalR hub connection that streams bar
 * updates. The constructor sets up the hub first, so AddSeries can register codes while active
 * selections load, then loads profiles, which picks the current profile and starts SetupData. A
 * five-second checker rebuilds the hub once the state handlers have cleared it, re-tracks the
 * active codes, and times pings through RefreshDate, which the pong reply resets. Each price
 * update is stored in the Globals strike maps and scored per active selection, optionally averaged
 * over additional codes, then shown as a chart point and a cached up or down sound. Profile
 * actions re-fetch the profile list into MyProfiles, and switching profile tears down the hub and
 * meters before navigating to a fresh page.
 */
using TellaLor.Common;
using TellaLor.Models;
using TellaLor.Operations;
using TellaLor.Properties;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TellaLor.Pages
{
    public partial class DetailsPage : Page
    {
        private static readonly Logger csvLogger = LogManager.GetLogger("CsvLogger");

        /// <summary>
        /// Plays the cached ping sounds. It stays null if construction fails; each PlaySound call
        /// in HubConnection_Received then throws and is logged as a sound error.
        /// </summary>
        private NAudio.Extras.AudioPlaybackEngine audioEngine;
        /// <summary>
        /// Ticks every 5 seconds. Each tick rebuilds a cleared or disconnected hub and otherwise
        /// sends a timed ping. It must exist before SetUpHub runs, because SetUpHub starts it on
        /// both success and failure.
        /// </summary>
        DispatcherTimer ConnectionChecker;
        /// <summary>
        /// Steps through TestScore once per second; timer_Tick stops it after the last entry.
        /// </summary>
        DispatcherTimer timer;
        /// <summary>
        /// Signed counts read in order by timer_Tick: a positive entry plays the green sound that
        /// many times, a negative one plays the red sound its absolute value times, and zero plays
        /// nothing.
        /// </summary>
        int[] TestScore = { -1, -2, -6, -10, -1, -2, -4, -10, -9, -3, -6, -7, -4, -5, -2, 1, 2, 10, 3, 1, 2, 4, 6, 2, 7, 8, 9, 2, 3, 4, 8, 7, 6, 5, 4 };
        int index = 0;
        /// <summary>
        /// Both players take relative file names, which resolve against the process's current
        /// directory rather than MainPath.
        /// </summary>
        System.Media.SoundPlayer playerred = new System.Media.SoundPlayer(@"SoundsDownupdate.wav");
        System.Media.SoundPlayer playergreen = new System.Media.SoundPlayer(@"SoundsUpupdate.wav");

        private HubConnection hubConnection;
        private IHubProxy hubProxy;
        public int seconds;
        private Stream sDown;
        private Stream sUp;

        /// <summary>
        /// Base folder for the sound files that CacheSounds loads.
        /// </summary>
        private string MainPath = Globals.GetAppPath();
        /// <summary>
        /// Bound as the page's DataContext; ShowConnected and the pong handler write the connection
        /// state and ping text to it.
        /// </summary>
        private DetailsPageViewModel VM = new DetailsPageViewModel();
        /// <summary>
        /// UTC send time of the ping now awaiting a reply, or DateTime.MinValue when none is
        /// pending. ConnectionChecker_Tick sets it and checks its age; the pong reply and a new
        /// Connected state reset it.
        /// </summary>
        private DateTime RefreshDate = DateTime.MinValue;

        /// <summary>
        /// Each call handles one TestScore entry and advances index. Once index reaches the array
        /// length the timer stops, so the sequence plays once. Example: entry 17 is 10, so that
        /// tick starts ten green plays through Parallel.For; entry 0 is -1, which is negated to one
        /// red play.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {

            if (index < TestScore.Length)
            {
                int ct = TestScore[index];

                if (ct > 0)
                {
                    Parallel.For(0, ct, i =>
                    {
                        playergreen.Play();

                    });
                }
                if (ct < 0)
                {
                    Parallel.For(0, ct * -1, i =>
                    {
                        playerred.Play();

                    });
                }

                index++;
            }
            else
                timer.Stop();
        }
        /// <summary>
        /// The order matters. ConnectionChecker is built before SetUpHub, which starts it. The hub
        /// comes before LoadProfiles because AddSeries returns false while hubProxy is null.
        /// InitializeComponent precedes LoadProfiles because that load fills tabCategory. SetupData
        /// is started without being awaited, so the constructor can return while instruments and
        /// layouts are still loading.
        /// </summary>
        public DetailsPage()
        {
            this.DataContext = VM;

            ConnectionChecker = new DispatcherTimer();
            ConnectionChecker.Interval = TimeSpan.FromMilliseconds(5000);
            ConnectionChecker.Tick += ConnectionChecker_Tick;

            SetUpHub();

            InitializeComponent();


            LoadProfiles();

            CacheSounds();


            try
            {
                audioEngine = new NAudio.Extras.AudioPlaybackEngine();
            }
            catch (Exception ex)
            {

            }
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += timer_Tick;

            // Publishes this page globally; a page built later by MenuItem_Click replaces this
            // reference.
            Globals.MainPage = this;

        }
        /// <summary>
        /// Loads four sound families, each with eight up and eight down clips, into Ups and Downs,
        /// keyed by family and a zero-based index. For example, loop i 2 stores
        /// Resources/Sounds/snap/U3.mp3 under "snap_2". Any failure, such as a missing file, ends
        /// the loop and keeps only the entries added before it. Dictionary.Add would also throw if
        /// this ran twice on the same page.
        /// </summary>
        private void CacheSounds()
        {
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    Ups.Add("geiger_" + i, new NAudio.Extras.CachedSound(Path.Combine(MainPath, $@"Resources/Sounds/geiger/U{i + 1}.mp3")));
                    Downs.Add("geiger_" + i, new NAudio.Extras.CachedSound(Path.Combine(MainPath, $@"Resources/Sounds/geiger/D{i + 1}.mp3")));

                    Ups.Add("snap_" + i, new NAudio.Extras.CachedSound(Path.Combine(MainPath, $@"Resources/Sounds/snap/U{i + 1}.mp3")));
                    Downs.Add("snap_" + i, new NAudio.Extras.CachedSound(Path.Combine(MainPath, $@"Resources/Sounds/snap/D{i + 1}.mp3")));

                    Ups.Add("chirp_" + i, new NAudio.Extras.CachedSound(Path.Combine(MainPath, $@"Resources/Sounds/chirp/U{i + 1}.mp3")));
                    Downs.Add("chirp_" + i, new NAudio.Extras.CachedSound(Path.Combine(MainPath, $@"Resources/Sounds/chirp/D{i + 1}.mp3")));

                    Ups.Add("string_" + i, new NAudio.Extras.CachedSound(Path.Combine(MainPath, $@"Resources/Sounds/string/U{i + 1}.mp3")));
                    Downs.Add("string_" + i, new NAudio.Extras.CachedSound(Path.Combine(MainPath, $@"Resources/Sounds/string/D{i + 1}.mp3")));
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Profiles as last returned by the API. GetProfiles and EditWorkspace_Closed replace the
        /// list, and RefreshProfiles copies it into MyProfiles.
        /// </summary>
        public List<StrikeProfiles> Profiles { get; set; } = new List<StrikeProfiles>();

        /// <summary>
        /// Keys are a sound family, "_" and an index from 0 to 7. HubConnection_Received looks up
        /// the selection's pingsound with GetSoundIndex's result, so a family not loaded here
        /// throws KeyNotFoundException, which is logged.
        /// </summary>
        private Dictionary<string, NAudio.Extras.CachedSound> Ups = new Dictionary<string, NAudio.Extras.CachedSound>();
        private Dictionary<string, NAudio.Extras.CachedSound> Downs = new Dictionary<string, NAudio.Extras.CachedSound>();
        /// <summary>
        /// Backing store for MyProfiles; RefreshProfiles refills this same instance rather than
        /// replacing it.
        /// </summary>
        private TrulyObservableCollection<StrikeProfiles> _myProfiles = new TrulyObservableCollection<StrikeProfiles>();

        /// <summary>
        /// Method used to load initial data for the window from the server
        /// </summary>
        private async Task<bool> SetupData()
        {
            // Any failure is logged with the active set, and the method still returns true, so the
            // result does not tell success from failure.
            try
            {
                Globals.ResetActiveInstrumentforLazyload();

                var ops = new ApiOperations();
                var instruments = await ops.GetInstruments(0);

                // For an instrument with more than one layout-free selection, the placeholder
                // selection with ID 0 is dropped, so only real saved selections remain. An
                // instrument whose only other selections are in layouts keeps its ID 0 entry,
                // which gives it its tile in the category tab.
                instruments.Where(instr => instr.UserSelections.Count(u => u.LayoutId == 0) > 1).ToList()
                            .ForEach(instr => instr.UserSelections.Remove(
                                                                        instr.UserSelections.FirstOrDefault(
                                                                            u => (u.ID == 0))));
                // Set All the instruments
                Globals.AllInstruments = instruments;

                // LoadActiveWindow runs before LoadCategory, so the meters and hub tracking for
                // active selections are set up before the tabs get their data source.
                await LoadActiveWindow();
                LoadCategory();

                // Existing Layouts windows are closed before one window per returned layout is
                // opened, so running this again leaves no duplicates.
                var layouts = await ops.GetInstrumentsLayout();
                foreach (Window win in System.Windows.Application.Current.Windows)
                {
                    if (win is Layouts)
                        win.Close();
                }
                Globals.AllLayouts = layouts;
                foreach (StrikeInstrumentLayout layout in layouts)
                {
                    new Layouts(layout.Id) { Topmost = true, ShowInTaskbar = false }.Show();
                }

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
            return true;
        }
        /// <summary>
        /// For each selection of each active instrument, AddSeries tracks the instrument code and
        /// opens its meter; then each non-blank additional ID is tracked with the same hypermode.
        /// hubProxy is checked on every pass because the hub's state handlers can clear it between
        /// awaits; additional IDs are then skipped instead of throwing.
        /// </summary>
        private async Task LoadActiveWindow()
        {
            foreach (var selection in Globals.ActiveInstruments)
            {
                foreach (var singleSelect in selection.UserSelections)
                {
                    AddSeries(selection, singleSelect.ID, singleSelect.LayoutId);
                    if (singleSelect.AdditionalIDs != null)
                    {
                        foreach (var additionalIDs in singleSelect.AdditionalIDs)
                        {
                            if (hubProxy != null && !string.IsNullOrWhiteSpace(additionalIDs))
                            {
                                // The request text is built by concatenation, and bool.ToString
                                // yields "True" or "False", so code A in hyper mode sends
                                // {Code:'A',HyperMode:'True'}.
                                await hubProxy.Invoke("TrackInstrumentv2", "{Code:'" + additionalIDs + "',HyperMode:'" + singleSelect.hypermode.ToString()
                                        + "'}");
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Requires a connected hub. hubProxy is null after a disconnect, logout or close, and this
        /// method does not check it.
        /// </summary>
        public async Task InvokeInstrument(string code, bool hypermode)
        {
            await hubProxy.Invoke("TrackInstrumentv2", "{Code:'" + code + "',HyperMode:'" + hypermode.ToString() + "'}");
        }

        /// <summary>
        /// Stops this page's checker and hub, closes every meter window and resets the active set.
        /// The caller then navigates to a new DetailsPage, which rebuilds the hub and the meters for
        /// the new profile.
        /// </summary>
        private async void SwitchProfiles()
        {
            try
            {
                // The checker stops first, so no tick can rebuild the hub while it is being
                // stopped.
                ConnectionChecker.Stop();
                hubConnection?.Stop();

                // Only Popup meter windows close here; Layouts windows stay open.
                foreach (Window win in System.Windows.Application.Current.Windows)
                {
                    if (win is Popup)
                        win.Close();
                }

                Globals.ResetActiveInstrumentforLazyload();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error switching profiles " + Globals.CurrentProfileID);
            }
        }
        /// <summary>
        /// Re-runs the category load for the selected tab. With no selection, cat is null and
        /// LoadCatData does nothing.
        /// </summary>
        public void ReloadCurrentTab()
        {
            StrikeInstrumentCategory cat = tabCategory.SelectedItem as StrikeInstrumentCategory;
            LoadCatData(cat, true);
        }
        public void DeactivateInstrument(int userSelectionID)
        {
            var grd = FindElementByName<ItemsControl>(tabCategory, "listInstruments");
            var source = grd.ItemsSource as IEnumerable<StrikeInstrumentUsers>;
            foreach (StrikeInstrumentUsers user in source)
            {
                int itemId = user.ID;
            }

        }
        /// <summary>
        /// Raised by the strike control; redraws the current tab's list.
        /// </summary>
        private void StrikeControl_ReloadCategoriesEvent(object sender, EventArgs e)
        {
            ReloadCurrentTab();
        }

        /// <summary>
        /// Add Series to the chart view and also track that instrument on the SignalR Hub
        /// </summary>
        /// <param name="instrument">StrikeInstrument to be added</param>
        public bool AddSeries(StrikeInstruments instrument, int strikeInstrumentUserID, int layoutId = 0)
        {
            try
            {

                // Without a hub, false is returned before any ScoreInfo or meter window is
                // created.
                if (hubProxy == null)
                    return false;
                // Get UserSelection
                if (instrument.UserSelections.FirstOrDefault(u => (u.ID == strikeInstrumentUserID)) == null ||
                        !instrument.UserSelections.FirstOrDefault(u => (u.ID == strikeInstrumentUserID)).active)
                    return false;

                // A missing or inactive selection has already returned false above, so
                // userSelection is non-null here.
                var userSelection = instrument.UserSelections.FirstOrDefault(u => (u.ID == strikeInstrumentUserID));

                // Set Score Info
                userSelection.ScoreInfo ??= new StrikeScore(instrument.Code, instrument.ID, strikeInstrumentUserID);

                // The track request is sent without awaiting, so a failure reported through its
                // returned task does not reach the catch below.
                hubProxy.Invoke("TrackInstrumentv2", "{Code:'" + instrument.Code + "',HyperMode:'" + userSelection.hypermode.ToString() + "'}");

                
                // AddSeries_Popup repeats the selection check and opens a meter only when the
                // selection asks for one.
                AddSeries_Popup(instrument, strikeInstrumentUserID, layoutId);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, Newtonsoft.Json.JsonConvert.SerializeObject(instrument));
            }

            // true is also returned after a logged exception.
            return true;
        }

        /// <summary>
        /// Opens a meter window for an active selection whose popup flag is set, unless the
        /// TurnOffMeters setting is on. Tracking on the hub is left to the caller.
        /// </summary>
        public void AddSeries_Popup(StrikeInstruments instrument, int strikeInstrumentUserID, int layoutId = 0)
        {
            try
            {
                // Get UserSelection
                if (instrument.UserSelections.FirstOrDefault(u => (u.ID == strikeInstrumentUserID)) == null ||
                        !instrument.UserSelections.FirstOrDefault(u => (u.ID == strikeInstrumentUserID)).active)
                    return;

                if (instrument.UserSelections.FirstOrDefault(u => (u.ID == strikeInstrumentUserID)).popup
                    && !Properties.Settings.Default.TurnOffMeters)
                {
                    // A window whose Uid equals the selection ID is closed first, so reopening a
                    // meter replaces that window instead of adding a second one.
                    Window win = GetApplicationWindow(strikeInstrumentUserID.ToString());
                    if (win != null)
                    {
                        win.Close();
                    }

                    Popup popup = new Popup(instrument.Code, instrument.ID, strikeInstrumentUserID, layoutId);
                    // Saved geometry is applied only when the stored height is positive; otherwise
                    // the window keeps the size and position it sets for itself.
                    if (instrument.UserSelections.FirstOrDefault(u => u.ID == strikeInstrumentUserID).height > 0)
                    {
                        popup.Height = instrument.UserSelections.FirstOrDefault(u => u.ID == strikeInstrumentUserID).height;
                        popup.Width = instrument.UserSelections.FirstOrDefault(u => u.ID == strikeInstrumentUserID).width;
                        popup.Top = instrument.UserSelections.FirstOrDefault(u => u.ID == strikeInstrumentUserID).Y;
                        popup.Left = instrument.UserSelections.FirstOrDefault(u => u.ID == strikeInstrumentUserID).X;
                    }

                    // handle if off screen
                    if (!IsOnScreen(popup.Top, popup.Left, popup.Width, popup.Height))
                    {
                        // A window that would run past the bottom or right edge is moved to 10,10
                        // and keeps its size.
                        popup.Top = 10;
                        popup.Left = 10;
                    }

                    popup.Topmost = false;
                    popup.Topmost = true;
                    popup.ShowInTaskbar = false;
                    popup.Show();
                    // Kept in Globals as the last meter opened.
                    Globals.MostRecentPopup = popup;
                }
            }
            catch(Exception ex)
            {
                Globals.LogError(ex, Newtonsoft.Json.JsonConvert.SerializeObject(instrument));
            }

        }
        /// <summary>
        /// Checks only the bottom and right edges against the virtual screen's height and width, so
        /// negative top or left values still pass. Example: top 900 and height 300 on a virtual
        /// screen 1080 pixels high gives 1200 &gt; 1080, so the result is false.
        /// </summary>
        public bool IsOnScreen(double top, double left, double width, double height)
        {
            if (top + height > SystemParameters.VirtualScreenHeight || left + width > SystemParameters.VirtualScreenWidth)
                return false;

            return true;
        }
        /// <summary>
        /// Returns the first application window whose Uid equals code, or null. Every open window
        /// is searched, meters and layouts alike.
        /// </summary>
        public static System.Windows.Window GetApplicationWindow(string code)
        {
            foreach (System.Windows.Window wnd in System.Windows.Application.Current.Windows)
            {
                if (wnd.Uid == code)
                    return wnd;
            }

            return null;
        }

        public TrulyObservableCollection<StrikeProfiles> MyProfiles
        {
            get
            {
                return _myProfiles;
            }
            set
            {
                _myProfiles = value;
            }
        }

        /// <summary>
        /// Load all profiles getting from API then loading to the DataGrid
        /// </summary>
        private void LoadProfiles()
        {
            try
            {

                // Getting existing Profile
                Task.Run(async () => await GetProfiles()).Wait();
                // GetProfiles has finished by now: it ran on a pool thread while this thread
                // waited, so its awaits never needed the blocked thread. The profile is chosen in
                // order: the one matching CurrentProfileID when that ID is positive, then the one
                // marked default, then the first. Example: CurrentProfileID 0 with profiles 3 and
                // 5, where 5 is the default, selects 5 and stores 5. With no profiles,
                // CurrentProfileID is left as it was.
                StrikeProfiles currentProfile = null;

                if (Globals.CurrentProfileID > 0)
                {
                    currentProfile = Profiles.Where(p => p.StrikeProfileID == Globals.CurrentProfileID).FirstOrDefault();
                }

                if (currentProfile == null)
                {
                    currentProfile = Profiles.Where(p => p.IsDefault == true).FirstOrDefault();
                    if (currentProfile == null)
                    {
                        currentProfile = Profiles.FirstOrDefault();
                    }

                    if (currentProfile != null)
                    {
                        Globals.CurrentProfileID = currentProfile.StrikeProfileID; // set profile of current user                       
                    }
                }

                // MyProfiles is filled before SetupData starts. SetupData is not awaited, so its
                // loading continues after this method returns and its errors are logged inside it.
                RefreshProfiles();

                SetupData();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error loading tabs");
            }
        }

        /// <summary>
        /// Returns false when the default-workspace step reports false or any call throws; Profiles
        /// is then left unchanged. The profile list is fetched only after that step succeeds.
        /// </summary>
        private async Task<bool> GetProfiles()
        {
            try
            {
                var ops = new ApiOperations();
                // initial call to load so that only the user with no profile will be created as default
                // and migrate anything on main active list 
                if (await ops.CreateDefaultWorkspaceAndMigrate() == false)
                {
                    return false;
                }
                Profiles = await ops.GetStrikeProfiles();

                return true;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error getting profiles");
            }
            return false;
        }

        private void RefreshProfiles()
        {
            try
            {
                // The same collection is cleared and refilled, so anything bound to MyProfiles
                // keeps the same instance.
                MyProfiles.Clear();
                foreach (StrikeProfiles prof in Profiles)
                    MyProfiles.Add(prof);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error loading tabs");
            }
        }

        /// <summary>
        /// Method that is responsible for loading all the categories defined in DB and loading it to the Tabs
        /// </summary>
        private void LoadCategory()
        {
            try
            {
                // Loading all the instruments Category
                var ops = new ApiOperations();
                // .Result blocks the calling thread until the categories arrive. The fetch runs on
                // a pool thread, so its continuations do not wait on this thread.
                var categories = Task.Run(async () => await ops.GetCategory()).Result;

                // Create Category for Active Instruments
                categories.Add(new StrikeInstrumentCategory() { ID = -1, Name = "Active" });

                // The category appended just above has ID -1, which LoadCatData reads as the
                // Active set; it comes last among the tabs.
                tabCategory.ItemsSource = categories; // Display Category name                

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error loading tabs");
            }

        }

        /// <summary>
        /// Prepare SiganlR Stuff
        /// </summary>       
        private void SetUpHub()
        {
            try
            {
                // A null ServerURL setting falls back to the built-in address.
                string ServerURL = TellaLor.Properties.Settings.Default.ServerURL;
                ServerURL ??= @"https://live.pricefeed.example";
                hubConnection = new HubConnection(ServerURL, "token=xyz");
                hubProxy = hubConnection.CreateHubProxy("TellaLorHub");
                // Headers are added before Start so they go with the connection request. The
                // second header carries the signed-in user's token, or null when no user is set.
                hubConnection.Headers.Add("FJToken", "YOUR_HUB_TOKEN");
                hubConnection.Headers.Add("FJTokenv2", Globals.LoggedInUser?.token);
                // Both handlers clear hubConnection and hubProxy when the connection ends;
                // ConnectionChecker_Tick takes that as the signal to rebuild it.
                hubConnection.Closed += HubConnection_Closed;
                hubConnection.StateChanged += HubConnection_StateChanged;
                // Blocks until the connection starts. The Received handler is attached only after
                // Start, so messages that arrive during the start are not handled. On failure the
                // catch starts the checker, so a later tick tries again.
                hubConnection.Start().Wait();
                hubConnection.Received += HubConnection_Received;
                ConnectionChecker.Start();
                this.ShowConnected(true);
            }
            catch (Exception ex)
            {
                this.ShowConnected(false);
                ConnectionChecker.Start();
                Globals.LogError(ex, "Error connecting to hub");
            }
        }

        /// <summary>
        /// Switches the two status indicators. Only the disconnected case rewrites PingStatus; once
        /// connected, the next pong reply replaces that text.
        /// </summary>
        private void ShowConnected(bool connected)
        {
            if (connected)
            {
                VM.StatusConnectedVisibility = Visibility.Visible;
                VM.StatusDisconnectedVisibility = Visibility.Hidden;
            }
            else
            {
                VM.PingStatus = "Not Connected";
                VM.StatusConnectedVisibility = Visibility.Hidden;
                VM.StatusDisconnectedVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Disconnected clears the fields, so the next checker tick rebuilds the hub. Connected
        /// resets RefreshDate, so no ping stamped earlier counts against the new connection. It
        /// also logs the assembly version through the error log with a blank exception.
        /// </summary>
        private void HubConnection_StateChanged(StateChange obj)
        {
            if (obj.NewState == ConnectionState.Disconnected)
            {
                hubConnection = null;
                hubProxy = null;
                this.ShowConnected(false);
            }
            else if (obj.NewState == ConnectionState.Connected)
            {
                RefreshDate = DateTime.MinValue;
                Globals.LogError(new Exception(), "Connected: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
        }

        /// <summary>
        /// Also called directly by btnLogout_Click to clear the fields and show the disconnected
        /// state.
        /// </summary>
        private void HubConnection_Closed()
        {
            hubConnection = null;
            hubProxy = null;
            this.ShowConnected(false);
        }

        /// <summary>
        /// Runs every 5 seconds in two steps. First, a null or disconnected hub is rebuilt with
        /// SetUpHub, which blocks until Start ends, and every active code is tracked again. If the
        /// hub is then connected, the second step runs in the same tick: it sends a ping and drops
        /// the connection when a pending ping is more than 10 seconds old.
        /// </summary>
        private async void ConnectionChecker_Tick(object sender, EventArgs e)
        {
            if (hubConnection == null || (hubConnection != null && hubConnection.State == ConnectionState.Disconnected))
            {
                this.ShowConnected(false);
                SetUpHub();
                await RetrackAfterDisconnect();
            }

            if (hubConnection != null && hubConnection.State == ConnectionState.Connected)
            {
                try
                {
                    // When RefreshDate is MinValue the gap is huge, so the inner check is what
                    // tells "no ping pending" from "ping expired". Example: a ping stamped at 0 s
                    // is still pending at 5 s and 10 s; pings keep going out, but the stamp is
                    // kept. At about 15 s the gap passes 10, so the connection is disposed, and a
                    // later tick finds it disconnected or cleared and rebuilds it.
                    if ((DateTime.UtcNow - RefreshDate).TotalSeconds > 10)
                    {
                        if (RefreshDate != DateTime.MinValue)
                        {
                            this.ShowConnected(false);
                            hubConnection.Dispose();
                            return;
                        }
                    }

                    // Only the first ping after a reset is stamped, so the age measures the oldest
                    // unanswered ping.
                    if (RefreshDate == DateTime.MinValue)
                        RefreshDate = DateTime.UtcNow;
                    // The payload is the JSON form of the text MainWindow, quotes included, which
                    // is what the pong branch of HubConnection_Received compares against.
                    await hubProxy.Invoke("PingSent", JsonConvert.SerializeObject("MainWindow"));
                }
                catch (Exception ex)
                {
                    // Any ping failure disposes the connection. The finally runs even after the
                    // return, so the fields are always cleared and the disconnected state is
                    // shown.
                    try
                    {
                        if (hubConnection != null)
                            hubConnection.Dispose();
                        return;
                    }
                    catch (Exception innerEx)
                    {
                        hubConnection = null;
                        hubProxy = null;
                        return;
                    }
                    finally
                    {
                        this.ShowConnected(false);
                        hubConnection = null;
                        hubProxy = null;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless the rebuilt hub is connected. Each selection re-sends its
        /// instrument's code with its own hypermode, without awaiting, so an instrument with two
        /// selections is sent twice. Non-blank additional IDs are then sent and awaited in turn.
        /// </summary>
        private async Task RetrackAfterDisconnect()
        {
            if (hubProxy != null && hubConnection != null && hubConnection.State == ConnectionState.Connected)
            {
                foreach (var selection in Globals.ActiveInstruments)
                {
                    foreach (var singleSelect in selection.UserSelections)
                    {
                        hubProxy.Invoke("TrackInstrumentv2", "{Code:'" + selection.Code + "',HyperMode:'" + singleSelect.hypermode.ToString() + "'}");
                        if (singleSelect.AdditionalIDs != null)
                        {
                            foreach (var additionalIDs in singleSelect.AdditionalIDs)
                            {
                                if (hubProxy != null && !string.IsNullOrWhiteSpace(additionalIDs))
                                {
                                    await hubProxy.Invoke("TrackInstrumentv2", "{Code:'" + additionalIDs + "',HyperMode:'" + singleSelect.hypermode.ToString()
                                            + "'}");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the user before closing the other windows, then drops the hub and stops the
        /// checker, so no reconnect happens after logout.
        /// </summary>
        private void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var messageBoxResult = DevExpress.Xpf.Core.ThemedMessageBox.Show("Logout", "Are you sure you want to logout?", MessageBoxButton.YesNo);
                if (messageBoxResult == System.Windows.MessageBoxResult.Yes)
                {
                    // The stored password is cleared and saved, so the next start has no saved
                    // password to reuse.
                    Globals.LoggedInUser = null;
                    Settings.Default.password = string.Empty;
                    Settings.Default.Save();
                    // The window that holds this page stays open for the sign-in page.
                    foreach (Window win in System.Windows.Application.Current.Windows)
                    {
                        if (win != Window.GetWindow(this))
                            win.Close();
                    }
                    // HubConnection_Closed is called directly, so the fields are null and the
                    // status shows disconnected at once.
                    hubConnection?.Stop();
                    HubConnection_Closed();
                    ConnectionChecker.Stop();
                    this.NavigationService.Navigate(new LoginPage());

                }

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "An error occurred during logout.");
            }
        }
        /// <summary>
        /// Handle the score data from the server
        /// </summary>
        /// <param name="obj">JSON string data from the server</param>
        private void HubConnection_Received(string obj)
        {
            StrikeInfo info;
            try
            {
                // Each message is an envelope whose M names the hub method and whose A holds
                // string arguments. For price updates, each argument is itself a JSON-encoded bar
                // and is decoded a second time below.
                info = Newtonsoft.Json.JsonConvert.DeserializeObject<StrikeInfo>(obj);
                if (info != null && info.M == "sendPriceUpdates")
                {
                    // The whole batch runs inside one synchronous Dispatcher.Invoke because it
                    // touches UI elements and the selection objects the tab lists are bound to;
                    // the receive thread waits until the batch is done.
                    this.Dispatcher.Invoke(() =>
                    {
                        foreach (string res in info.A)
                        {
                            BarInfo barInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<BarInfo>(res);

                            // A bar that decodes to null ends the whole lambda, so later bars in
                            // the batch are skipped.
                            if (barInfo == null)
                                return;

                            string results = string.Format("G:{0}     R:{1} - GH:{2}     RH:{3}", barInfo.g, barInfo.r, barInfo.gh, barInfo.rh);

                            int score = 0;
                            int greenScore = 0;

                            // A bar is stored with the receive time only when it has a positive
                            // normal value, or, for the hyper map, a positive hyper value. An
                            // all-zero bar is not passed in, so whatever is stored for its code
                            // keeps its older time.
                            if (barInfo.r > 0 || barInfo.g > 0)
                            {
                                Globals.AddOrUpdateInstrumentStrike(barInfo.i, new BarInfoMeta()
                                {
                                    meta = barInfo,
                                    CreatedOn = DateTime.UtcNow
                                });
                            }

                            if (barInfo.rh > 0 || barInfo.gh > 0)
                            {
                                Globals.AddOrUpdateInstrumentStrikeHyper(barInfo.i, new BarInfoMeta()
                                {
                                    meta = barInfo,
                                    CreatedOn = DateTime.UtcNow
                                });
                            }


                            var userSelections = Globals.GetAllUserSelectionByCodeWithAdditionalIDs(barInfo.i);
                            // A failed look-up ends the rest of the batch as well; a code with
                            // no selections gives an empty list.
                            if (userSelections == null)
                                return;


                            // Only active selections that already have a ScoreInfo are scored;
                            // LoadCatData and AddSeries create it.
                            foreach (StrikeInstrumentUsers userInsSelection in userSelections)
                            {
                                if (userInsSelection.active)
                                {
                                    if (userInsSelection.ScoreInfo != null)
                                    {
                                        // Scoring starts from this bar alone: hyper selections
                                        // read rh and gh, others read r and g.
                                        score = userInsSelection.hypermode ? barInfo.rh : barInfo.r;
                                        greenScore = userInsSelection.hypermode ? barInfo.gh : barInfo.g;

                                        // With a non-empty first additional ID, the selection is
                                        // scored from the stored bars of its own code (CodeID, set
                                        // in LoadCatData) and all its additional IDs, taken from
                                        // the hyper or the normal map. Codes with nothing stored
                                        // add nothing to the count.
                                        if (userInsSelection.AdditionalIDs != null && userInsSelection.AdditionalIDs.Count > 0 && userInsSelection.AdditionalIDs[0] != "")
                                        {
                                            var selectedBarInfo = userInsSelection.hypermode ? Globals.AllInstrumentStrikesHyper.Where(kvp => userInsSelection.AdditionalIDs.Contains(kvp.Key) || userInsSelection.CodeID == kvp.Key).Distinct().Select(kvp => kvp.Value) :
                                            Globals.AllInstrumentStrikes.Where(kvp => userInsSelection.AdditionalIDs.Contains(kvp.Key) || userInsSelection.CodeID == kvp.Key).Distinct().Select(kvp => kvp.Value);

                                            // correlated-merge needs every gathered bar to be
                                            // fresh and either all red or all green, where fresh
                                            // means CreatedOn plus timeinterval seconds is not
                                            // before now; otherwise the selection is skipped for
                                            // this bar. Example: of three bars, two are fresh and
                                            // red and one is stale, so redCount is 2, not 3, and
                                            // the selection is skipped unless all three are fresh
                                            // and green.
                                            if (userInsSelection.mode == "correlated-merge")
                                            {
                                                int redCount = userInsSelection.hypermode
                                                        ? selectedBarInfo.Where(u => !(u.CreatedOn.AddSeconds(userInsSelection.timeinterval) < DateTime.UtcNow) && u.meta.rh > 0).Count()
                                                        : selectedBarInfo.Where(u => !(u.CreatedOn.AddSeconds(userInsSelection.timeinterval) < DateTime.UtcNow) && u.meta.r > 0).Count();
                                                int greenCount = userInsSelection.hypermode
                                                        ? selectedBarInfo.Where(u => !(u.CreatedOn.AddSeconds(userInsSelection.timeinterval) < DateTime.UtcNow) && u.meta.gh > 0).Count()
                                                        : selectedBarInfo.Where(u => !(u.CreatedOn.AddSeconds(userInsSelection.timeinterval) < DateTime.UtcNow) && u.meta.g > 0).Count();
                                                if (redCount != selectedBarInfo.Count() && greenCount != selectedBarInfo.Count())
                                                    continue;
                                            }
                                            // The average divides the sum of fresh values by the
                                            // count of all gathered bars, stale ones included.
                                            // Example: timeinterval 30, fresh reds 6 and 5 and one
                                            // bar 40 seconds old give 11 / 3, truncated to 3. With
                                            // no stored bars at all, the single-bar values above
                                            // are kept.
                                            var totalsum = userInsSelection.hypermode ? selectedBarInfo.Sum(b => (!(b.CreatedOn.AddSeconds(userInsSelection.timeinterval) < DateTime.UtcNow)) ? b.meta.rh : 0) :
                                            selectedBarInfo.Sum(b => (!(b.CreatedOn.AddSeconds(userInsSelection.timeinterval) < DateTime.UtcNow)) ? b.meta.r : 0);

                                            var totalgreensum = userInsSelection.hypermode ? selectedBarInfo.Sum(b => (!(b.CreatedOn.AddSeconds(userInsSelection.timeinterval) < DateTime.UtcNow)) ? b.meta.gh : 0) :
                                            selectedBarInfo.Sum(b => (!(b.CreatedOn.AddSeconds(userInsSelection.timeinterval) < DateTime.UtcNow)) ? b.meta.g : 0);
                                            int count = selectedBarInfo.Count();
                                            if (count > 0)
                                            {
                                                score = (int)(totalsum / count);
                                                greenScore = (int)(totalgreensum / count);
                                            }

                                        }


                                        // Inverse swaps the red and green values, so a red 7 is
                                        // scored as a green 7. When both are zero nothing changes.
                                        if (userInsSelection.inverse)
                                        {
                                            if (score > 0 || greenScore > 0)
                                            {
                                                (score, greenScore) = (greenScore, score);
                                            }
                                        }

                                        // Green is tested first and wins whenever it reaches the
                                        // trigger level, even if red is larger. Example: green 4,
                                        // red 9 and trigger 5 fail the green test and record red
                                        // as Score -9. When neither test passes, Score keeps its
                                        // previous value.
                                        if (greenScore > 0 && greenScore >= userInsSelection.triggerlevel)
                                        {
                                            userInsSelection.ScoreInfo.Score = greenScore;
                                            results = string.Format(results, barInfo.i, DateTime.UtcNow.ToString("HH:mm:ss fff"), "Green", greenScore);

                                            // The point goes to the first element named chartView
                                            // in the tab's visual tree; without one, only Score
                                            // and the sound change.
                                            var el = FindElementByName<ChartView>(tabCategory, "chartView");
                                            if (el != null)
                                            {
                                                el.AddPoint(barInfo.i, greenScore);
                                            }

                                            #region ping option checker
                                            if (userInsSelection.ping)
                                            {
                                                try
                                                {

                                                    // The sound key is the selection's pingsound family
                                                    // plus GetSoundIndex's result: family geiger with
                                                    // greenScore 9 gives geiger_2, loaded from U3.mp3.
                                                    // Here the key is looked up before the mute check,
                                                    // so a missing key is logged even when muted.
                                                    int idx = GetSoundIndex(greenScore);
                                                    var sound = Ups[userInsSelection.pingsound + "_" + idx];

                                                    if (!userInsSelection.mute)
                                                    {
                                                        // play the sound
                                                        audioEngine.PlaySound(sound);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Globals.LogError(ex, "Error playing green sound");
                                                }
                                            }
                                            #endregion
                                        }
                                        else if (score > 0 && score >= userInsSelection.triggerlevel)
                                        {

                                            // Red is stored as a negative Score and charted as a
                                            // negative point, so one value carries both direction
                                            // and size.
                                            userInsSelection.ScoreInfo.Score = (score * -1);
                                            results = string.Format(results, barInfo.i, DateTime.UtcNow.ToString("HH:mm:ss fff"), "Red", score);


                                            var el = FindElementByName<ChartView>(tabCategory, "chartView");
                                            if (el != null)
                                            {
                                                el.AddPoint(barInfo.i, score * -1);
                                            }

                                            #region ping option checker

                                            if (userInsSelection.ping)
                                            {
                                                try
                                                {

                                                    // Same key rule as green but taken from Downs, and
                                                    // here the lookup happens only when not muted.
                                                    int idx = GetSoundIndex(score);
                                                    if (!userInsSelection.mute)
                                                    {
                                                        // play the sound
                                                        audioEngine.PlaySound(Downs[userInsSelection.pingsound + "_" + idx]);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Globals.LogError(ex, "Error playing Red sound");
                                                }
                                            }
                                            #endregion                                         
                                        }
                                    }
                                }

                            }
                        }
                    });
                }
                else if (info != null && info.M == "getData")
                {
                    var x = Newtonsoft.Json.JsonConvert.DeserializeObject<List<BarInfo>>(info.A.FirstOrDefault());
                }
                else if (info != null && info.M == "pongSent")
                {
                    // The echo matches only this page's ping payload, the serialized text with its
                    // quotes.
                    if (info.A[0] == "\"MainWindow\"")
                    {
                        // The round trip is measured from RefreshDate, which is then reset so the
                        // next tick starts a new measurement. The figure shown is 80% of it,
                        // rounded up: 251 ms shows as "Ping 201ms".
                        var t = DateTime.UtcNow - RefreshDate;
                        RefreshDate = DateTime.MinValue;
                        double milliseconds = t.TotalMilliseconds;
                        milliseconds -= (milliseconds * .20);
                        if (milliseconds < 0)
                            milliseconds = t.TotalMilliseconds;

                        VM.PingStatus = string.Format("Ping {0}ms", Math.Ceiling(milliseconds));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, is logged with the raw message text.
                Globals.LogError(ex, obj);
            }

        }
        /// <summary>
        /// Maps a score to a clip index: 6 or less gives 0, 7–8 give 1, 9–10 give 2, 11–12 give 3,
        /// 13 gives 4, and 14 or more gives 5. Indexes 6 and 7, which CacheSounds also loads, are
        /// never returned.
        /// </summary>
        private int GetSoundIndex(int strike)
        {
            int index = 0;

            if (strike <= 6)
            {
                index = 0;
            }
            else if (strike == 7 || strike == 8)
            {
                index = 1;
            }
            else if (strike == 9 || strike == 10)
            {
                index = 2;
            }
            else if (strike == 11 || strike == 12)
            {
                index = 3;
            }
            else if (strike == 13)
            {
                index = 4;
            }
            else if (strike == 14)
            {
                index = 5;
            }
            else
            {
                index = 5;
            }

            return index;
        }

        /// <summary>
        /// SelectionChanged also bubbles up from selectors inside the tabs. Only events raised by a
        /// TabControl, or a direct call with null, reload the list, and only once the page is
        /// loaded.
        /// </summary>
        private async void tabCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e == null || (e.OriginalSource is TabControl))
            {
                if (this.IsLoaded)
                {

                    StrikeInstrumentCategory cat = tabCategory.SelectedItem as StrikeInstrumentCategory;
                    LoadCatData(cat);
                }
            }
        }

        /// <summary>
        /// Fills the tab's list with the chosen category's layout-free selections, ordered by code.
        /// Tab ID -1 uses the active set and also drops the ID 0 placeholders that SetupData keeps
        /// for tiles. Each selection first gets its instrument's code and ID and a ScoreInfo;
        /// HubConnection_Received needs these to score and merge. The list filled is the first
        /// ItemsControl named listInstruments in the tab's visual tree; if none is found, nothing
        /// is shown.
        /// </summary>
        private void LoadCatData(StrikeInstrumentCategory cat, bool refreshData = false)
        {
            try
            {
                if (cat != null)
                {
                    // Get Instruments by Category
                    if (cat.ID == -1)
                    {
                        cat.Instruments = Globals.ActiveInstruments; // Special Case Active Instruments
                    }
                    else
                    {
                        cat.Instruments = Globals.GetStrikeInstrumentByCatId(cat.ID);
                    }


                    //Sets Codes for each Usersel in each Instrument
                    cat.Instruments.ForEach(c =>
                    {
                        c.UserSelections.ForEach(u =>
                        {

                            u.CodeID = c.Code;
                            u.InstID = c.ID;
                            u.ScoreInfo ??= new StrikeScore(c.Code, c.ID, u.ID);

                        });
                    }
                    );

                    // Get All the UserSelections of the Instruments that are not placed in a layout
                    cat.StrikeInstrumentUsers = cat.Instruments.SelectMany(u => u.UserSelections).Where(u => u.LayoutId == 0).ToList();
                    if(cat.ID == -1)
                    {
                        cat.StrikeInstrumentUsers = cat.StrikeInstrumentUsers.Where(u => u.ID > 0).ToList();
                    }
                    // Find the list of instruments
                    var list = FindElementByName<ItemsControl>(tabCategory, "listInstruments");
                    if (list != null)
                    {
                        list.ItemsSource = cat.StrikeInstrumentUsers.OrderBy(u => u.CodeID);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, Newtonsoft.Json.JsonConvert.SerializeObject(tabCategory.SelectedItem));
            }
        }
        /// <summary>
        /// Method that will find the element by name that is inside an ItemsControl. 
        /// This is so that we can find elements inside cards style that is why we need to traverse through the DependencyObject tree to find the specific element by its name
        /// </summary>
        /// <typeparam name="T">Type of Element to be Found</typeparam>
        /// <param name="element">The Element the ItemsControl</param>
        /// <param name="sChildName">Name of the Element to Find</param>
        /// <returns></returns>
        public T FindElementByName<T>(FrameworkElement element, string sChildName)
        where T : FrameworkElement
        {
            // Depth-first search: each child's own name is checked before its subtree, and the
            // first match ends the search. Returns null when nothing matches. Only elements
            // already in the visual tree are visited.
            T childElement = null;
            var nChildCount = VisualTreeHelper.GetChildrenCount(element);

            for (int i = 0; i < nChildCount; i++)
            {
                FrameworkElement child = VisualTreeHelper.GetChild(element, i) as FrameworkElement;

                // A child that is not a FrameworkElement is skipped along with its whole subtree.
                if (child is null)
                    continue;

                if (child is T && child.Name.Equals(sChildName))
                {
                    childElement = (T)child;
                    break;
                }

                childElement = FindElementByName<T>(child, sChildName);

                if (childElement != null)
                    break;
            }
            return childElement;
        }

        /// <summary>
        /// The value is stored on the user and saved to settings. The new WaveOutEvent set here is
        /// local and is not the one audioEngine plays through; with no device open, its volume
        /// goes to this program's sound output as a whole. It is disposed once set.
        /// </summary>
        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // Globals.LoggedInUser must be set; otherwise the exception is logged and the
                // setting is not saved.
                Globals.LoggedInUser.volume = e.NewValue;
                Settings.Default.volume = e.NewValue;
                Settings.Default.Save();

                using var OutputDev = new NAudio.Wave.WaveOutEvent();                
                // The slider value is divided by 100, so 75 gives a volume of 0.75.
                OutputDev.Volume = (float)Globals.LoggedInUser.volume / 100;

                // The log entry carries the full stack trace along with the new value.
                Globals.LogInfo("Slider Changed " + e.NewValue + Environment.StackTrace);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error setting the volume on the WaveOut");
            }
        }

        private void btnAppSettings_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the settings window closes.
            AppSettings app = new AppSettings();
            app.ShowDialog();
        }

        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            // Colours the button under the pointer aqua; OriginalSource must be a Button here.
            Button btn = e.OriginalSource as Button;
            btn.Foreground = System.Windows.Media.Brushes.Aqua;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {

        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menu = e.OriginalSource as MenuItem;
            if (menu != null)
            {
                StrikeProfiles profile = menu.DataContext as StrikeProfiles;
                if (profile != null)
                {
                    // The new ID is stored before SwitchProfiles, whose error log reports it, and
                    // before the new page is built, whose LoadProfiles selects the profile by it.
                    Globals.CurrentProfileID = profile.StrikeProfileID; // Change Current Profile
                    SwitchProfiles(); // this will switch the displayed bars 

                    // The replacement page builds its own hub, checker and meters and sets
                    // Globals.MainPage to itself.
                    this.NavigationService.Navigate(new DetailsPage());
                }
            }
        }

        private async void SetAsDefault_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StrikeProfiles profile = (e.OriginalSource as Hyperlink).DataContext as StrikeProfiles;
                if (profile != null)
                {
                    // Every profile in MyProfiles is unmarked locally first, so only the chosen
                    // one ends up default. The server is told last; if that call fails, the local
                    // flags stay changed and the error is logged.
                    foreach (StrikeProfiles prof in MyProfiles)
                    {
                        prof.IsDefault = false;
                    }

                    var ops = new ApiOperations();
                    profile.IsDefault = true;
                    profile.NotifyDefaultChanged();
                    await ops.SetDefaultProfile(profile);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error setting the default profile");
            }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            StrikeProfiles profile = (e.OriginalSource as Hyperlink).DataContext as StrikeProfiles;
            if (profile != null)
            {
                EditWorkspace wp = new EditWorkspace(WorkspaceEditType.SaveAs, profile);
                // Closed is subscribed before ShowDialog, which returns only after the window has
                // closed, so the refresh is not missed.
                wp.Closed += EditWorkspace_Closed;
                wp.ShowDialog();
            }
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            StrikeProfiles profile = (e.OriginalSource as Hyperlink).DataContext as StrikeProfiles;
            if (profile != null)
            {
                EditWorkspace wp = new EditWorkspace(WorkspaceEditType.Update, profile);
                wp.Closed += EditWorkspace_Closed;
                wp.ShowDialog();
            }
        }

        /// <summary>
        /// Re-fetches every profile from the API and refills MyProfiles. The sender and arguments
        /// are ignored, so Delete_Click calls it with nulls.
        /// </summary>
        private async void EditWorkspace_Closed(object sender, EventArgs e)
        {
            var ops = new ApiOperations();
            Profiles = await ops.GetStrikeProfiles();
            RefreshProfiles();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            StrikeProfiles profile = (e.OriginalSource as Hyperlink).DataContext as StrikeProfiles;
            if (profile != null)
            {
                var ops = new ApiOperations();
                // The list is refreshed only when the API reports that the delete succeeded.
                if (await ops.DeleteWorkspace(profile))
                {
                    EditWorkspace_Closed(null, null);
                }
            }
        }

        private void NewWP_Click(object sender, RoutedEventArgs e)
        {
            EditWorkspace wp = new EditWorkspace(WorkspaceEditType.Insert, null);
            wp.Closed += EditWorkspace_Closed;
            wp.ShowDialog();
        }

        private void listInstruments_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting SelectedIndex raises SelectionChanged, and the selected tab's list is also
            // loaded directly here.
            tabCategory.SelectedIndex = 6;
            StrikeInstrumentCategory cat = tabCategory.SelectedItem as StrikeInstrumentCategory;
            LoadCatData(cat);
        }

        private void btnLayout_Click(object sender, RoutedEventArgs e)
        {
            // Opens an extra layout window with ID 0, outside the set SetupData opens from
            // Globals.AllLayouts; SetupData closes it along with the others on its next run.
            new Layouts(0) { Topmost = true, ShowInTaskbar = false }.Show();
        }
    }
}
