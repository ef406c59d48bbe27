/*
 * Wraps the strike web API. Each method builds its own HttpClient, posts JSON to a path appended
 * to baseUrl, and turns the reply body into a model, number or flag with Json.NET. Apart from the
 * three login and password calls, each reads Globals.LoggedInUser.token for a token header, and
 * most instrument and layout calls also send Globals.CurrentProfileID, so login and profile choice
 * must come first. Every method catches any exception, logs it through Globals.LogError and hands
 * back a fallback (null, false, -1 or BadRequest) rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TellaLor.Models;
using static System.Net.Mime.MediaTypeNames;
using System.Net;
using Newtonsoft.Json.Linq;
using static Newtonsoft.Json.JsonConvert;

using System.Windows;

namespace TellaLor.Operations
{
    /// <summary>
    /// Keeps no client, token or profile between calls; each method reads Globals when it runs, so
    /// a new login or profile switch takes effect on the next call.
    /// </summary>
    class ApiOperations
    {
        /// <summary>
        /// Every endpoint path begins with a slash and is appended to this value, so a trailing
        /// slash here would double it.
        /// </summary>
        string baseUrl;

        public ApiOperations()
        {
            baseUrl = "http://devlocal.marketfeed.example";
            // This second assignment overwrites the first, so requests go to the host that the
            // ApiURL setting names (by default the live host).
            baseUrl = TellaLor.Properties.Settings.Default.ApiURL;
        }

        #region Authentication

        /// <summary>
        /// Posts the credentials and device ID; only a 200 reply is deserialized into User. Any
        /// other status throws with the reply body as message, so a refused login and a network
        /// failure both reach the caller as null, told apart only in the log.
        /// </summary>
        public async Task<User> AuthenticateUser(string username, string password, string deviceID)
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/login";
                // Anonymous members take the variable names, so the JSON keys are username,
                // password and deviceID.
                var parameters = new { username, password, deviceID };
                string json = JsonConvert.SerializeObject(parameters);
                HttpClient client = new HttpClient();
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var jsonFromPost = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var user = JsonConvert.DeserializeObject<User>(jsonFromPost);
                    return user;
                }
                else
                {
                    throw new Exception(jsonFromPost);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, null);
                return null;
            }
        }

        /// <summary>
        /// True only for a 200 reply, whose body is read but not used; any other status or failure
        /// is logged with the username and gives false.
        /// </summary>
        public async Task<bool> SendResetCode(string username)
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/requestpasswordcode";
                var parameters = new { username };
                string json = JsonConvert.SerializeObject(parameters);
                HttpClient client = new HttpClient();
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var jsonFromPost = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return true;
                }
                else
                {
                    throw new Exception(jsonFromPost);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, username);

                return false;
            }
        }

        /// <summary>
        /// Maps the outcome to a status code: OK and Unauthorized pass through as received, while
        /// any other status and any exception both come back as BadRequest.
        /// </summary>
        public async Task<HttpStatusCode> UpdatePassword(string username, string password, string code)
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/updatepassword";
                var parameters = new { username, password, code };
                string json = JsonConvert.SerializeObject(parameters);
                HttpClient client = new HttpClient();
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var jsonFromPost = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return System.Net.HttpStatusCode.OK;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return System.Net.HttpStatusCode.Unauthorized;
                }
                else
                {
                    throw new Exception(jsonFromPost);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, username);
                return System.Net.HttpStatusCode.BadRequest;
            }
        }
        #endregion
        #region Profiles

        public async Task<List<StrikeProfiles>> GetStrikeProfiles()
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/getprofiles";
                HttpClient client = new HttpClient();
                // Reading the token before login throws inside the try, so that case also ends as
                // a logged null.
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                var response = await client.PostAsync(url, null);

                string result = await response.Content.ReadAsStringAsync();

                // The body is parsed as a profile list whatever the status; text that is not one
                // throws, is logged and gives null.
                return JsonConvert.DeserializeObject<List<StrikeProfiles>>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "GetStrikeProfiles");
                return null;
            }
        }

        /// <summary>
        /// Posts to the CreateDefaultWorkspaceAndMigrate path with the token header and returns the
        /// boolean the server replies with.
        /// </summary>
        public async Task<bool> CreateDefaultWorkspaceAndMigrate()
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/CreateDefaultWorkspaceAndMigrate";
                string json = JsonConvert.SerializeObject("[]");
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();


                // The reply must be a JSON boolean; anything else throws, is logged and gives
                // false, so a false reply and a failure look the same.
                return JsonConvert.DeserializeObject<bool>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "CreateDefaultWorkspaceAndMigrate");
                return false;
            }
        }

        /// <summary>
        /// Sends the whole profile as JSON with only the token header, no profile ID, and returns
        /// the server's boolean reply or false on failure.
        /// </summary>
        public async Task<bool> SaveWorkspace(StrikeProfiles newProfile)
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/SaveWorkspace";
                string json = JsonConvert.SerializeObject(newProfile);
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();


                return JsonConvert.DeserializeObject<bool>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "SaveWorkspace");
                return false;
            }
        }

        /// <summary>
        /// Identical to SaveWorkspace except for the path and the name used in the error log.
        /// </summary>
        public async Task<bool> SaveAsWorkspace(StrikeProfiles newProfile)
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/SaveAsWorkspace";
                string json = JsonConvert.SerializeObject(newProfile);
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();


                return JsonConvert.DeserializeObject<bool>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "SaveAsWorkspace");
                return false;
            }
        }

        /// <summary>
        /// Again the same shape, posted to the DeleteWorkspace path with the full profile as body.
        /// </summary>
        public async Task<bool> DeleteWorkspace(StrikeProfiles newProfile)
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/DeleteWorkspace";
                string json = JsonConvert.SerializeObject(newProfile);
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();


                return JsonConvert.DeserializeObject<bool>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "DeleteWorkspace");
                return false;
            }
        }
        #endregion

        #region Instruments

        /// <summary>
        /// Fetches the category list; the request has no body, only the token header.
        /// </summary>
        public async Task<List<StrikeInstrumentCategory>> GetCategory()
        {
            try
            {
                var url = this.baseUrl + @"/fjapps/strike/getcategories";

                HttpClient client = new HttpClient();

                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);

                var response = await client.PostAsync(url, null);

                string result = await response.Content.ReadAsStringAsync();

                // Text that is not a category list throws while parsing, is logged and gives null.
                return JsonConvert.DeserializeObject<List<StrikeInstrumentCategory>>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "GetCategory");
                return null;
            }
        }

        /// <summary>
        /// Sends the category as {"catid": n} with token and profile headers. Each returned
        /// instrument's UserSelections is replaced by the reply's list when present, or keeps its
        /// single default item when absent.
        /// </summary>
        public async Task<List<StrikeInstruments>> GetInstruments(int catID)
        {
            try
            {

                string url = this.baseUrl + @"/fjapps/strike/getinstrumentsv3";
                var parameters = new { catid = catID };
                string json = JsonConvert.SerializeObject(parameters);


                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                // HTTP header names are case-insensitive, so this profileID and the ProfileID used
                // by the add and delete calls are the same header.
                client.DefaultRequestHeaders.Add("profileID", Globals.CurrentProfileID.ToString());

                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync(url, content);

                string result = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<List<StrikeInstruments>>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "GetInstruments");
                return null;
            }
        }

        /// <summary>
        /// Posts one user selection with token and profile headers and returns the integer the
        /// server sends back.
        /// </summary>
        public async Task<int> AddInstrument(StrikeInstrumentUsers strike)
        {
            try
            {
                // Runs before anything else in the try, so this reset happens even when the
                // request then fails.
                Globals.ResetActiveInstrumentforLazyload();

                string url = this.baseUrl + @"/fjapps/strike/AddUserInstrumentv3";
                string json = JsonConvert.SerializeObject(strike);

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                client.DefaultRequestHeaders.Add("ProfileID", Globals.CurrentProfileID.ToString());
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();

                // The reply must be a bare JSON integer; a parse error lands in the catch like a
                // network error and gives -1.
                return JsonConvert.DeserializeObject<int>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "AddInstrument");
                return -1;
            }
        }

        #endregion

        #region Instrument Layout

        public async Task<List<StrikeInstrumentLayout>> GetInstrumentsLayout()
        {
            try
            {
                string url = this.baseUrl + @"/fjapps/strike/GetUserLayoutv3";

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                client.DefaultRequestHeaders.Add("profileID", Globals.CurrentProfileID.ToString());

                // An empty anonymous object serializes to {}, so the body is an empty JSON object
                // and the profile ID travels only in the header.
                string json = JsonConvert.SerializeObject(new { });
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync(url, content);

                string result = await response.Content.ReadAsStringAsync();

                // StrikeInstrumentLayout.UserSelections has no initializer, so it stays null for a
                // layout whose JSON lacks it.
                return JsonConvert.DeserializeObject<List<StrikeInstrumentLayout>>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "GetInstrumentsLayout");
                return null;
            }
        }

        public async Task<int> AddInstrumentLayout(StrikeInstrumentLayout strikeInstrumentLayout)
        {
            try
            {
                // Resets the lazy-load state first, just as AddInstrument does.
                Globals.ResetActiveInstrumentforLazyload();

                string url = this.baseUrl + @"/fjapps/strike/AddUserInstrumentLayoutv3";

                string json = JsonConvert.SerializeObject(strikeInstrumentLayout);

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                client.DefaultRequestHeaders.Add("ProfileID", Globals.CurrentProfileID.ToString());
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();

                // As in AddInstrument, -1 stands for every kind of failure.
                return JsonConvert.DeserializeObject<int>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "AddInstrumentLayout");
                return -1;
            }
        }

        /// <summary>
        /// Posts the same layout shape to the XML path; unlike AddInstrumentLayout it does not call
        /// ResetActiveInstrumentforLazyload.
        /// </summary>
        public async Task<int> AddInstrumentLayoutXML(StrikeInstrumentLayout strikeInstrumentLayout)
        {
            try
            {
                string url = this.baseUrl + @"/fjapps/strike/AddUserInstrumentLayoutXMLv3";
                string json = JsonConvert.SerializeObject(strikeInstrumentLayout);

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                client.DefaultRequestHeaders.Add("ProfileID", Globals.CurrentProfileID.ToString());
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<int>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "AddInstrumentLayoutXML");
                return -1;
            }
        }

        /// <summary>
        /// Sends the whole selection with token and profile headers and returns the server's
        /// boolean, or false on failure, so a false reply and an error look alike.
        /// </summary>
        public async Task<bool> ClearConnections(StrikeInstrumentUsers strike)
        {
            try
            {
                string url = this.baseUrl + @"/fjapps/strike/ClearConnections";
                string json = JsonConvert.SerializeObject(strike);

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                client.DefaultRequestHeaders.Add("ProfileID", Globals.CurrentProfileID.ToString());

                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<bool>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "ClearConnections");
                return false;
            }
        }

        /// <summary>
        /// Posts the layout to the matching delete path with token and profile headers; the result
        /// is the reply's boolean, or false on any failure.
        /// </summary>
        public async Task<bool> DeleteUserInstrumentLayoutXMLv3(StrikeInstrumentLayout layout)
        {
            try
            {
                string url = this.baseUrl + @"/fjapps/strike/DeleteUserInstrumentLayoutXMLv3";
                string json = JsonConvert.SerializeObject(layout);

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                client.DefaultRequestHeaders.Add("ProfileID", Globals.CurrentProfileID.ToString());

                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<bool>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "DeleteUserInstrumentLayoutXMLv3");
                return false;
            }
        }

        public async Task<bool> DeleteInstrument(StrikeInstrumentUsers strike)
        {
            try
            {
                string url = this.baseUrl + @"/fjapps/strike/DeleteUserInstrument";
                string json = JsonConvert.SerializeObject(strike);
                HttpClient client = new HttpClient();
                // Only the token header is sent here; unlike the other instrument calls there is
                // no profile ID.
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);

                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<bool>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "DeleteInstrument");
                return false;
            }
        }

        #endregion

        #region Strike Data

        /// <summary>
        /// Fetches bars for one instrument code, sending {"code": ...}. The reply is parsed as a
        /// BarInfo list, and Json.NET fills its short public fields by matching their names.
        /// </summary>
        public async Task<List<BarInfo>> GetData(string code)
        {
            try
            {
                string url = this.baseUrl + @"/fjapps/strike/getData";
                var parameters = new { code };
                string json = JsonConvert.SerializeObject(parameters);

                using HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                // The using declarations dispose the client and response when the method leaves,
                // after the body has been read into result.
                using var response = await client.PostAsync(url, content);

                var result = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<List<BarInfo>>(result);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "GetData");
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Posts the profile with only the token header; success is judged by status, not by a
        /// boolean in the body.
        /// </summary>
        internal async Task<bool> SetDefaultProfile(StrikeProfiles profile)
        {
            try
            {
                string url = this.baseUrl + @"/fjapps/strike/SetDefaultProfile";
                string json = JsonConvert.SerializeObject(profile);

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("token", Globals.LoggedInUser.token);

                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, content);

                // IsSuccessStatusCode covers 200 to 299, and the body is never read.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "SetDefaultProfile");
                return false;
            }
        }
    }
}
