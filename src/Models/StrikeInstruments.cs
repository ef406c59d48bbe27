/*
 * Models for the instrument data read from and sent to the API: categories hold instruments, and
 * each instrument holds user selections that carry one window's alert options, position, size,
 * left/top/right/bottom window ids and a live StrikeScore.
 */
using TellaLor.Models;
using System.Collections.Generic;
using System.Linq;

namespace TellaLor.Models
{
    public class StrikeInstrumentCategory
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Built from ID on each read, e.g. ID 3 gives /Resources/Icons/3.png; the file is not
        /// checked.
        /// </summary>
        public string ImageSource { get { return $"/Resources/Icons/{ID}.png"; } }

        public List<StrikeInstruments> Instruments { get; set; }
        public List<StrikeInstrumentUsers> StrikeInstrumentUsers { get; set; }
    }

    public class StrikeInstruments
    {
        public int ID { get; set; }
        public int UserSelectionID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public int CatID { get; set; }
        public string CatName { get; set; }
        public List<StrikeInstrumentUsers> ActiveUserSelections
        {
            get
            {
                // Null gives an empty list; otherwise a new filtered list is built on each read,
                // so changes to it do not reach UserSelections.
                return this.UserSelections == null ? new List<StrikeInstrumentUsers>() : this.UserSelections.Where(u => u.active).ToList();
            }
        }
        /// <summary>
        /// Replace makes Json.NET assign a fresh list instead of adding to the one-item default, so
        /// a reply's selections are not preceded by an empty StrikeInstrumentUsers; if the JSON
        /// omits the property, that default item stays.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace)]
        public List<StrikeInstrumentUsers> UserSelections { get; set; } = new List<StrikeInstrumentUsers>() { new StrikeInstrumentUsers() };

        public StrikeInstrumentUsers getUserSelectionById(int UserSelectionID)
        {
            // Null when no selection matches; throws if UserSelections has been set to null.
            return this.UserSelections.FirstOrDefault(u => u.ID == UserSelectionID);
        }
    }

    public class StrikeInstrumentUsers
    {
        public int ID { get; set; }
        public int InstID { get; set; }
        public int LayoutId { get; set; }
        public string CodeID { get; set; }
        public string Title { get; set; }
        public int triggerlevel { get; set; }
        public bool popup { get; set; }
        public bool hypermode { get; set; }
        public bool ping { get; set; }
        public string pingsound { get; set; }
        public bool active { get; set; }
        public double height { get; set; }
        public double width { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public bool mute { get; set; }
        public bool inverse { get; set; }
        public string leftwindowid { get; set; } = "";
        public string topwindowid { get; set; } = "";
        public string rightwindowid { get; set; } = "";
        public string bottomwindowid { get; set; } = "";
        public string mode { get; set; } = "";

        public int timeinterval { get; set; }

        public List<string> AdditionalIDs { get; set; } = new List<string>();
        public StrikeScore ScoreInfo { get; set; }
    }
}
