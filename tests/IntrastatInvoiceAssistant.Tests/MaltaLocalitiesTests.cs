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

    [Fact]
    public void Nso_value_drops_the_maltese_marks()
    {
        Assert.Equal("Zebbug (Gozo)", MaltaLocalities.ToNsoValue("Żebbuġ (Gozo)"));
        Assert.Equal("Gharghur", MaltaLocalities.ToNsoValue("Għargħur"));
        Assert.Equal("", MaltaLocalities.ToNsoValue(null));
    }
}
