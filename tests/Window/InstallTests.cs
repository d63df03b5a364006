/*
 * Drives the installer window in-process through FormUnderTest by entering an ID and password,
 * clicking buttons and waiting for labels and prompt layouts to show. Each test reads the results
 * back from the config, the package version file and the started marker under the main folder.
 * Some tests first install without the window, through the same logic and the answering callbacks
 * from WorkflowTests, to set up an existing installation. Dispose closes the window and removes
 * the main folder and both desktop entries. The collection keeps these tests from running
 * alongside the others that use HOME.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DaltaLor;
using Eto.Forms;
using ZenmeRa.Core;
using ZenmeRa.Startmenu;
using ZenmeRa.Utils;

namespace Tests.Window;

/// <summary>
/// Installs through the window in the test run's HOME against the stand-in servers: the checks of
/// the input, the prompts, and the failures the window explains.
/// </summary>
[Collection(nameof(InstallationCollection))]
public class InstallTests : IDisposable
{
    /// <summary>
    /// A new window per test, since xUnit creates one instance of the class for each test.
    /// </summary>
    private readonly FormUnderTest window = new FormUnderTest();
    private readonly string main = Paths.Instance.MainFolder(false);

    public void Dispose()
    {
        window.Dispose();
        if (Directory.Exists(main))
            Directory.Delete(main, true);
        foreach (string entry in new[] { LinuxStartmenu.desktopFilePath, LinuxStartmenu.autostartDesktopFilePath })
            if (File.Exists(entry))
                File.Delete(entry);
    }

    /// <summary>
    /// The expected label text for a failure comes from the program's own message lookup, so the
    /// test follows its wording.
    /// </summary>
    private string Failure(InstallerExitcode exitCode) => window.Logic.GetMsgForExitcode(exitCode);

    /// <summary>
    /// Input counts as enabled only when both the ID box and the Install button are enabled;
    /// callers check this on the UI thread through Ui.Run.
    /// </summary>
    private bool InputEnabled() => window.Get<TextBox>("usernameBox").Enabled && window.Get<Button>("installButton").Enabled;

    private void InstallWithoutWindow(string kennung, string password)
    {
        // Blocks on the task, so the setup install has finished before the window is used.
        var exitCode = window.Logic.Install(kennung, password, null, Tests.Installer.WorkflowTests.AnsweringCallbacks()).GetAwaiter().GetResult();
        Assert.Equal(InstallerExitcode.InstallSuccess, exitCode);
    }

    [Fact]
    public void IdOfTwoCharactersShowsWrongCredentials()
    {
        window.Enter("ab", "secret1");
        window.Click("installButton");

        Assert.Equal(window.T("ERRORWRONGCREDENTIALS"), window.Text("progressLabel"));
        Assert.True(Ui.Run(InputEnabled));
    }

    [Fact]
    public void AdministratorIsWarnedOnceThenWrongPasswordIsExplained()
    {
        window.Enter("demo1", "wrong");
        window.Click("installButton");
        // The first click only shows the administrator warning, and the second click starts the
        // install.
        Assert.Equal(window.T("WARNINGCUSTOMFOLDERADMIN"), window.Text("progressLabel"));

        window.Click("installButton");
        window.WaitFor(() => window.Get<Label>("progressLabel").Text == Failure(InstallerExitcode.WrongCredentials), "wrong credentials");
        Assert.True(Ui.Run(InputEnabled));
    }

    [Fact]
    public void UpdateSucceedsAlsoWhenItsVersionCannotBeRecorded()
    {
        InstallWithoutWindow("demo1", "secret1");
        // A folder where the version file belongs makes recording the version fail.
        Directory.CreateDirectory(Paths.Instance.VersionFile());

        // A second window in update mode that receives the update's key=value arguments, here a
        // version and an update id.
        using var update = new FormUnderTest(StartAction.Update, "update", "updateversion=6.11.2", "updateid=U2");

        // The update must still reach the success message although the version file is blocked.
        update.WaitFor(() => update.Get<Label>("progressLabel").Text == update.T("INSTALLSUCCESS"), "the finished update");
    }

    [Fact]
    public void RegisterOptionsAreAskedAgainWhenAFailedInstallIsRetried()
    {
        // This account's package fails to unzip, and the retry from the same window must ask for
        // the options again and fail the same way.
        window.Install("brokenmulti", "secret9");
        ConfirmRegisterOptionsThenWaitForTheFailedUnzip();

        window.Click("installButton");
        ConfirmRegisterOptionsThenWaitForTheFailedUnzip();
    }

    /// <summary>The options are awaited only after the unzip, so the failure shows while they are asked.</summary>
    private void ConfirmRegisterOptionsThenWaitForTheFailedUnzip()
    {
        window.WaitFor(() => window.Get<StackLayout>("registerOptionsStackLayout").Visible
            && window.Get<Label>("progressLabel").Text == Failure(InstallerExitcode.UnzipFailed), "the failed unzip under the register options prompt");
        // Confirming hides the options and gives the input back for another try.
        window.Click("registerOptionsConfirmButton");
        Assert.False(window.Visible("registerOptionsStackLayout"));
        Assert.True(Ui.Run(InputEnabled));
    }

    [Fact]
    public void OverwritePromptNoKeepsTheExistingInstallation()
    {
        // An existing installation for another ID, which the overwrite prompt must name.
        InstallWithoutWindow("demo2", "secret2");

        window.Install("demo1", "secret1");
        window.WaitFor(() => window.Get<StackLayout>("ignoreOverwriteStackLayout").Visible, "the overwrite prompt");
        Assert.Contains("demo2", window.Text("ignoreOverwriteLabel"));
        // The input is hidden while the prompt is shown.
        Assert.False(window.Visible("usernameBox"));
        window.Click("ignoreOverwriteNoButton");

        window.WaitFor(() => window.Get<Label>("progressLabel").Text == Failure(InstallerExitcode.UserRequestedPreservingExistingInstallation), "the kept installation");
        Assert.True(Ui.Run(InputEnabled));
        // Answering No keeps both the ID and the package version of the earlier install.
        Assert.Equal("demo2", C2LEnc.Read().Kennung);
        Assert.Equal("6.11.2", File.ReadAllText(Path.Combine(main, "package-version.txt")).Trim());
    }

    [Fact]
    public void OverwriteYesThenReusingTheEarlierWorkplaceRegistersIt()
    {
        InstallWithoutWindow("demo1", "secret1");

        window.Install("demo1", "secret1");
        window.WaitFor(() => window.Get<StackLayout>("ignoreOverwriteStackLayout").Visible, "the overwrite prompt");
        window.Click("ignoreOverwriteYesButton");
        window.WaitFor(() => window.Get<StackLayout>("apidReuseStackLayout").Visible, "the workplace prompt");
        Ui.Run(() =>
        {
            var list = window.Get<ListBox>("apidReuseListBox");
            // Runs on the UI thread and selects the list entry whose data item is 101.
            list.SelectedIndex = list.DataStore.Cast<object>().ToList().IndexOf(101);
        });
        window.Click("apidReuseYesButton");

        // Success would close the window; the test's window stays (see Ui).
        window.WaitFor(() => window.Get<Label>("progressLabel").Text == window.T("INSTALLSUCCESS"), "the install");
        // The config records the workplace chosen in the prompt.
        Assert.Equal(101, C2LEnc.Read().Apid);
        string started = Path.Combine(main, "gui/started.txt");
        for (int i = 0; i < 100 && !File.Exists(started); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(started));
    }

    [Fact]
    public void ClientCertRequiredShowsTheCertificateControls()
    {
        window.Install("certuser", "secret3");

        window.WaitFor(() => window.Get<Label>("progressLabel").Text == Failure(InstallerExitcode.ClientCertRequired), "the certificate request");
        Assert.True(window.Visible("clientCertStackLayout"));
        Assert.True(window.Visible("clientCertButton"));
        Assert.True(Ui.Run(InputEnabled));

        // A .pfx: a wrong password is refused; the right one reaches the certificate store, which
        // this platform does not offer.
        string pfx = Path.Combine(Directory.CreateTempSubdirectory("installer-cert-").FullName, "client.pfx");
        try
        {
            // A throwaway self-signed certificate, valid from a day before now to a day after,
            // exported as PKCS#12 with the password "right".
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=window test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pkcs12, "right"));

            // A wrong password returns false.
            Assert.False(window.Logic.SetUserSuppliedClientcertPath(pfx, "wrong"));
            // The right password gets past the file, but the store step throws, so no certificate
            // counts as supplied.
            Assert.ThrowsAny<Exception>(() => window.Logic.SetUserSuppliedClientcertPath(pfx, "right"));
            Assert.False(window.Logic.HasUserSuppliedCert());
        }
        finally
        {
            // Removes the temporary folder together with the .pfx file.
            Directory.Delete(Path.GetDirectoryName(pfx)!, true);
        }
    }

    [Fact]
    public void ConnectionCheckFailedListsTheHostsUntilConfirmed()
    {
        window.Install("downuser", "secret5");

        window.WaitFor(() => window.Get<StackLayout>("hintPromptStackLayout").Visible, "the connection hint");
        // The hint lists what must be reachable, including TCP port 443.
        Assert.Contains("TCP Port 443", window.Text("hintLabel"));
        Assert.False(window.Visible("usernameBox"));
        window.Click("confirmHintButton");

        // Confirming hides the hint and shows the input again.
        Assert.False(window.Visible("hintPromptStackLayout"));
        Assert.True(window.Visible("usernameBox"));
    }
}
