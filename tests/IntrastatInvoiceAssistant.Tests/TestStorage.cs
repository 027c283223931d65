/*
 * Builds isolated fixtures for the tests. Create points the per-user data folder at a fresh
 * temporary folder and only then constructs AppStorage, so each storage reads and writes its own
 * folder. TempFile gives unique paths under the same iia-tests root. CompleteSettings and
 * ReadySession supply filled-in settings and a session with header and lines set.
 */
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

/// <summary>
/// AppStorage writes under LocalApplicationData; each call points that folder (XDG_DATA_HOME on
/// Linux) at a new temporary folder before the storage is created.
/// </summary>
internal static class TestStorage
{
    /// <summary>
    /// Environment variables are process-wide, so this lock keeps setting them and constructing
    /// AppStorage together; otherwise a parallel test could redirect the folder in between.
    /// </summary>
    private static readonly object Gate = new();

    public static AppStorage Create()
    {
        lock (Gate)
        {
            // The "N" format gives 32 hex digits without hyphens; these folders are not deleted
            // here.
            var folder = Path.Combine(Path.GetTempPath(), "iia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", folder);
            return new AppStorage();
        }
    }

    /// <summary>
    /// Only builds a path; neither the file nor the iia-tests folder is created. The extension
    /// needs its dot, e.g. ".csv".
    /// </summary>
    public static string TempFile(string extension) =>
        Path.Combine(Path.GetTempPath(), "iia-tests", Guid.NewGuid().ToString("N") + extension);

    public static AppSettings CompleteSettings() => new()
    {
        BuyerName = "Importer Ltd", TraderVatNumber = "MT 1234-5678", Email = "a@b.mt", Signatory = "J Borg",
        IdCardNumber = "123456M", Telephone = "21234567", Locality = "Ħamrun"
    };

    /// <summary>A session with two approved lines, ready for export.</summary>
    public static InvoiceSession ReadySession()
    {
        var session = new InvoiceSession();
        session.Header.SupplierName = "Spice Traders BV";
        session.Header.SupplierVatCountry = "NL";
        session.Header.SupplierVatNumber = "NL123456789B01";
        session.Header.CountryOfConsignment = "NL";
        session.Header.Period = "08/2026";
        session.Header.FreightMode = "Freight already included in item prices";
        // LineNo 2 is added before LineNo 1, so list order and line numbers differ.
        session.RecordedLines.Add(new IntrastatLine { LineNo = 2, Description = "Turmeric powder", CnCode = "09103000", CountryOfOrigin = "IN", InvoiceValue = 40.40m, StatisticalValue = 40m, NetMass = 39.6m });
        session.RecordedLines.Add(new IntrastatLine { LineNo = 1, Description = "Fresh ginger", CnCode = "09101100", CountryOfOrigin = "CN", InvoiceValue = 120.5m, StatisticalValue = 121m, NetMass = 100.2m, Quantity = 10 });
        return session;
    }
}
