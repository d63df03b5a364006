/*
 * Exercises small helpers. ParamFile passes a dictionary through a temporary file named in a
 * base64 argument and deletes the file once it is read. Arguments.GetParameterAfter returns the
 * value after an exact option. LinkHelper creates and removes a link to an app bundle.
 * AssemblyVersionObjectComparer parses versions and names their most significant difference.
 */
using System.Text;
using FendeLia.General.Helper;
using FendeLia.General.IPC;
using FendeLia.MacOS.Helpers;
using static FendeLia.General.Helper.AssemblyVersionObjectComparer;

namespace Tests.FendeLiaTests;

public class HelperTests
{
    [Fact]
    public void ParamFileCarriesADictionaryThroughAnArgumentAndIsDeleted()
    {
        // A value with a space and quotes is the kind that would need escaping on a command line;
        // through the file it arrives unchanged.
        var input = new Dictionary<string, string> { { "basepath", "/opt/Tal rolia \"x\"" }, { "lang", "de" } };

        string argument = ParamFile.WriteAndGetArgument(input);

        // The leading space lets the argument be appended straight to another command line. After
        // "paramfile=" comes the base64 of the file path's UTF-8 bytes.
        Assert.StartsWith(" paramfile=", argument);
        string path = Encoding.UTF8.GetString(Convert.FromBase64String(argument.Substring(" paramfile=".Length)));
        Assert.True(File.Exists(path));
        // Startoptions hands on the argument itself; text before the last "paramfile=" is ignored.
        var output = ParamFile.ReadFromArgument("uninstall movedexe" + argument);
        // Reading both returns the dictionary and deletes the file, so the argument can be used
        // once.
        Assert.Equal(input, output);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ParamFileGivesEmptyArgumentForNothingAndNullForAMissingFile()
    {
        // An empty dictionary writes no file and gives an empty argument.
        Assert.Equal("", ParamFile.WriteAndGetArgument(new Dictionary<string, string>()));
        Assert.Null(ParamFile.ReadFromArgument(""));
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // A well-formed argument whose file does not exist gives null rather than an exception.
        Assert.Null(ParamFile.ReadFromArgument("paramfile=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(missing))));
    }

    [Fact]
    public void GetParameterAfterReturnsTheNextArgumentOrNullAtTheEnd()
    {
        string[] args = ["/silent", "-k", "ABC123", "-p", "secret"];

        // The match must equal the whole argument; the element right after it is returned.
        Assert.Equal("ABC123", Arguments.GetParameterAfter("-k", args));
        Assert.Equal("secret", Arguments.GetParameterAfter("-p", args));
        // "secret" is the last element, so there is nothing after it.
        Assert.Null(Arguments.GetParameterAfter("secret", args));
        // An earlier argument that only contains the option is no match.
        Assert.Equal("secret", Arguments.GetParameterAfter("-p", ["/configdir", "/tmp/my-programs", "-p", "secret"]));
    }

    [Fact]
    public async Task AppLinkToABundleIsCreatedThenRemoved()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string bundle = Directory.CreateDirectory(Path.Combine(dir, "Talrolia.app")).FullName;
        string links = Path.Combine(dir, "links");

        // The link is made inside links, under the bundle's own folder name.
        await LinkHelper.CreateAppLink(bundle, links);
        Assert.True(Directory.Exists(Path.Combine(links, "Talrolia.app")));
        await LinkHelper.RemoveLink(bundle, links);

        // Path.Exists is checked, so neither a file nor a directory may remain under that name.
        Assert.False(Path.Exists(Path.Combine(links, "Talrolia.app")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void AssemblyVersionComparerNamesTheMostSignificantDifference()
    {
        // A null assembly still allows parsing version strings.
        var comparer = new AssemblyVersionObjectComparer(null);
        VersionObject v = comparer.GetVersionAsObject("2.5.1.7");

        Assert.Equal(DIFFERENCE.EQUAL, GetAssemblyDifference(v, comparer.GetVersionAsObject("2.5.1.7")));
        Assert.Equal(DIFFERENCE.MAJOR, GetAssemblyDifference(v, comparer.GetVersionAsObject("3.0.1.7")));
        Assert.Equal(DIFFERENCE.MINOR, GetAssemblyDifference(v, comparer.GetVersionAsObject("2.6.0.0")));
        Assert.Equal(DIFFERENCE.BUILD, GetAssemblyDifference(v, comparer.GetVersionAsObject("2.5.2.7")));
        Assert.Equal(DIFFERENCE.COMMIT, GetAssemblyDifference(v, comparer.GetVersionAsObject("2.5.1.8")));
        // Missing parts count as 0.
        Assert.Equal(DIFFERENCE.EQUAL, GetAssemblyDifference(comparer.GetVersionAsObject("2.5"), comparer.GetVersionAsObject("2.5.0.0")));
    }

    [Fact]
    public void AssemblyVersionComparerReadsTheAssemblyVersionAndRejectsText()
    {
        var version = typeof(HelperTests).Assembly.GetName().Version;
        var fromAssembly = new AssemblyVersionObjectComparer(typeof(HelperTests).Assembly).GetVersionAsObject();

        // The fourth part, Revision, is what the comparer calls commit.
        Assert.Equal((version.Major, version.Minor, version.Build, version.Revision),
            (fromAssembly.major, fromAssembly.minor, fromAssembly.build, fromAssembly.commit));
        // Without an assembly and without a string there is no version, so the result is null.
        Assert.Null(new AssemblyVersionObjectComparer(null).GetVersionAsObject());
        // A part that is not a number is not turned into 0 but throws.
        Assert.Throws<FormatException>(() => new AssemblyVersionObjectComparer(null).GetVersionAsObject("2.x"));
    }
}
