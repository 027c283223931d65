/*
 * A mutable record with no behaviour of its own: every string property starts as an empty string
 * rather than null, and callers fill in values by setting properties.
 */
namespace IntrastatInvoiceAssistant.Services;

public sealed class GroceryProductInterpretation
{
    public string OriginalText { get; set; } = "";
    public string SearchText { get; set; } = "";
    public string ConceptKey { get; set; } = "";
    public string UnderstoodAs { get; set; } = "";
    public string PackSummary { get; set; } = "";
    /// <summary>
    /// Starts at zero until set, so an unset mass cannot be told apart from a real zero.
    /// </summary>
    public decimal EstimatedNetMassKg { get; set; }
    public string WeightExplanation { get; set; } = "";
    public decimal ImmediatePackMassKg { get; set; }

    public string RecognizedBrand { get; set; } = "";
    public string Commodity { get; set; } = "";
    public string Variety { get; set; } = "";
    public string Condition { get; set; } = "";
    public string PhysicalForm { get; set; } = "";

    /// <summary>
    /// These flags stay false until a caller sets them.
    /// </summary>
    public bool ExactCommodityRecognized { get; set; }
    public bool UsedFuzzyMatch { get; set; }
    public bool ConditionInferred { get; set; }
    public string ClassificationSummary { get; set; } = "";
}
