/*
 * Parses LDT text into lines of a three-digit length, a four-digit field identifier and content.
 * "01380008230" is length 13, field 8000, content 8230, and the 13 is its 11 characters plus two
 * for the line ending. The tests check version detection, splitting into segments between the 8000
 * and 8001 lines, the filled-in checksums and printing back unchanged. They also check Extractor's
 * text overview of patient and results.
 */
using System.Globalization;
using FendeLia.General.Ldt;

namespace Tests.FendeLiaTests;

/// <summary>
/// The fixture counts 26 lines in three segments: 5 for the header, 17 for the report and 4 for the
/// closing segment.
/// </summary>
public class LdtTests
{
    // Header, one report with a patient, a lab value and a cytology text, and the closing
    // segment; the length prefixes are right, the checksums (8100, 9202) are still zero.
    private const string Ldt3Text =
        "01380008230\n" +
        "0178132Obj_0032\n" +
        "014810000000\n" +
        "0189212LDT3.2.19\n" +
        "01380018230\n" +
        "01380008205\n" +
        "014810000000\n" +
        "0178002Obj_0045\n" +
        "0130105P123\n" +
        "0168145Patient\n" +
        "0133101Anna\n" +
        "0153102Muster\n" +
        "017310319800131\n" +
        "0178003Obj_0045\n" +
        "0208411Haemoglobin\n" +
        "013842013.5\n" +
        "0188411Zytologie\n" +
        "0178002Obj_0068\n" +
        "0253564Befund PAP: II-p\n" +
        "0303564HPV Ergebnis: negativ\n" +
        "0178003Obj_0068\n" +
        "01380018205\n" +
        "01380008231\n" +
        "014810000000\n" +
        "017920200000000\n" +
        "01380018231\n";

    [Fact]
    public void Ldt3FileParsesSplitsSumsAndPrintsBack()
    {
        // Only the separator changes with the platform; the checksums below come from the length
        // prefixes, not from the characters actually present.
        var file = LdtFile.From(Ldt3Text.Replace("\n", Environment.NewLine));

        Assert.Equal(3, file.GetVersion());
        Assert.NotNull(Ldt3File.From(file));
        Assert.Null(Ldt2File.From(file));
        Assert.Equal(26, file.lines.Count);
        // Index 10 is the eleventh line, "0133101Anna", so its identifier is 3101 and its content
        // is Anna.
        Assert.Equal("3101", file.lines[10].Identifier);
        Assert.Equal("Anna", file.lines[10].Content);
        Assert.Equal(new[] { 5, 17, 4 }, file.ComputeLdt3Segments().Select(s => s.lines.Count));
        Assert.Equal(new[] { 5, 17, 4 }, file.ComputeSegments().Select(s => s.lines.Count));
        Assert.Equal(Ldt3Text.Replace("\n", Environment.NewLine), file.ToString());

        // The line count stays at 26 afterwards: only the contents of the existing 8100 and 9202
        // lines change.
        file.ComputeChecksums();

        // Each 8100 holds its segment's length, the 9202 of the last segment the file's length.
        Assert.Equal(new[] { "00075", "00288", "00057" },
            file.lines.Where(l => l.Identifier == "8100").Select(l => l.Content));
        // The 8100 values sum the segments' length prefixes: 13+17+14+18+13 = 75 for the header.
        // 9202 is the file total, 75+288+57 = 420, padded to eight digits.
        Assert.Equal("00000420", file.lines.Single(l => l.Identifier == "9202").Content);
        Assert.Equal(26, file.lines.Count);
        // The report's 8100 line now reads length 014, field 8100, content 00288.
        Assert.Contains("014810000288" + Environment.NewLine, file.ToString());
    }

    [Fact]
    public void ExtractorOverviewListsPatientResultsAndCytologyText()
    {
        var file = LdtFile.From(Ldt3Text);
        // The 3103 date 19800131 is printed in the current culture's short format, so the
        // expectation is built the same way.
        string birthdate = new DateTime(1980, 1, 31).ToString("d");

        // The default Extractor pads result names to 40 columns. The two 3564 lines of the
        // Obj_0068 object end up together on the Zytologie line.
        string overview = new Extractor().GetTextualLdtExaminationOverview(file);

        Assert.Equal(
            $"Patient: Muster Anna, {birthdate} (P123){Environment.NewLine}" +
            $"{"Haemoglobin",-40}: 13.5{Environment.NewLine}" +
            $"{"Zytologie",-40}: PAP: II-p &HPV Ergebnis: negativ{Environment.NewLine}",
            overview);
    }

    [Fact]
    public void NamesOutsideThePatientObjectStayOutOfTheVersion3Overview()
    {
        // 3101/3102 of another object (here the sender, 8145 "Einsender") are not the patient's.
        var file = LdtFile.From(Ldt3Text
            .Replace("0168145Patient\n", "0188145Einsender\n")
            .Replace("017310319800131\n", "0168145Patient\n017310319800131\n"));

        // The constructor argument sets the padding width, here 10.
        string overview = new Extractor(10).GetTextualLdtExaminationOverview(file);

        Assert.StartsWith("Patient: unknown unknown, ", overview);
        Assert.Contains($"{"Haemoglobin",-10}: 13.5", overview);
    }

    [Fact]
    public void FileWithout8132InItsSecondLineIsVersion2()
    {
        // Without the 8132 line the second line is an 8100, which gives version 2.
        var file = LdtFile.From(Ldt3Text.Replace("0178132Obj_0032\n", ""));

        Assert.Equal(2, file.GetVersion());
        Assert.NotNull(Ldt2File.From(file));
        Assert.Null(Ldt3File.From(file));
        // Obj_0032 as the third line's content also marks version 3.
        Assert.Equal(3, LdtFile.From(Ldt3Text.Replace("0178132Obj_0032\n014810000000\n", "014810000000\n0178132Obj_0032\n")).GetVersion());
    }

    [Fact]
    public void TooShortLineBecomesEmptyLineAndTrailingLinesFormALastSegment()
    {
        // The line is too short to hold an identifier, so both parts become empty instead of
        // throwing.
        var shortLine = LdtLine.From(" 013800 ");
        Assert.Equal("", shortLine.Identifier);
        Assert.Equal("", shortLine.Content);

        // After the 8001 there is no 8000 to open a new segment, yet the trailing 3101 line still
        // forms a second segment of its own.
        var file = LdtFile.From("01380008230\n01380018230\n0133101Anna\n");
        var segments = file.ComputeLdt3Segments();
        Assert.Equal(2, segments.Count);
        Assert.Equal("3101", segments[1].lines.Single().Identifier);
    }
}
