using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using StrikeServer;
using TellaLor.Models;
using TellaLor.Operations;
using TellaLor.Properties;
using Xunit;

// Globals and the settings are process-wide, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TellaLor.Tests
{
    /// <summary>
    /// ApiOperations against the server stand-in, started on a free port for each test and named by
    /// the ApiURL setting, as a run of the program would be.
    /// </summary>
    public class ApiOperationsTests : IAsyncLifetime
    {
        private WebApplication server;

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port, and the logging switch keeps the console to
            // warnings. Each Build makes a new Store from seed.json, so a password changed in one
            // test is back to its seeded value in the next.
            server = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            await server.StartAsync();
            Settings.Default.ApiURL = server.Urls.First();
            Globals.LoggedInUser = null;
            Globals.CurrentProfileID = 0;
        }

        public async Task DisposeAsync()
        {
            // Stops the server and frees its port.
            await server.DisposeAsync();
        }

        /// <summary>
        /// Signs in as LoginPage does, then takes the default profile as DetailsPage does.
        /// </summary>
        private static async Task<ApiOperations> SignInAsync()
        {
            var api = new ApiOperations();
            Globals.LoggedInUser = await api.AuthenticateUser("demo", "demo", "device-1");
            // Single then needs exactly one default profile among those this call leaves.
            Assert.True(await api.CreateDefaultWorkspaceAndMigrate());
            Globals.CurrentProfileID = (await api.GetStrikeProfiles()).Single(p => p.IsDefault).StrikeProfileID;
            return api;
        }

        [Fact]
        public async Task SignInGivesTheUserAndAWrongPasswordGivesNull()
        {
            var api = new ApiOperations();

            var user = await api.AuthenticateUser("demo", "demo", "device-1");

            Assert.Equal("demo", user.username);
            Assert.False(string.IsNullOrEmpty(user.token));
            Assert.Equal(Settings.Default.ApiURL, user.serverUrl);
            // A wrong password gives null rather than an exception.
            Assert.Null(await api.AuthenticateUser("demo", "wrong", "device-1"));
        }

        [Fact]
        public async Task PasswordResetTakesOnlyTheCodeThatWasSent()
        {
            var api = new ApiOperations();

            Assert.True(await api.SendResetCode("demo"));
            Assert.False(await api.SendResetCode("nobody"));
            // The test cannot receive the sent code, so it reads it from the server's Store, which
            // Build registers as a singleton.
            var code = server.Services.GetRequiredService<Store>().ResetCodes["demo"];

            // Appending a digit makes a code that differs from the sent one, which the server
            // refuses with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, await api.UpdatePassword("demo", "new-secret", code + "0"));
            Assert.Equal(HttpStatusCode.OK, await api.UpdatePassword("demo", "new-secret", code));
            Assert.NotNull(await api.AuthenticateUser("demo", "new-secret", "device-1"));
            // The old password stops working once the reset succeeds.
            Assert.Null(await api.AuthenticateUser("demo", "demo", "device-1"));
        }

        [Fact]
        public async Task WorkspacesAreMadeRenamedCopiedMadeDefaultAndDeleted()
        {
            var api = await SignInAsync();

            // A profile with no ID is added as a new one.
            Assert.True(await api.SaveWorkspace(new StrikeProfiles { Name = "Scalping" }));
            var scalping = (await api.GetStrikeProfiles()).Single(p => p.Name == "Scalping");
            scalping.Name = "Swing";
            Assert.True(await api.SaveWorkspace(scalping));
            // The copy is made from the profile with this StrikeProfileID and takes the new name.
            Assert.True(await api.SaveAsWorkspace(new StrikeProfiles { StrikeProfileID = scalping.StrikeProfileID, Name = "Swing copy" }));
            var copy = (await api.GetStrikeProfiles()).Single(p => p.Name == "Swing copy");
            Assert.True(await api.SetDefaultProfile(copy));
            // The renamed original is deleted after the copy has been made default, which leaves
            // the seeded Default and the copy.
            Assert.True(await api.DeleteWorkspace(scalping));

            var profiles = await api.GetStrikeProfiles();
            // Names are sorted so that the order in which the server lists profiles does not
            // matter.
            Assert.Equal(new[] { "Default", "Swing copy" }, profiles.Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(copy.StrikeProfileID, profiles.Single(p => p.IsDefault).StrikeProfileID);
        }

        [Fact]
        public async Task InstrumentsComeByCategoryEachWithItsPlaceholderSelection()
        {
            var api = await SignInAsync();

            var categories = await api.GetCategory();
            var forex = await api.GetInstruments(categories[0].ID);

            // Six is the number of categories in seed.json.
            Assert.Equal(6, categories.Count);
            Assert.NotEmpty(forex);
            Assert.All(forex, i =>
            {
                Assert.Equal(categories[0].ID, i.CatID);
                // An instrument with nothing saved for it carries one placeholder selection: ID 0,
                // its own Code as CodeID, inactive.
                var placeholder = Assert.Single(i.UserSelections);
                Assert.Equal(0, placeholder.ID);
                Assert.Equal(i.Code, placeholder.CodeID);
                Assert.False(placeholder.active);
            });
            // Category ID 0 asks for a wider list, expected here to be longer than the first
            // category's.
            Assert.True((await api.GetInstruments(0)).Count > forex.Count);
        }

        [Fact]
        public async Task AnAddedSelectionIsStoredThenUpdatedUnderItsID()
        {
            var api = await SignInAsync();
            var selection = new StrikeInstrumentUsers { InstID = 1, CodeID = "EURUSD", Title = "EURUSD", active = true, triggerlevel = 6 };

            selection.ID = await api.AddInstrument(selection);
            selection.triggerlevel = 9;
            // Sending the selection again with its ID set updates it and returns the same ID.
            var updatedId = await api.AddInstrument(selection);

            var eurusd = (await api.GetInstruments(0)).Single(i => i.Code == "EURUSD");
            Assert.True(selection.ID > 0);
            Assert.Equal(selection.ID, updatedId);
            // The placeholder stays first, with ID 0, ahead of the stored selection.
            Assert.Equal(new[] { 0, selection.ID }, eurusd.UserSelections.Select(u => u.ID));
            Assert.Equal(9, eurusd.UserSelections[1].triggerlevel);
        }

        [Fact]
        public async Task ALayoutIsAddedGivenItsXmlListedWithItsSelectionsAndDeleted()
        {
            var api = await SignInAsync();
            var layout = new StrikeInstrumentLayout { Width = 400, Height = 300, Active = true };

            // The layout is added first so that its ID can be set as the selection's LayoutId.
            layout.Id = await api.AddInstrumentLayout(layout);
            var selectionId = await api.AddInstrument(new StrikeInstrumentUsers { InstID = 7, CodeID = "XAUUSD", LayoutId = layout.Id, active = true });
            // The panel is named Panel_ followed by the selection's ID, tying the XML to that
            // selection.
            layout.LayoutXML = $"<LayoutGroup><LayoutPanel Name=\"Panel_{selectionId}\" /></LayoutGroup>";
            Assert.Equal(layout.Id, await api.AddInstrumentLayoutXML(layout));

            var listed = Assert.Single(await api.GetInstrumentsLayout());
            Assert.Equal(layout.LayoutXML, listed.LayoutXML);
            // The listed layout comes back carrying exactly the selection that was added with its
            // LayoutId.
            Assert.Equal(selectionId, Assert.Single(listed.UserSelections).ID);
            Assert.True(await api.DeleteUserInstrumentLayoutXMLv3(layout));
            Assert.Empty(await api.GetInstrumentsLayout());
        }

        [Fact]
        public async Task AServerThatDoesNotAnswerGivesTheFailureValues()
        {
            var api = await SignInAsync();
            // Binding to port 0 and then stopping the listener leaves a local port with nothing
            // listening, so every call below fails to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Settings.Default.ApiURL = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            api = new ApiOperations();

            // Each method's failure value: null for reads and sign-in, false for yes/no calls,
            // BadRequest for UpdatePassword, and -1 where an ID is expected.
            Assert.Null(await api.AuthenticateUser("demo", "demo", "device-1"));
            Assert.False(await api.SendResetCode("demo"));
            Assert.Equal(HttpStatusCode.BadRequest, await api.UpdatePassword("demo", "x", "1"));
            Assert.Null(await api.GetStrikeProfiles());
            Assert.False(await api.SaveWorkspace(new StrikeProfiles { Name = "x" }));
            Assert.Null(await api.GetInstruments(0));
            Assert.Equal(-1, await api.AddInstrument(new StrikeInstrumentUsers()));
            Assert.Equal(-1, await api.AddInstrumentLayoutXML(new StrikeInstrumentLayout()));
        }
    }
}
