/*
 * MatchSavedValue maps a saved locality to its list spelling, ignoring case, outer spaces, hyphens
 * and letters such as Ħ. It returns null when nothing matches.
 */
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Tests;

public class MaltaLocalitiesTests
{
    [Fact]
    public void Saved_value_matches_its_list_entry()
    {
        Assert.Equal("Ħamrun", MaltaLocalities.MatchSavedValue("  HAMRUN "));
        Assert.Equal("San Pawl il-Baħar", MaltaLocalities.MatchSavedValue("san pawl il bahar"));
        Assert.Null(MaltaLocalities.MatchSavedValue("Atlantis"));
    }
}
