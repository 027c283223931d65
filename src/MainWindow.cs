/*
 * Supplies shared data for the main window: a list of origin countries parsed from the country
 * reference and sorted by name, a progress record for CN matching, and structs whose fields follow
 * the Win32 GESTUREINFO and POINTS layouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IOPath = System.IO.Path;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using ClosedXML.Excel;
using Microsoft.Win32;
using PDFtoImage;
using Drawing = System.Drawing;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow
{
    private static readonly List<OriginCountryOption> OriginCountryOptions =
        InvoiceDetailsWindow.CountryReference
            .Select(entry =>
            {
                // Splitting at the first em dash only keeps any later dashes inside the name; "XX
                // — Some Name" yields code "XX" and name "Some Name", while an entry without a
                // dash uses its code as the name.
                var parts = entry.Split('—', 2, StringSplitOptions.None);
                var code = parts[0].Trim().ToUpperInvariant();
                var name = parts.Length > 1
                    ? parts[1].Trim()
                    : code;

                return new OriginCountryOption(code, name);
            })
            .OrderBy(country => country.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private sealed record CnMatchProgress(
        int Completed,
        int Total,
        string Status,
        string Detail);

    /// <summary>
    /// Field order and types follow the native layout, so reordering them would misalign marshaled
    /// data.
    /// </summary>
    private struct GestureInfo
    {
        public uint cbSize;
        public uint dwFlags;
        public uint dwID;
        public nint hwndTarget;
        public GesturePoint ptsLocation;
        public uint dwInstanceID;
        public uint dwSequenceID;
        public ulong ullArguments;
        public uint cbExtraArgs;
    }

    private struct GesturePoint
    {
        public short X;
        public short Y;
    }
}
