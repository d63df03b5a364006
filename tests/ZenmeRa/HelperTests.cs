/*
 * Tests small ZenmeRa helpers with fixed inputs: building list URLs for each LeType, the shape
 * check for JWT strings, reading .resources files by culture, and the Colorscheme text form.
 */
using System.Globalization;
using System.Resources;
using ZenmeRa.Enums;
using ZenmeRa.HELPERS;
using ZenmeRa.Models;
using ZenmeRa.RESOURCES;

namespace Tests.ZenmeRa;

public class HelperTests
{
    [Theory]
    [InlineData(LeType.Ldt, "listFiles")]
    [InlineData(LeType.Pdf, "listPDFFiles")]
    [InlineData(LeType.So, "sonstigefiles")]
    [InlineData(LeType.Hl7, "listHL7Files")]
    public void LeListUrlNamesTheScriptOfEachType(LeType type, string script)
    {
        // The inner path is percent-encoded: "/" becomes %2F, "?" becomes %3F and "=" becomes %3D,
        // after the ID and key parameters.
        Assert.Equal("https://lab.example/index.php?ID=12&key=k3y&url=labexchange%2Findex.php%3Ffunc%3D" + script,
            LcUrlHelper.GetLeListUrl(type, "https://lab.example/", 12, "k3y"));
    }

    [Fact]
    public void LeListUrlIsNullForANonHttpServer()
    {
        // A server URL with the ftp scheme gives null rather than a URL.
        Assert.Null(LcUrlHelper.GetLeListUrl(LeType.Ldt, "ftp://lab.example/", 12, "k3y"));
    }

    [Fact]
    public void IsJwtWantsThreeBase64UrlParts()
    {
        // URL-safe alphabet and missing padding are accepted.
        Assert.True(Jwt.IsJwt("eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJ4In0.-_8"));
        // Two dot-separated parts are too few.
        Assert.False(Jwt.IsJwt("eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJ4In0"));
        // A part of length 4n+1 can't be Base64 whatever the padding.
        Assert.False(Jwt.IsJwt("eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJ4In0.abcde"));
    }

    [Fact]
    public void ResourceManagerReadsTheCultureFileAndNamesAMissingKey()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenmera-res-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // The texts contain a backslash followed by n, not a newline. GetString must turn that
            // pair into Environment.NewLine.
            foreach (var (name, text) in new[] { ("resource.resources", "Hello\\nworld"), ("resource.de.resources", "Hallo\\nWelt") })
            {
                // Each writer is disposed at the end of its iteration, so the file is complete
                // before the manager reads it.
                using var writer = new ResourceWriter(Path.Combine(dir, name));
                writer.AddResource("Greeting", text);
            }

            // de-DE has no file of its own, so the German text must come from the de file rather
            // than the neutral one.
            var manager = new PritezoResourceManager(dir, new CultureInfo("de-DE"));

            Assert.Equal("Hallo" + Environment.NewLine + "Welt", manager.GetString("Greeting"));
            // A missing key returns a fixed text instead of null or an exception.
            Assert.Equal("No specific resource found", manager.GetString("Missing"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ColorschemeTextFormRoundTrips()
    {
        // The logo byte 250 checks that values above 127 survive the text form.
        var scheme = new Colorscheme { Background = "#ffffff", Button = "#0a0b0c", Highlight = "#ff0000", Textbackground = "#eeeeee", Text = "#000000", Headertext = "#111111", Logo = [1, 2, 250] };

        var back = Colorscheme.FromString(scheme.ToString());

        Assert.Equal(scheme.ToString(), back.ToString());
        Assert.Equal(new byte[] { 1, 2, 250 }, back.Logo);
        // Six fields followed by an empty seventh give a null Logo.
        Assert.Null(Colorscheme.FromString("a|b|c|d|e|f|").Logo);
    }
}
