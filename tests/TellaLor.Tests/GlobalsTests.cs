/*
 * Tests the static Globals lists that the meter and layout windows share. They check that deleting
 * a layout removes matching selections from the instruments and that a code lookup also reaches
 * selections listing that code as an additional ID. They also check that removing a selection
 * falls back to a placeholder and that stored bars are keyed by code. Each test first resets the
 * static state it reads, because that state outlives a single test.
 */
using TellaLor.Models;
using Xunit;

namespace TellaLor.Tests
{
    /// <summary>
    /// The shared instrument, selection and layout lists that the meters and layout windows work on.
    /// </summary>
    public class GlobalsTests
    {
        /// <summary>
        /// Every selection built here is active. The tests treat a LayoutId of 0 as a free
        /// selection that belongs to no layout.
        /// </summary>
        private static StrikeInstrumentUsers Selection(int id, int layoutId = 0, string code = "EURUSD")
        {
            return new StrikeInstrumentUsers { ID = id, CodeID = code, LayoutId = layoutId, active = true };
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

            // The layout's selection 7 is a separate object from the instrument's selection 7.
            // Removal therefore has to match on ID, not on reference.
            Assert.True(Globals.RemoveLayoutById(3));

            Assert.Empty(Globals.AllLayouts);
            // Only the free selection 5 is left on the instrument.
            Assert.Equal(new[] { 5 }, Globals.AllInstruments[0].UserSelections.Select(u => u.ID));
        }

        [Fact]
        public void BarsForACodeReachOnlySavedSelectionsOfActiveInstrumentsThatTrackIt()
        {
            // Selection 8 sits under EURUSD but lists XAUUSD as an additional ID, so gold bars
            // should also reach it.
            var tracksGold = Selection(8);
            tracksGold.AdditionalIDs.Add("XAUUSD");
            Globals.AllInstruments = new List<StrikeInstruments>
            {
                new StrikeInstruments { ID = 1, Code = "EURUSD", UserSelections = new List<StrikeInstrumentUsers> { Selection(0), tracksGold } },
                new StrikeInstruments { ID = 7, Code = "XAUUSD", UserSelections = new List<StrikeInstrumentUsers> { Selection(0, code: "XAUUSD"), Selection(9, code: "XAUUSD") } },
                new StrikeInstruments { ID = 8, Code = "XAGUSD", UserSelections = new List<StrikeInstrumentUsers> { new StrikeInstrumentUsers { ID = 10 } } }
            };

            // Trace: EURUSD's tracking selection 8 is kept, XAUUSD's ID-0 entry is skipped as
            // unsaved, and 9 is kept. The order follows the instrument list.
            Assert.Equal(new[] { 8, 9 }, Globals.GetAllUserSelectionByCodeWithAdditionalIDs("XAUUSD").Select(u => u.ID));
            // The XAGUSD selection is built without the helper, so it lacks the active flag and
            // code. No selection qualifies.
            Assert.Empty(Globals.GetAllUserSelectionByCodeWithAdditionalIDs("XAGUSD"));
        }

        [Fact]
        public void RemovingTheLastFreeSelectionResetsItToThePlaceholder()
        {
            Globals.AllInstruments = new List<StrikeInstruments>
            {
                new StrikeInstruments { ID = 1, Code = "EURUSD", UserSelections = new List<StrikeInstrumentUsers> { Selection(5), Selection(6), Selection(7, 3) } }
            };

            Assert.True(Globals.RemoveUserSelectionById("EURUSD", 5));
            Assert.True(Globals.RemoveUserSelectionById("EURUSD", 6));
            // GBPUSD has no instrument, so there is nothing to remove.
            Assert.False(Globals.RemoveUserSelectionById("GBPUSD", 6));

            var kept = Globals.AllInstruments[0].UserSelections;
            // Removing 6 empties the free selections, so a placeholder with ID 0 appears ahead of
            // the layout selection 7.
            Assert.Equal(new[] { 0, 7 }, kept.Select(u => u.ID));
            // The placeholder takes its title from the instrument code.
            Assert.Equal("EURUSD", kept[0].Title);

            Assert.True(Globals.RemoveUserSelectionById("EURUSD", 7));
            Assert.Equal(0, Assert.Single(kept).ID);
        }

        [Fact]
        public void AStoredBarIsReplacedNotRepeated()
        {
            // The dictionary is static, so entries left by other tests would break the Single
            // check.
            Globals.AllInstrumentStrikes.Clear();

            Globals.AddOrUpdateInstrumentStrike("EURUSD", new BarInfoMeta { meta = new BarInfo { g = 3 } });
            Globals.AddOrUpdateInstrumentStrike("EURUSD", new BarInfoMeta { meta = new BarInfo { g = 8 } });

            Assert.Equal(8, Assert.Single(Globals.AllInstrumentStrikes).Value.meta.g);
            Assert.Equal(8, Globals.GetInstrumentStrikeByKey("EURUSD").meta.g);
            // An unknown key yields null rather than throwing.
            Assert.Null(Globals.GetInstrumentStrikeByKey("GBPUSD"));
        }
    }
}
