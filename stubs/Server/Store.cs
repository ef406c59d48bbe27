// Part of the strike server stand-in: its data, kept in memory. Users, categories and instruments come
// from seed.json; profiles, selections and layouts are made by the client's calls. Callers lock it.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace StrikeServer
{
    public class User
    {
        public int userid { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }

    public class Category
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class Instrument
    {
        public int ID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int CatID { get; set; }
    }

    public class Profile
    {
        public int StrikeProfileID { get; set; }
        public string Name { get; set; }
        public string PositiveColor { get; set; } = "#00ff00";
        public string NegativeColor { get; set; } = "#ff6347";
        public string DeviceID { get; set; }
        public bool IsDefault { get; set; }
        [JsonIgnore]
        public int UserID { get; set; }
    }

    public class Layout
    {
        public int Id { get; set; }
        public string LayoutXML { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public bool Active { get; set; }
        [JsonIgnore]
        public int ProfileID { get; set; }
    }

    /// <summary>
    /// A meter's settings as the client sent them (a StrikeInstrumentUsers), kept in its profile.
    /// </summary>
    public class Selection
    {
        public int ProfileID { get; set; }
        public JsonObject Data { get; set; }
        public int ID => (int)Data["ID"];
        public int InstID => (int)Data["InstID"];
        public int LayoutId => (int?)Data["LayoutId"] ?? 0;
    }

    public class Store
    {
        private int lastId;

        public Store(string seedFile)
        {
            var seed = JsonNode.Parse(File.ReadAllText(seedFile));
            Users = seed["users"].Deserialize<List<User>>();
            Categories = seed["categories"].Deserialize<List<Category>>();
            Instruments = seed["instruments"].Deserialize<List<Instrument>>();
        }

        public List<User> Users { get; }
        public List<Category> Categories { get; }
        public List<Instrument> Instruments { get; }
        public List<Profile> Profiles { get; } = new List<Profile>();
        public List<Selection> Selections { get; } = new List<Selection>();
        public List<Layout> Layouts { get; } = new List<Layout>();

        /// <summary>
        /// Sign-in tokens issued, each with its user's ID.
        /// </summary>
        public Dictionary<string, int> Tokens { get; } = new Dictionary<string, int>();

        /// <summary>
        /// The last password reset code sent to each user name.
        /// </summary>
        public Dictionary<string, string> ResetCodes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// One sequence for profiles, selections and layouts, so an ID never names two things.
        /// </summary>
        public int NextId()
        {
            return ++lastId;
        }
    }
}
