/*
 * Exports plates to a temporary PDF through PdfExportHelper, reads the file back with PdfSharp and
 * compares each page's rounded size in millimetres with its plate template. The ArialStandIn
 * fixture is created once for the class, before any test runs, and deletes the font file on
 * dispose only if it made the copy itself.
 */
using BRIREREL.Helpers;
using BRIREREL.Models;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BRIREREL.Tests;

/// <summary>
/// SystemFontResolver reads arial.ttf from the user's fonts folder, which a Linux machine
/// lacks: the machine's DejaVu Sans stands in for the test run and is removed afterwards.
/// </summary>
public sealed class ArialStandIn : IDisposable
{
    private readonly string? _copied;

    public ArialStandIn()
    {
        // SpecialFolderOption.Create makes sure the fonts folder exists, so the copy below has
        // somewhere to go.
        var arial = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.Create), "arial.ttf");
        // If the file already exists it is left alone and _copied stays null, so Dispose deletes
        // nothing this fixture did not create.
        if (File.Exists(arial)) return;
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", arial);
        _copied = arial;
    }

    public void Dispose()
    {
        if (_copied != null) File.Delete(_copied);
    }
}

public class PdfExportTests : IClassFixture<ArialStandIn>
{
    private static readonly PlateTemplate Oblong = new() { Name = "Oblong", WidthMm = 520, HeightMm = 111, NumberOfLines = 1, FontName = "Standard" };
    private static readonly PlateTemplate Square = new() { Name = "Square", WidthMm = 279, HeightMm = 203, NumberOfLines = 2, FontName = "Standard", BSAUOffset = 5 };

    /// <summary>
    /// Every plate gets a border, a flag, a bold dealer name and a two-line postcode, so only the
    /// size template differs between tests.
    /// </summary>
    private static RegistrationPlate Plate(PlateTemplate? size) => new()
    {
        RegistrationNumber = "AB12 CDE", Plate = size, HasBorder = true, HasFlag = true, DealerName = "Motors",
        DealerNameFontBold = true, Postcode = "SW1A 1AA", PostCodeTwoLines = true
    };

    /// <summary>Exports, then reads the file back: each page's width and height in mm.</summary>
    private static (double W, double H)[] Export(RegistrationPlate? front, RegistrationPlate? rear)
    {
        // The finally block deletes this uniquely named file even when the export or the read
        // throws.
        var path = Path.Combine(Path.GetTempPath(), $"plates-{Guid.NewGuid():N}.pdf");
        try
        {
            PdfExportHelper.ExportToPdf(path, front, rear, "BSAU 145e", "BSAU 145e");
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            return doc.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => (Math.Round(p.Width.Millimeter), Math.Round(p.Height.Millimeter))).ToArray();
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Front_only_gives_one_page_of_the_front_template()
    {
        Assert.Equal(new[] { (520.0, 111.0) }, Export(Plate(Oblong), null));
    }

    [Fact]
    public void Both_plates_give_front_then_rear_pages_of_their_templates()
    {
        var postcodeOnly = Plate(Square);
        // Clearing the dealer name gives the rear plate a postcode-only layout.
        postcodeOnly.DealerName = null;
        Assert.Equal(new[] { (520.0, 111.0), (279.0, 203.0) }, Export(Plate(Oblong), postcodeOnly));
    }

    [Fact]
    public void A_plate_without_a_size_template_is_left_out()
    {
        // The front plate has no template, so the only page left is the rear's 279 by 203.
        Assert.Equal(new[] { (279.0, 203.0) }, Export(Plate(null), Plate(Square)));
    }
}
