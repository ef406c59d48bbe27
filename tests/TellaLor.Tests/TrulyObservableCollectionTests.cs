/*
 * Checks that TrulyObservableCollection stops listening to profiles dropped by Clear. Afterwards
 * only current items' change notices raise a Reset.
 */
using System.Collections.Specialized;
using TellaLor.Common;
using TellaLor.Models;
using Xunit;

namespace TellaLor.Tests
{
    /// <summary>
    /// The workspace list that refreshes its rows when a profile announces a change.
    /// </summary>
    public class TrulyObservableCollectionTests
    {
        [Fact]
        public void AClearedWorkspaceListNoLongerHearsItsOldProfiles()
        {
            var profiles = new TrulyObservableCollection<StrikeProfiles>();
            var old = new StrikeProfiles { StrikeProfileID = 1 };
            profiles.Add(old);
            profiles.Clear();
            var kept = new StrikeProfiles { StrikeProfileID = 2 };
            profiles.Add(kept);

            int resets = 0;
            // The handler is attached after setup, so the Add and Clear events are not counted.
            profiles.CollectionChanged += (s, e) => resets += e.Action == NotifyCollectionChangedAction.Reset ? 1 : 0;

            // The cleared profile's notice must not reach the list.
            old.NotifyDefaultChanged();
            Assert.Equal(0, resets);
            kept.NotifyDefaultChanged();
            Assert.Equal(1, resets);
        }
    }
}
