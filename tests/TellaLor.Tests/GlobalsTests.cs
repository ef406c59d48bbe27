using TellaLor.Models;
using Xunit;

namespace TellaLor.Tests
{
    /// <summary>
    /// The shared instrument, selection and layout lists that the meters and layout windows work on.
    /// </summary>
    public class GlobalsTests
    {
        private static StrikeInstrumentUsers Selection(int id, int layoutId = 0)
        {
            return new StrikeInstrumentUsers { ID = id, InstID = 1, CodeID = "EURUSD", LayoutId = layoutId, active = true };
        }

        [Fact]
        public void DeletingALayoutRemovesItsSelectionsFromTheInstrumentsLoadedApart()
        {
            // After a restart the instruments and the layouts come from two server lists, so a
            // layout's selection and the instrument's are separate objects with the same ID.
            Globals.AllInstruments = new List<StrikeInstruments>
            {
                new StrikeInstruments { ID = 1, Code = "EURUSD", UserSelections = new List<StrikeInstrumentUsers> { Selection(5), Selection(7, 3) } }
            };
            Globals.AllLayouts = new List<StrikeInstrumentLayout>
            {
                new StrikeInstrumentLayout { Id = 3, UserSelections = new List<StrikeInstrumentUsers> { Selection(7, 3) } }
            };

            Assert.True(Globals.RemoveLayoutLayoutId(3));

            Assert.Empty(Globals.AllLayouts);
            Assert.Equal(new[] { 5 }, Globals.AllInstruments[0].UserSelections.Select(u => u.ID));
        }
    }
}
