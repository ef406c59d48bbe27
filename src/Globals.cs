/*
 * Holds process-wide static state: the signed-in user, the current profile, the full instrument
 * and layout lists, and two keyed lists of strike metadata, with lookup and edit helpers over
 * them. Instruments own user selections, and a layout can also list selections whose IDs match
 * instrument selections, so layout removal walks both collections. ActiveInstruments is recomputed
 * from AllInstruments on each read. Most helpers catch any exception, log it with user and
 * profile, and return null, false, -1 or nothing instead of throwing. AllInstruments and
 * AllLayouts start null, so until they are assigned, helpers that read them end in the catch path.
 */
using TellaLor.Models;
using TellaLor.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace TellaLor
{
    class Globals
    {
        public static DetailsPage MainPage;

        public static User? LoggedInUser { get; set; }

        /// <summary>
        /// Builds a new list on every access, so each helper that reads it filters all instruments
        /// again. An instrument counts as active if any of its selections has active set.
        /// </summary>
        public static List<StrikeInstruments> ActiveInstruments => AllInstruments.Where(u => u.UserSelections.Any(b => b.active)).ToList();
        public static List<StrikeInstruments> AllInstruments { get; set; }
        public static List<StrikeInstrumentLayout> AllLayouts { get; set; }

        /// <summary>
        /// Stored as a list of pairs rather than a dictionary, so lookups are linear scans. Keys
        /// stay unique only because writes go through the AddOrUpdate helpers.
        /// </summary>
        public static List<KeyValuePair<string, BarInfoMeta>> AllInstrumentStrikes { get; set; } = new List<KeyValuePair<string, BarInfoMeta>>();
        public static List<KeyValuePair<string, BarInfoMeta>> AllInstrumentStrikesHyper { get; set; } = new List<KeyValuePair<string, BarInfoMeta>>();

        private static List<StrikeInstruments> _activeInst = null;



        public static Popup MostRecentPopup;


        public static void ResetActiveInstrumentforLazyload()
        {
            try
            { 
            }
            catch (Exception ex)
            {
                LogError(ex, "Error resetting active instrument for lazy load");
            }
        }

        public static BarInfoMeta GetInstrumentStrikeByKey(string key)
        {
            try
            {
                var result = AllInstrumentStrikes.Find(kvp => kvp.Key == key);
                // Find returns the default pair when nothing matches. Comparing against it
                // separates a miss from a hit, and a miss returns null.
                return result.Equals(default(KeyValuePair<string, BarInfoMeta>)) ? null : result.Value;
            }
            catch (Exception ex)
            {
                LogError(ex, "Error fetching instrument strike by key: " + key);
                return null;
            }
        }

        public static void AddOrUpdateInstrumentStrike(string key, BarInfoMeta value)
        {
            try
            {
                var result = AllInstrumentStrikes.Find(kvp => kvp.Key == key);
                // Replacement is remove-then-add, so an updated key moves to the end of the list.
                if (!result.Equals(default(KeyValuePair<string, BarInfoMeta>)))
                {
                    AllInstrumentStrikes.Remove(result);
                }
                AllInstrumentStrikes.Add(new KeyValuePair<string, BarInfoMeta>(key, value));
            }
            catch (Exception ex)
            {
                LogError(ex, "Error adding or updating instrument strike for key: " + key);
            }
        }

        /// <summary>
        /// Same replace-by-key logic as AddOrUpdateInstrumentStrike, applied to the hyper list.
        /// </summary>
        public static void AddOrUpdateInstrumentStrikeHyper(string key, BarInfoMeta value)
        {
            try
            {
                var result = AllInstrumentStrikesHyper.Find(kvp => kvp.Key == key);
                if (!result.Equals(default(KeyValuePair<string, BarInfoMeta>)))
                {
                    AllInstrumentStrikesHyper.Remove(result);
                }
                AllInstrumentStrikesHyper.Add(new KeyValuePair<string, BarInfoMeta>(key, value));
            }
            catch (Exception ex)
            {
                LogError(ex, "Error adding or updating instrument strike for key: " + key);
            }
        }




        public static StrikeInstruments GetStrikeInstrument(string code)
        {
            try
            {
                // Returns the first instrument with a matching code, or null when none matches.
                return AllInstruments.FirstOrDefault(x => x.Code == code);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error fetching strike instrument by code: " + code);
                return null;
            }
        }


        public static List<StrikeInstrumentUsers> GetAllUserSelectionByCodeWithAdditionalIDs(string code)
        {
            try
            {
                // Searches active instruments only. A selection matches on its own CodeID or any
                // of its AdditionalIDs. Selections with ID 0 or less are skipped, which excludes
                // the reset entry left behind by RemoveUserSelectionById.
                return ActiveInstruments.SelectMany(u => u.UserSelections).Where(u => (u.CodeID == code || u.AdditionalIDs.Contains(code)) && u.ID > 0).ToList();
            }
            catch (Exception ex)
            {
                LogError(ex, "Error fetching all user selection by code with additional IDs for code: " + code);
                return null;
            }
        }
        public static List<StrikeInstruments> GetStrikeInstrumentByCatId(int CatId)
        {
            try
            {
                // Returns an empty list when no instrument has the category. Returns null only on
                // error.
                return AllInstruments.Where(u => u.CatID == CatId).ToList();
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error fetching strike instrument by category ID: {CatId}");
                return null;
            }
        }
        public static StrikeInstruments GetStrikeInstrumentByInstId(int instID)
        {
            try
            {
                return AllInstruments.FirstOrDefault(u => u.ID == instID);
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error fetching strike instrument by instance ID: {instID}");
                return null;
            }
        }

        /// <summary>
        /// Returns true whenever an instrument with the code exists, even if no selection had the
        /// given ID. Returns false only for an unknown code or an error.
        /// </summary>
        public static bool RemoveUserSelectionById(string code, int userSelectionId)
        {
            try
            {
                var instrumentSelection = AllInstruments.FirstOrDefault(u => u.Code == code);
                if (instrumentSelection != null)
                {
                    var userSelection = instrumentSelection.UserSelections.FirstOrDefault(u => u.ID == userSelectionId);

                    // Never deletes the last selection with LayoutId 0. That selection is reset
                    // instead: ID becomes 0 and Title reverts to CodeID, so the instrument keeps
                    // one default entry. For example, with LayoutIds {0, 5}, removing the 0 entry
                    // resets it. With {0, 0}, the entry is removed.
                    if (instrumentSelection.UserSelections.Where(u => u.LayoutId == 0).Count() == 1 && userSelection != null && userSelection.LayoutId == 0)
                    {
                        userSelection.ID = 0;
                        userSelection.Title = userSelection.CodeID;

                        return true;
                    }

                    // If no selection had the ID, userSelection is null and Remove finds nothing
                    // to delete.
                    instrumentSelection.UserSelections.Remove(userSelection);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error removing user selection by ID: {userSelectionId}");
                return false;
            }
        }

        /// <summary>
        /// Replaces by ID: an existing selection with the same ID is dropped and the new object is
        /// appended. The return value is the matched instrument, or null for an unknown code.
        /// </summary>
        public static StrikeInstruments? AddOrUpdateNewStrikeInstrumentUserSelection(string code, StrikeInstrumentUsers strikeInstrumentUsers, int layoutID = 0)
        {
            try
            {
                var instrumentSelection = AllInstruments.FirstOrDefault(x => x.Code == code);
                if (instrumentSelection != null)
                {
                    var exstSel = instrumentSelection.UserSelections.FirstOrDefault(u => u.ID == strikeInstrumentUsers.ID);
                    if (exstSel != null)
                    {
                        instrumentSelection.UserSelections.Remove(exstSel);
                    }
                    instrumentSelection.UserSelections.Add(strikeInstrumentUsers);
                }

                // The same object is also added to the layout, with no duplicate check. This
                // happens even when no instrument matched the code.
                if (layoutID > 0)
                {
                    var l = Globals.AllLayouts.FirstOrDefault(u => u.Id == layoutID);
                    l?.UserSelections.Add(strikeInstrumentUsers);
                }

                return instrumentSelection;
            }
            catch (Exception ex)
            {
                LogError(ex, "Error adding or updating new strike instrument user selection for code: " + code);
                return null;
            }
        }

        public static StrikeInstrumentUsers? GetStrikeInstrumentUserSelectionById(int userSelectionId)
        {
            try
            {
                // Looks only in active instruments, so a selection whose instrument has no active
                // selection is not found.
                return ActiveInstruments.SelectMany(u => u.UserSelections).FirstOrDefault(u => u.ID == userSelectionId);
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error fetching strike instrument user selection by ID: {userSelectionId}");
                return null;
            }
        }
        public static StrikeInstrumentUsers? GetStrikeInstrumentLayoutUserSelectionById(int userSelectionId)
        {
            try
            {
                // Returns the first match across layouts in list order.
                return AllLayouts.SelectMany(u => u.UserSelections).FirstOrDefault(u => u.ID == userSelectionId);

            }
            catch (Exception ex)
            {
                LogError(ex, $"Error fetching strike instrument layout user selection by ID: {userSelectionId}");
                return null;
            }
        }

        public static int GetLayoutIdbyUserSelectionId(int userSelectionId)
        {
            try
            {
                // -1 means no layout holds the selection. The same value is returned on error.
                return AllLayouts.FirstOrDefault(u => u.UserSelections.Any(us => us.ID == userSelectionId))?.Id ?? -1;
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error fetching layout ID by user selection ID: {userSelectionId}");
                return -1;
            }
        }

        public static bool RemoveLayoutById(int layoutId)
        {
            try
            {
                var l = AllLayouts.FirstOrDefault(u => u.Id == layoutId);
                if (l != null)
                {

                    // Each selection in the layout is removed from the first instrument that holds
                    // a selection with the same ID. Only after that is the layout itself dropped.
                    l.UserSelections.ForEach(selection =>
                    {
                        // Finds the instrument and removes the selection by ID, since the
                        // instrument may hold a different object with that ID.
                        AllInstruments.FirstOrDefault(inst => inst.UserSelections.Any(us => us.ID == selection.ID))?.UserSelections.RemoveAll(us => us.ID == selection.ID);
                    });
                    AllLayouts.Remove(l);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error removing layout by layout ID: {layoutId}");
                return false;
            }
        }

        public static bool RemoveLayoutSelectionById(int layoutSelectionId)
        {
            try
            {
                // The selection object is found across all layouts first. Its owning layout is
                // then found by reference, so only that instance is removed. Instrument selections
                // are left untouched.
                var toBeDeleteLayoutSelection = AllLayouts.SelectMany(u => u.UserSelections).FirstOrDefault(u => u.ID == layoutSelectionId);
                if (toBeDeleteLayoutSelection != null)
                {
                    var rl = AllLayouts.FirstOrDefault(u => u.UserSelections.Contains(toBeDeleteLayoutSelection));
                    rl?.UserSelections.Remove(toBeDeleteLayoutSelection);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error removing layout selection by layout selection ID: {layoutSelectionId}");
                return false;
            }
        }
        public static StrikeInstruments? GetStrikeInstrumentByUserSelectionId(int userSelectionId)
        {
            try
            {
                // Inactive instruments are excluded, so a selection held only by one yields null.
                return ActiveInstruments.FirstOrDefault(u => u.UserSelections.Any(us => us.ID == userSelectionId));
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error fetching strike instrument by user selection ID: {userSelectionId}");
                return null;
            }
        }






        /// <summary>
        /// Each entry is prefixed with the username, or "Unknown" when nobody is signed in, and
        /// CurrentProfileID.
        /// </summary>
        public static void LogError(Exception ex, string customMsg)
        {

            Logger.Error(ex, $"User: {LoggedInUser?.username ?? "Unknown"}, Message: {customMsg}, Profile: {CurrentProfileID}");
        }
        public static void LogInfo(string customMsg)
        {
            Logger.Info($"User: {LoggedInUser?.username ?? "Unknown"}, Message: {customMsg}, Profile: {CurrentProfileID}");
        }
        /// <summary>
        /// Output targets for this named logger come from NLog configuration.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("FileLogger");
        public static string GetAppPath()
        {
            try
            {
                // Gives the folder of the entry assembly. An empty string signals failure.
                return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error fetching application path");
                return string.Empty;
            }
        }
        /// <summary>
        /// Stays 0 until assigned and appears in every log line.
        /// </summary>
        public static int CurrentProfileID { get; set; }

        
    }
}
